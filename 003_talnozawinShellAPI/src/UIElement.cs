/*
 * Abstract base for shell UI items with a Tag, plus Enabled and Visible flags that start true and
 * raise EnabledChanged or VisibleChanged on every assignment, even when the value is unchanged;
 * OptionsBar and OptionsGroup use this to cascade Enabled.
 */
using System;

namespace talnoza.winShellAPI
{
    public abstract class UIElement
    {
        private bool _enabled = true;
        private bool _visible = true;

        public event EventHandler<EventArgs> EnabledChanged;
        public event EventHandler<EventArgs> VisibleChanged;
        public object Tag { get; set; }
        public bool Enabled { get { return _enabled; } set { _enabled = value; OnEnabledChange(); } }
        public bool Visible { get { return _visible; } set { _visible = value; OnVisibleChange(); } }

        private void OnEnabledChange()
        {
            if (EnabledChanged != null)
            {
                EnabledChanged(this, new EventArgs());
            }
        }

        private void OnVisibleChange()
        {
            if (VisibleChanged != null)
            {
                VisibleChanged(this, new EventArgs());
            }
        }
    }
}
