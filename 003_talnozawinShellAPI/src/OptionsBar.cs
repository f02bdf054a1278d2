/*
 * A captioned bar of option groups keyed by name; setting the bar's Enabled copies the value to
 * each group, which passes it on to its options.
 */
using System;
using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    public class OptionsBar:UIElement
    {
        private Dictionary<string, OptionsGroup> _l;
        public OptionsBar()
        {
            _l = new Dictionary<string, OptionsGroup>();
            EnabledChanged += OptionsBar_EnabledChanged;
        }

        /// <summary>
        /// Only groups present at assignment time are updated; groups added later keep their own
        /// value until Enabled is set again.
        /// </summary>
        void OptionsBar_EnabledChanged(object sender, EventArgs e)
        {
            foreach (OptionsGroup g in this.Groups.Values)
            {
                g.Enabled = this.Enabled;
            }
        }
        public string Caption { get; set; }
        public Dictionary<string, OptionsGroup> Groups { get { return _l; } }
    }
}
