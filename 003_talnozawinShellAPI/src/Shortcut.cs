/*
 * Plain data for a shortcut: id, caption, tip, icon and the OpenShortcut value held in Open.
 */
using System.Drawing;

namespace talnoza.winShellAPI
{
    public class Shortcut:UIElement
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public string Tip { get; set; }
        public Image Icon { get; set; }
        public talnoza.winShellAPI.OpenShortcut Open { get; set; }
    }
}
