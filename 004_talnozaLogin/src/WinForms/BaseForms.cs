using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace talnoza.Login.WinForms
{
    /// <summary>
    /// Utilerías comunes de las ventanas: icono del formulario e imágenes tomadas de
    /// ConnectionManager.PathImages. Si la imagen no existe se conserva la del diseñador.
    /// </summary>
    internal static class BaseForms
    {
        /// <summary>
        /// Nombre del icono de las ventanas dentro de ConnectionManager.PathImages.
        /// </summary>
        internal const string IconFile = "talnoza.ico";

        /// <summary>
        /// Icono leído del archivo indicado; null si no existe o no es un icono válido.
        /// </summary>
        internal static Icon GetIcono(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                    return null;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                    return new Icon(fs);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Imagen leída del archivo indicado (sin dejarlo bloqueado); null si no existe.
        /// </summary>
        internal static Image GetImagen(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                    return null;
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(file)))
                    return new Bitmap(Image.FromStream(ms));
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void LoadIconForm(Form frm)
        {
            Icon ico = GetIcono(Path.Combine(ConnectionManager.PathImages ?? "", IconFile));
            if (ico != null)
                frm.Icon = ico;
        }

        internal static void LoadImagePic(PictureBox pic, string fileName)
        {
            Image img = GetImagen(Path.Combine(ConnectionManager.PathImages ?? "", fileName));
            if (img != null)
                pic.Image = img;
        }
    }
}
