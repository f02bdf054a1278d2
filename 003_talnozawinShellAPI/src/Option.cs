/*
 * A clickable option with name, caption, tip, three image sizes and a URL; OnClick raises Click,
 * and Enabled and Visible come from UIElement.
 */
using System;
using System.Drawing;

namespace talnoza.winShellAPI
{
    public class Option:UIElement
    {
        public event EventHandler<EventArgs> Click;

        public Option()
        {
               
        }

        public Option(string name)
        {
            Name = name;
        }

        public Option(string name, string caption)
        {
            Name = name;
            Caption = caption;
        }

        public bool BeginGroup { get; set; }

        /// <summary>
        /// Raises Click with empty event data; with no subscribers nothing happens.
        /// </summary>
        public void OnClick()
        {
            if (Click != null)
                Click(this, new EventArgs());
        }

        public string Name{get;set;}
        public string Caption{get;set;}
        public string Tip{get;set;}
        public System.Drawing.Image Image16x16{get;set;}
        public System.Drawing.Image Image32x32{get;set;}
        public System.Drawing.Image Image64x64{get;set;}
        public string URL { get; set; }
               
    }
}
