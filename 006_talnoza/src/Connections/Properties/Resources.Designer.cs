namespace talnoza.Connections.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("talnoza.Connections.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static global::System.Drawing.Bitmap _716994_setting_32
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("_716994_setting_32", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap logo_talnoza
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("logo_talnoza", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap Red_book
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("Red_book", resourceCulture);
            }
        }
    }
}
