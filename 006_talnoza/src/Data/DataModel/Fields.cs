using System;

namespace talnoza.Data.DataModel
{
    /// <summary>
    /// Tipos de campo de una entidad. CHILDS no es columna: son los registros de otra entidad que
    /// apuntan a ésta.
    /// </summary>
    public enum fieldTypes
    {
        TEXT,
        INTEGER,
        DECIMAL,
        DATE,
        LOGIC,
        ENTITY,
        CHILDS
    }

    /// <summary>
    /// Campo de una entidad: su definición (nombre, tipo, requerido, índice, único) y su valor.
    /// </summary>
    public interface IField
    {
        string name { get; }
        fieldTypes type { get; }
        bool required { get; set; }
        bool indexed { get; set; }
        bool unique { get; set; }
        /// <summary>Valor del campo como objeto (null = sin valor).</summary>
        object getValue();
        /// <summary>Asigna el valor convirtiéndolo al tipo del campo (null o DBNull = sin valor).</summary>
        void setValue(object value);
        /// <summary>Copia de la definición y del valor.</summary>
        IField clone();
    }

    /// <summary>
    /// Base de las definiciones de campo.
    /// </summary>
    public abstract class fieldDef : IField
    {
        protected fieldDef(string name, fieldTypes type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; private set; }
        public fieldTypes type { get; private set; }
        public bool required { get; set; }
        public bool indexed { get; set; }
        public bool unique { get; set; }

        public abstract object getValue();
        public abstract void setValue(object value);

        public virtual IField clone()
        {
            fieldDef f = (fieldDef)MemberwiseClone();
            return f;
        }

        public override string ToString()
        {
            object v = getValue();
            return v == null ? string.Empty : v.ToString();
        }

        protected static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }

    /// <summary>
    /// Definición de un campo de texto con su tamaño máximo.
    /// </summary>
    public abstract class stringFieldDef : fieldDef
    {
        protected stringFieldDef(string name) : base(name, fieldTypes.TEXT)
        {
            size = 255;
        }

        public int size { get; set; }
    }

    public class stringField : stringFieldDef
    {
        public stringField(string name) : base(name) { }

        public string value { get; set; }

        public override object getValue() { return value; }

        public override void setValue(object v)
        {
            value = IsNull(v) ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class intField : fieldDef
    {
        public intField(string name) : base(name, fieldTypes.INTEGER) { }

        public int? value { get; set; }

        public override object getValue() { return value; }

        public override void setValue(object v)
        {
            value = IsNull(v) ? (int?)null : Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class decimalField : fieldDef
    {
        public decimalField(string name) : base(name, fieldTypes.DECIMAL) { }

        public decimal? value { get; set; }

        public override object getValue() { return value; }

        public override void setValue(object v)
        {
            value = IsNull(v) ? (decimal?)null : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class dateField : fieldDef
    {
        public dateField(string name) : base(name, fieldTypes.DATE) { }

        public DateTime? value { get; set; }

        public override object getValue() { return value; }

        public override void setValue(object v)
        {
            value = IsNull(v) ? (DateTime?)null : Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Campo lógico anulable: sin asignar se lee null, no false.
    /// </summary>
    public class boolField : fieldDef
    {
        public boolField(string name) : base(name, fieldTypes.LOGIC) { }

        public bool? value { get; set; }

        public override object getValue() { return value; }

        public override void setValue(object v)
        {
            if (IsNull(v)) { value = null; return; }
            string s = v as string;
            if (s != null)
            {
                bool b;
                value = bool.TryParse(s, out b) ? b : s.Trim() != "0" && s.Trim() != "";
                return;
            }
            value = Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Definición de un campo que liga con otra entidad por su campo llave (sys_pk).
    /// </summary>
    public abstract class entityFieldDef : fieldDef
    {
        protected entityFieldDef(string name) : base(name, fieldTypes.ENTITY)
        {
            keyfield = "sys_pk";
        }

        /// <summary>Nombre de la entidad ligada.</summary>
        public string entity { get; set; }

        /// <summary>Campo de la entidad ligada que se guarda en la columna.</summary>
        public string keyfield { get; set; }
    }

    /// <summary>
    /// Liga a otra entidad. La columna guarda la llave; value es la entidad cargada (si el nivel de
    /// carga la trajo) y key la llave leída.
    /// </summary>
    public class entityField : entityFieldDef
    {
        private Entity _value;

        public entityField(string name) : base(name) { }

        public Entity value
        {
            get { return _value; }
            set
            {
                _value = value;
                if (value != null && value.sys_pk > 0) key = value.sys_pk;
                if (value == null) key = null;
            }
        }

        /// <summary>Llave de la entidad ligada.</summary>
        public int? key { get; set; }

        /// <summary>La llave que se guarda: la de la entidad asignada o la leída.</summary>
        public override object getValue()
        {
            if (_value != null && _value.sys_pk > 0) return _value.sys_pk;
            return key;
        }

        public override void setValue(object v)
        {
            Entity e = v as Entity;
            if (e != null) { value = e; return; }
            _value = null;
            key = IsNull(v) ? (int?)null : Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
