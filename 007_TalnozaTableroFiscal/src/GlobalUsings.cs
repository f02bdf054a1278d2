// Los using implícitos que el SDK de .NET 8 agregaba a cada archivo del proyecto.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Threading;
global using System.Threading.Tasks;
// y los de Windows Forms (UseWindowsForms)
global using System.Drawing;
global using System.Windows.Forms;
