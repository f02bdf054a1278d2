/*
 * Builds one shell module over the cliente table. Initialize fills a single options bar, and the
 * shell turns that bar into a menu. Its four options open, in turn, the CRUD catalogue, a row
 * picker, the group view and a browser window. All data comes from named services of the shell's
 * service provider: ejemplo.clientes, ejemplo.arbol, ejemplo.clientes.grupo and
 * ejemplo.cliente.marcar. ClienteDialog only moves the nombre and grupo values between its text
 * boxes and the record it is given.
 */
using System;
using System.Windows.Forms;
using talnoza.API.DB;
using talnoza.Services;

namespace talnoza.winShellAPI.Example
{
    /// <summary>
    /// Módulo pequeño sobre la tabla cliente: catálogo (CRUDBrowser), elegir un cliente
    /// (SelectRowDialog), vista por grupo (Treeview y DataGridView) y una página web.
    /// </summary>
    public class ModuloClientes : Module
    {
        public ModuloClientes()
        {
            // The application name is the same constant Instalacion uses, so ValidateAppId in
            // Initialize can match it against the session.
            Applications.Add(Instalacion.App);
            Version = 1;
            Description = "Clientes (ejemplo)";
            URL = "about:blank?sesion=@idSession";
        }

        public override bool ShowConnectionWizard() { return false; }

        public override void Initialize(IMainWindow mainWindow)
        {
            base.Initialize(mainWindow);
            // On a mismatch it returns before filling OptionsBars, so the shell adds no menu for
            // this module.
            if (!ValidateAppId())
            {
                MessageBox.Show("El módulo no corresponde a la aplicación de la sesión");
                return;
            }

            OptionsBar barra = new OptionsBar { Caption = "Clientes" };
            OptionsGroup datos = new OptionsGroup { Caption = "Datos" };
            datos.Options["clientes"] = new Option("clientes", "Catálogo de clientes");
            // The handlers read MainWindow and Forms only when clicked, which is after Initialize
            // has returned.
            datos.Options["clientes"].Click += (s, e) => CatalogoClientes.Show(this, typeof(CatalogoClientes), "clientes");
            datos.Options["elegir"] = new Option("elegir", "Elegir un cliente");
            datos.Options["elegir"].Click += (s, e) => Elegir();
            OptionsGroup vistas = new OptionsGroup { Caption = "Vistas" };
            vistas.Options["grupos"] = new Option("grupos", "Clientes por grupo");
            // Only one group view exists at a time. The key "grupos" matches the Name that
            // VistaGrupos gives itself, so a second click activates the open form instead of
            // creating another. A new form is registered with AddForm, made an MDI child of the
            // shell, then shown.
            vistas.Options["grupos"].Click += (s, e) => { if (!Forms.ContainsKey("grupos")) { Form f = new VistaGrupos(MainWindow.ServicesProvider); AddForm(f); MainWindow.AddMDIForm(f); f.Show(); } else Forms["grupos"].Activate(); };
            vistas.Options["web"] = new Option("web", "Página del módulo");
            vistas.Options["web"].Click += (s, e) => ShowBrowserWindow(URL);
            barra.Groups["datos"] = datos;
            barra.Groups["vistas"] = vistas;
            // The shell reads OptionsBars right after Initialize, so bars or options added later
            // never reach the menu.
            OptionsBars["clientes"] = barra;
        }

        void Elegir()
        {
            // The picker queries ejemplo.clientes and passes what the user types as the parameter
            // "buscar", the same name the catalogue browser uses.
            SelectRowDialog<Cliente> d = new SelectRowDialog<Cliente>
            {
                ServiceProvider = MainWindow.ServicesProvider,
                ServiceName = "ejemplo.clientes",
                SearchParameterName = "buscar",
                Caption = "Elegir un cliente",
                HelpText = "Escriba parte del nombre y pulse Enter"
            };
            d.ColumnsLayout.Add(new colProperty("nombre", "Nombre", 220));
            d.ColumnsLayout.Add(new colProperty("grupo", "Grupo", 60));
            // SelectedRow is read only after OK. Cancel or closing the dialog shows nothing.
            if (d.ShowDialog() == DialogResult.OK)
                MessageBox.Show("Cliente elegido: " + d.SelectedRow["nombre"]);
        }
    }

    /// <summary>
    /// An empty Record subclass, used only as the row type argument of the browser and the picker.
    /// </summary>
    public class Cliente : Record { }

    /// <summary>
    /// Catálogo de clientes con la acción propia "Marcar cliente".
    /// </summary>
    public class CatalogoClientes : CRUDBrowser<Cliente, ClienteDialog>
    {
        public CatalogoClientes(IServices serviceProvider) : base(serviceProvider, "cliente")
        {
            // The catalogue lists ejemplo.clientes with three columns, and the search text goes to
            // the same "buscar" parameter.
            CreateBrowser("clientes", "ejemplo.clientes", "Clientes",
                new colProperty("nombre", "Nombre", 220), new colProperty("grupo", "Grupo", 60), new colProperty("marcado", "Marcado", 70));
            Browser.SearchParameterName = "buscar";
            InvokerInfo = new CRUDInvokerInfo();
            // The action calls ejemplo.cliente.marcar and passes the chosen record's sys_pk as its
            // parameter.
            InvokerInfo.Actions["marcar"] = new CRUDCustomAction
            {
                Caption = "Marcar cliente",
                Service = new ServiceInvokerWithRecord { Name = "ejemplo.cliente.marcar", FieldsAsParameters = "sys_pk" }
            };
        }
    }

    /// <summary>
    /// Diálogo de alta y edición de un cliente.
    /// </summary>
    public class ClienteDialog : Form, IDataDialog
    {
        /// <summary>
        /// The text box Names match the record fields they edit.
        /// </summary>
        readonly TextBox nombre = new TextBox { Name = "nombre", Left = 80, Top = 12, Width = 220 };
        readonly TextBox grupo = new TextBox { Name = "grupo", Left = 80, Top = 40, Width = 60 };

        public IRecord Record { get; set; }
        public IServices ServiceProvider { get; set; }
        public ICRUDHandler DataHandler { get; set; }

        public ClienteDialog()
        {
            Name = "ClienteDialog";
            Text = "Cliente";
            ClientSize = new System.Drawing.Size(320, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(new Label { Text = "Nombre:", Left = 10, Top = 15, AutoSize = true });
            Controls.Add(new Label { Text = "Grupo:", Left = 10, Top = 43, AutoSize = true });
            Controls.Add(nombre);
            Controls.Add(grupo);
            // Buttons with a DialogResult close the form with that result. AcceptButton and
            // CancelButton map Enter and Esc to them.
            Button ok = new Button { Name = "ok", Text = "Aceptar", Left = 140, Top = 72, DialogResult = DialogResult.OK };
            Button cancelar = new Button { Name = "cancelar", Text = "Cancelar", Left = 225, Top = 72, DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancelar);
            AcceptButton = ok;
            CancelButton = cancelar;
            Load += (s, e) =>
            {
                // Record must be set before the form loads. A missing field shows as empty text,
                // and any value is shown through Convert.ToString.
                nombre.Text = Convert.ToString(Record.ContainsKey("nombre") ? Record["nombre"] : "");
                grupo.Text = Convert.ToString(Record.ContainsKey("grupo") ? Record["grupo"] : "");
            };
            FormClosing += (s, e) =>
            {
                // Only OK writes back, and always as strings. Cancel or the close box leave Record
                // untouched.
                if (DialogResult != DialogResult.OK) return;
                Record["nombre"] = nombre.Text;
                Record["grupo"] = grupo.Text;
            };
        }
    }

    /// <summary>
    /// Árbol de grupos y clientes; al elegir un grupo la rejilla muestra sus clientes.
    /// </summary>
    public class VistaGrupos : Form
    {
        public VistaGrupos(IServices servicios)
        {
            Name = "grupos";
            Text = "Clientes por grupo";
            Width = 600;
            Height = 360;
            Treeview arbol = new Treeview { Name = "arbol", Dock = DockStyle.Left, Width = 220, ServiceProvider = servicios, ServiceName = "ejemplo.arbol" };
            // Rows whose tipo is "grupo" become top nodes. Rows of tipo "cliente" hang under the
            // grupo node whose clave equals their padre.
            arbol.NodeTypes.Add(new TreeNodeType { Name = "grupo", FieldType = "tipo", ValueType = "grupo", KeyField = "clave", TextField = "texto" });
            arbol.NodeTypes.Add(new TreeNodeType { Name = "cliente", FieldType = "tipo", ValueType = "cliente", KeyField = "clave", TextField = "texto", ParentName = "grupo", ReferenceField = "padre" });
            // Both controls start with the fixed parameter grupo = "%". Selecting a group later
            // replaces it on the grid only.
            DataServices.SetFixedParameter(arbol, "grupo", "%");
            DataGridView rejilla = new DataGridView { Name = "rejilla", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, ServiceProvider = servicios, ServiceName = "ejemplo.clientes.grupo" };
            DataServices.SetFixedParameter(rejilla, "grupo", "%");
            arbol.AfterSelect += (s, e) =>
            {
                TreeNodeTagInfo t = e.Node.Tag as TreeNodeTagInfo;
                // Client nodes, and nodes without a TreeNodeTagInfo tag, are ignored, so the grid
                // keeps its last group.
                if (t == null || t.TypeName != "grupo") return;
                DataServices.SetFixedParameter(rejilla, "grupo", t.KeyValue);
                rejilla.RefreshData();
            };
            // WinForms docks controls from the last added to the first. Adding the grid first lets
            // the tree take the left edge and the grid fill the rest.
            Controls.Add(rejilla);
            Controls.Add(arbol);
            // Data is first loaded when the form is shown, after ModuloClientes has made it an MDI
            // child.
            Shown += (s, e) => { arbol.RefreshData(); arbol.ExpandAll(); rejilla.RefreshData(); };
        }
    }
}
