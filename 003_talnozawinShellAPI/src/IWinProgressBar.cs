using System;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Representa un splash de advertencia y progreso.
    /// </summary>
    public interface IWinProgressBar
    {
        /// <summary>
        /// Limite superior de la barra de progreso (100% es igual a este valor).
        /// </summary>
        int Max { get; set; }
        /// <summary>
        /// Limite inferior de la barra de progreso (0% es igual a este valor).
        /// </summary>
        int Min { get; set; }
        /// <summary>
        /// Gets or sets the position of the progress bar.
        /// </summary>
        int Value { get; set; }
        /// <summary>
        /// Indica o establece si el splash muestra el botón CANCELAR.
        /// </summary>
        bool CanCancel { get; set; }
        /// <summary>
        /// Indica o establece si el splash muestra el botón PAUSAR.
        /// </summary>
        bool CanPause { get; set; }
        /// <summary>
        /// Indica o establece el contenido del encabezado o titulo.
        /// </summary>
        string Title { get; set; }
        /// <summary>
        /// Indica o establece el contenido de la descripción.
        /// </summary>
        string Description { get; set; }
        /// <summary>
        /// Indica si el splash está pausado o no.
        /// </summary>
        bool Paused { get; }
        /// <summary>
        /// Cancel, Pause and Play fire from the splash buttons; the On methods raise Start, Finish
        /// and Error.
        /// </summary>
        event EventHandler<EventArgs> ClickCancel;
        event EventHandler<EventArgs> ClickPause;
        event EventHandler<EventArgs> ClickPlay;
        event EventHandler<EventArgs> Error;
        event EventHandler<EventArgs> Start;
        event EventHandler<EventArgs> Finish;
        /// <summary>
        /// Modal display presumably blocks the caller until the splash closes.
        /// </summary>
        void Display(IWinProgressBarDisplayMode mode);
        void OnFinish();
        void OnStart();
        void OnError();
    }
}
