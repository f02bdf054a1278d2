using System;

namespace Caltafen
{
    /// <summary>
    /// A script exception with an error code (1 by default), a source line and a fatal flag.
    /// </summary>
    public class DKLException : Exception
    {
        /// <summary>
        /// This flag is static, so it applies to every DKLException in the process at once.
        /// </summary>
        public static bool OnlyMessage { get; set; }

        public override string ToString()
        {
            if(OnlyMessage)
                return this.Message;
            // The format is "{code} message[Ln= n]", and the line part appears only when Position
            // is greater than 0.
            return "{" + DKLErrorCode + "} " + this.Message + (this.Position > 0 ? "[Ln= " + this.Position.ToString() + "]" : "");
        }

        /// <summary>
        /// Posición de la línea que produjo la excepción
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Indica si la excepción es fatal y hace abortar todo el proceso
        /// </summary>
        public bool Fatal { get; set; }
        /// <summary>
        /// Código de error en el intérprete DKL
        /// </summary>
        public int DKLErrorCode { get; set; }

        private void Init()
        {
            this.DKLErrorCode = 1;
        }

        public DKLException() : base()
        {
            this.Init();
        }

        public DKLException(string message) : base(message)
        {
            this.Init();
        }

        public DKLException(string message, Exception innerEx) : base(message, innerEx)
        {
            this.Init();
        }

        public DKLException(int errorCode, int position, bool fatal, string message) : this(errorCode, position, fatal, message, null)
        {
        }

        public DKLException(int errorCode, int position, bool fatal, string message, Exception innerEx) : base(message, innerEx)
        {
            this.Init();
            this.Position = position;
            this.DKLErrorCode = errorCode;
            this.Fatal = fatal;
        }
    }
}
