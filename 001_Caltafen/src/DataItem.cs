using System;

namespace Caltafen
{
    /// <summary>
    /// Contenedor de datos primitivos para disqueamiento de nivel inferior desde el núcleo de intérprete
    /// </summary>
    public class DataItem
    {
        private string str = "";
        private decimal num;
        private DataTypes ptype = DataTypes.Null;
        private string msg = "";

        public string StringValue
        {
            get
            {
                return this.str;
            }
            set
            {
                // Assigning a string resets the number to 0 and clears the error message.
                this.ptype = DataTypes.String;
                this.str = value;
                this.num = 0;
                this.msg = "";
            }
        }

        public decimal NumericValue
        {
            get
            {
                return this.num;
            }
            set
            {
                this.ptype = DataTypes.Numeric;
                this.num = value;
                this.str = "";
                this.msg = "";
            }
        }

        /// <summary>
        /// Tipo de datos disqueado
        /// </summary>
        public DataTypes Type
        {
            get
            {
                return this.ptype;
            }
        }

        /// <summary>
        /// Verifica si el disqueado es un valor null
        /// </summary>
        public bool IsNull
        {
            get
            {
                if (this.ptype == DataTypes.Null)
                    return true;

                return false;
            }
        }

        public void Null()
        {
            this.ptype = DataTypes.Null;
            str = "";
            num = 0;
            msg = "";
        }

        /// <summary>
        /// Verifica si el disqueado es un error nativo del núcleo del intérprete
        /// </summary>
        public bool IsError
        {
            get
            {
                if (this.ptype == DataTypes.Error)
                    return true;

                return false;
            }
        }

        public string Message
        {
            get
            {
                return this.msg;
            }
        }

        public void Error()
        {
            Error("Desconocido");
        }

        public void Error(string m)
        {
            this.ptype = DataTypes.Error;
            str = "";
            num = 0;
            msg = m;
        }
    }
}
