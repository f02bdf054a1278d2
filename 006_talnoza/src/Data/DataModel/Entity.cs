using System;
using System.Collections;
using System.Collections.Generic;

namespace talnoza.Data.DataModel
{
    /// <summary>
    /// Entidad: conjunto de campos con tipo, más los campos de sistema sys_pk (llave autonumérica),
    /// sys_guid, sys_lock (marca de bloqueo), sys_dtcreated (alta), sys_timestamp (última escritura),
    /// sys_recver (versión: 1 al dar de alta, +1 en cada actualización) y sys_deleted (borrado lógico).
    /// Su tabla lleva el nombre de la entidad salvo que se indique otra.
    /// </summary>
    public class Entity : IEnumerable<IField>
    {
        private readonly List<IField> fields = new List<IField>();
        private readonly Dictionary<string, IField> byName = new Dictionary<string, IField>(StringComparer.OrdinalIgnoreCase);
        private string _table;

        public Entity()
        {
            name = GetType().Name;
            addField(fieldTypes.INTEGER, "sys_pk", true, false, true);
            addField(fieldTypes.TEXT, "sys_guid", false, false, false);
            (this["sys_guid"] as stringFieldDef).size = 32;
            addField(fieldTypes.INTEGER, "sys_lock", false, false, false);
            addField(fieldTypes.DATE, "sys_dtcreated", false, false, false);
            addField(fieldTypes.DATE, "sys_timestamp", false, false, false);
            addField(fieldTypes.INTEGER, "sys_recver", false, false, false);
            addField(fieldTypes.LOGIC, "sys_deleted", false, false, false);
        }

        /// <summary>
        /// Entidad genérica con el nombre indicado (sus campos se agregan con addField).
        /// </summary>
        public Entity(string name) : this()
        {
            this.name = name;
        }

        public string name { get; set; }

        /// <summary>
        /// Tabla de la entidad; por defecto su nombre.
        /// </summary>
        public string table
        {
            get { return string.IsNullOrEmpty(_table) ? name : _table; }
            set { _table = value; }
        }

        /// <summary>
        /// Fábrica con la que la entidad crea entidades ligadas e hijos por su nombre.
        /// </summary>
        public EntityFactory NewObjectbyType { get; set; }

        /// <summary>
        /// Campo por nombre (sin distinguir mayúsculas); null si no existe.
        /// </summary>
        public IField this[string fieldName]
        {
            get
            {
                IField f;
                return byName.TryGetValue(fieldName, out f) ? f : null;
            }
        }

        public bool Contains(string fieldName)
        {
            return byName.ContainsKey(fieldName);
        }

        public int count
        {
            get { return fields.Count; }
        }

        /// <summary>
        /// Agrega un campo del tipo dado (si ya existe uno con ese nombre se reemplaza).
        /// </summary>
        /// <param name="type">Tipo del campo.</param>
        /// <param name="fieldName">Nombre (columna).</param>
        /// <param name="required">No admite nulos.</param>
        /// <param name="indexed">Lleva índice.</param>
        /// <param name="unique">Su valor no se repite.</param>
        public IField addField(fieldTypes type, string fieldName, bool required, bool indexed, bool unique)
        {
            IField f;
            switch (type)
            {
                case fieldTypes.TEXT: f = new stringField(fieldName); break;
                case fieldTypes.INTEGER: f = new intField(fieldName); break;
                case fieldTypes.DECIMAL: f = new decimalField(fieldName); break;
                case fieldTypes.DATE: f = new dateField(fieldName); break;
                case fieldTypes.LOGIC: f = new boolField(fieldName); break;
                case fieldTypes.ENTITY: f = new entityField(fieldName); break;
                case fieldTypes.CHILDS: f = new Childs(fieldName) { parent = this }; break;
                default: throw new ArgumentException("Tipo de campo no soportado: " + type);
            }
            f.required = required;
            f.indexed = indexed;
            f.unique = unique;
            addField(f);
            return f;
        }

        /// <summary>
        /// Agrega (o reemplaza) un campo ya construido.
        /// </summary>
        public void addField(IField f)
        {
            IField old;
            if (byName.TryGetValue(f.name, out old))
                fields[fields.IndexOf(old)] = f;
            else
                fields.Add(f);
            byName[f.name] = f;
        }

        public int sys_pk
        {
            get { return (this["sys_pk"] as intField).value ?? 0; }
            set { (this["sys_pk"] as intField).value = value; }
        }

        public string sys_guid
        {
            get { return (this["sys_guid"] as stringField).value; }
            set { (this["sys_guid"] as stringField).value = value; }
        }

        public int sys_lock
        {
            get { return (this["sys_lock"] as intField).value ?? 0; }
            set { (this["sys_lock"] as intField).value = value; }
        }

        public DateTime? sys_dtcreated
        {
            get { return (this["sys_dtcreated"] as dateField).value; }
            set { (this["sys_dtcreated"] as dateField).value = value; }
        }

        public int sys_recver
        {
            get { return (this["sys_recver"] as intField).value ?? 0; }
            set { (this["sys_recver"] as intField).value = value; }
        }

        public DateTime? sys_timestamp
        {
            get { return (this["sys_timestamp"] as dateField).value; }
            set { (this["sys_timestamp"] as dateField).value = value; }
        }

        public bool sys_deleted
        {
            get { return (this["sys_deleted"] as boolField).value ?? false; }
            set { (this["sys_deleted"] as boolField).value = value; }
        }

        /// <summary>
        /// Crea una entidad por nombre con la fábrica NewObjectbyType; null si no hay fábrica.
        /// </summary>
        public object NewObjectByType(string EntityName)
        {
            if (NewObjectbyType == null) return null;
            return NewObjectbyType(EntityName);
        }

        public virtual Object clone()
        {
            return clone(new Entity(name));
        }

        /// <summary>
        /// Copia nombre, tabla, fábrica y campos a newobject: los campos que ya tiene reciben el valor,
        /// los que le faltan se agregan como copia.
        /// </summary>
        public virtual Object clone(Object newobject)
        {
            Entity target = (Entity)newobject;
            target.name = name;
            target._table = _table;
            if (NewObjectbyType != null) target.NewObjectbyType = NewObjectbyType;
            foreach (IField f in fields)
            {
                IField t = target[f.name];
                if (f is Childs)
                {
                    Childs src = (Childs)f;
                    Childs dst = t as Childs;
                    if (dst == null)
                    {
                        dst = (Childs)src.clone();
                        dst.clear();
                        dst.parent = target;
                        target.addField(dst);
                    }
                    dst.clear();
                    foreach (Entity child in src) dst.add((Entity)child.clone());
                }
                else if (t != null && t.type == f.type)
                {
                    if (f is entityField)
                    {
                        ((entityField)t).value = ((entityField)f).value;
                        ((entityField)t).key = ((entityField)f).key;
                    }
                    else
                        t.setValue(f.getValue());
                }
                else
                {
                    target.addField(f.clone());
                }
            }
            return target;
        }

        public IEnumerator<IField> GetEnumerator()
        {
            return fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
