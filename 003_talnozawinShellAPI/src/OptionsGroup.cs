/*
 * A captioned set of options keyed by name; setting the group's Enabled copies the value onto
 * every option in the dictionary.
 */
using System;
using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    public class OptionsGroup:UIElement
    {
        private Dictionary<string, Option> _l;
        public OptionsGroup()
        {
            _l = new Dictionary<string, Option>();

            EnabledChanged += OptionsGroup_EnabledChanged;
        }

        /// <summary>
        /// Runs on every Enabled assignment, even when the value has not changed.
        /// </summary>
        void OptionsGroup_EnabledChanged(object sender, EventArgs e)
        {
            foreach (Option o in this.Options.Values)
            {
                o.Enabled = this.Enabled;
            }
        }

        public string Caption { get; set; }
        public Dictionary<string, Option> Options { get { return _l; } }
    }
}
