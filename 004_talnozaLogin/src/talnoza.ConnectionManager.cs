/*
 * Holds the login library's shared connection state and the data-access helpers its forms use.
 * Initialize stores the data driver, the parsed connection settings and the hash-encoding flag,
 * and Logout disconnects and resets most of that state. The LogicAccess loaders fill grids, trees,
 * combo boxes and list views from named queries through ConnectionManager.ieIDriver, so Initialize
 * must run before any of them. All loaders share one static parameter set, and the list-view group
 * loader also reads PkValue. Auth and CheckOrRequestAuth open the authorization form and then read
 * the code it leaves in pCodeBurn.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;

using talnoza.Data.DataAccess;

using talnoza.Login.WinForms;
using talnoza.Data.DataModel;
using talnoza.Services;

namespace talnoza.Login
{
    #region ENUMERACIONES

    /// <summary>
    /// New maps each member to exactly one form class; a value outside these members reaches its
    /// default case and throws.
    /// </summary>
    public enum EnumSecurityWindowType
    {
        Auth,
        Group,
        Login,
        Permission,
        Permissions,
        SessionViewer,
        User,
        UsersAndGroups
    }

    #endregion

    #region CLASE SERVICIOS DE ACCESO A DATOS

    /// <summary>
    /// These helpers keep no per-call state of their own: Parametros and PkValue are static, so one
    /// loader's parameters stay in place for the next loader unless they are cleared.
    /// </summary>
    internal static class LogicAccess
    {
        /// <summary>
        /// One parameter set is shared by every query here. LoadDataUsers and LoadDataSessions pass
        /// it as it stands, while the other loaders clear it before use.
        /// </summary>
        internal static Parameters Parametros = new Parameters();
        /// <summary>
        /// When greater than zero, LoadDataGroups(ListView) checks each group against this value to
        /// tick membership; at 0 every item stays unchecked.
        /// </summary>
        internal static int PkValue = 0;
        internal static string Guid = "";

        /// <summary>
        /// Applied after binding so AutoResizeColumns sees the bound columns. The result is a
        /// read-only grid with single full-row selection. Any exception is discarded, so a setting
        /// that fails leaves the ones before it applied.
        /// </summary>
        internal static void ConfigDataGridView(DataGridView dgv)
        {
            try
            {
                dgv.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
                dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                dgv.MultiSelect = false;
                dgv.EditMode = DataGridViewEditMode.EditProgrammatically;
                dgv.AllowUserToAddRows = false;
                dgv.AllowUserToDeleteRows = false;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Scans rows in order and compares each cell's string form to Data exactly, case included.
        /// For example, with sys_pk values 3 and 7 and Data "7", row 1 becomes current at column
        /// FirstColVisible and the method returns true. A null cell value, an empty grid or a bad
        /// column index throws inside the try and yields false.
        /// </summary>
        internal static bool dgvFindData(DataGridView dgv, string ColumnName, string Data, int FirstColVisible = 0)
        {
            try
            {
                // A missing column returns false before the current selection is touched.
                if (!dgv.Columns.Contains(ColumnName))
                    return false;

                #region Busqueda en todo el rango de filas

                foreach (DataGridViewRow Row in dgv.Rows)
                    if (Row.Cells[ColumnName].Value.ToString() == Data)
                    {
                        dgv.CurrentCell = dgv[FirstColVisible, Row.Index];
                        return true;
                    }

                #endregion

                // With no match, the first row becomes current and false is returned. An empty
                // grid makes this indexer throw, so the catch returns false instead.
                dgv.CurrentCell = dgv[FirstColVisible, 0];
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Binds the query result and then hides its key columns. These column lookups throw if the
        /// result lacks sys_pk or sys_guid, and the same holds for the two loaders below.
        /// </summary>
        internal static void LoadDataGroups(DataGridView dgv)
        {
            Parametros.clear();
            dgv.DataSource = ConnectionManager.ieIDriver.Query.datatable("sys_11B2CA94F3774E41B8B9F6D7698743B3", Parametros);
            ConfigDataGridView(dgv);
            dgv.Columns["sys_pk"].Visible = false;
            dgv.Columns["sys_guid"].Visible = false;
        }

        internal static void LoadDataUsers(DataGridView dgv)
        {
            dgv.DataSource = ConnectionManager.ieIDriver.Query.datatable("sys_17365CFE6EF0412C988B090945D5F69B", Parametros);
            ConfigDataGridView(dgv);
            dgv.Columns["sys_pk"].Visible = false;
            dgv.Columns["sys_guid"].Visible = false;
        }

        internal static void LoadDataSessions(DataGridView dgv)
        {
            dgv.DataSource = ConnectionManager.ieIDriver.Query.datatable("sys_DC72CF95E7824424B8B9B34E0EB318AB", Parametros);
            ConfigDataGridView(dgv);
            dgv.Columns["sys_pk"].Visible = false;
            dgv.Columns["sys_guid"].Visible = false;
        }

        /// <summary>
        /// Builds a two-level tree from the rowset. Column 0 is a node key, column 1 its parent's
        /// key and column 3 its text. A row whose parent key matches an existing node becomes that
        /// node's child; otherwise it becomes a root. Rows must therefore arrive with parents
        /// before their children, or a child is added as a root.
        /// </summary>
        internal static void LoadDataPermissions(TreeView trv)
        {
            Parametros.clear();

            #region Ciclo de lectura del arbol de permisos

            var DataReader = ConnectionManager.ieIDriver.Query.rowset("sys_27E6DFB7D8394374A42A9BCD07D24EE3", Parametros);

            ImageList IL = new ImageList();
            Icon mIcon = null;

            // Icons are loaded from PathImages. A file that fails to load is skipped rather than
            // raising an error.
            mIcon = BaseForms.GetIcono(Path.Combine(ConnectionManager.PathImages, "node.ico"));
            if (mIcon != null)
                IL.Images.Add(mIcon);

            mIcon = BaseForms.GetIcono(Path.Combine(ConnectionManager.PathImages, "child.ico"));
            if (mIcon != null)
                IL.Images.Add(mIcon);

            // The image list is attached only when both icons loaded, so image index 0 (root) and
            // 1 (child) always refer to the intended icons.
            if (IL.Images.Count == 2)
                trv.ImageList = IL;

            try
            {
                trv.Nodes.Clear();

                #region Lectura de registros

                TreeNode Nodo = null;

                while (DataReader.Read())
                {
                    try
                    {
                        // Find searches all levels. An empty result makes the [0] index throw
                        // IndexOutOfRangeException, which the catch below turns into "no parent".
                        if (trv.Nodes.Count > 0)
                            Nodo = trv.Nodes.Find(DataReader.GetValue(1).ToString(), true)[0];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        Nodo = null;
                    }

                    if (Nodo == null)
                        Nodo = trv.Nodes.Add(
                            key: DataReader.GetValue(0).ToString(),
                            text: DataReader.GetValue(3).ToString(),
                            imageIndex: 0, selectedImageIndex: 0);
                    else
                        Nodo.Nodes.Add(
                            key: DataReader.GetValue(0).ToString(),
                            text: DataReader.GetValue(3).ToString(),
                            imageIndex: 1, selectedImageIndex: 1);

                    // Clears the match so it cannot carry over to the next row.
                    Nodo = null;
                }

                #endregion

                // The reader is closed here on success and in the catch on failure. An exception
                // partway through leaves the nodes added so far in the tree.
                DataReader.Close();

                trv.SelectedNode = trv.TopNode;
                trv.Focus();
            }
            catch (Exception)
            {
                DataReader.Close();
            }

            #endregion
        }

        /// <summary>
        /// The combo box shows column 1 and uses column 0 as its value.
        /// </summary>
        internal static void LoadDataPermissions(ComboBox cbo)
        {
            Parametros.clear();
            // The data source is dropped first because Items cannot be cleared while the control
            // is bound.
            cbo.DataSource = null;
            cbo.Items.Clear();
            cbo.DataSource = ConnectionManager.ieIDriver.Query.datatable("sys_DE7A7CAD931B4D839F8B685F40E00953", Parametros);
            cbo.DisplayMember = ((DataTable)cbo.DataSource).Columns[1].ColumnName;
            cbo.ValueMember = ((DataTable)cbo.DataSource).Columns[0].ColumnName;
            // Selects the first row; an empty result table makes this throw
            // ArgumentOutOfRangeException.
            cbo.SelectedIndex = 0;
        }

        /// <summary>
        /// Each group row becomes an item with text from column 3 and Name from column 0, so items
        /// can be found by key.
        /// </summary>
        internal static void LoadDataGroups(ListView lsv)
        {
            lsv.Items.Clear();
            Parametros.clear();
            // The group table is fetched completely before the loop, so clearing Parametros inside
            // the loop does not affect the rows being read.
            foreach (DataRow Row in ConnectionManager.ieIDriver.Query.datatable("sys_11B2CA94F3774E41B8B9F6D7698743B3", Parametros).Rows)
            {
                ListViewItem Item = lsv.Items.Add(Row[3].ToString());
                Item.Name = Row[0].ToString();

                if (LogicAccess.PkValue > 0)
                {
                    // The parameters are rebuilt for each group because the same shared set
                    // carries the group and user of every membership query.
                    Parametros.clear();
                    Parametros.add("grupo", Row[0].ToString());
                    Parametros.add("usuario", LogicAccess.PkValue);
                    // A null result counts as 0, which leaves the item unchecked. The unboxing
                    // cast requires the scalar to be a boxed int; any other numeric type throws
                    // InvalidCastException.
                    Item.Checked = (int)(ConnectionManager.ieIDriver.Query.scalar("sys_D342B2F003FB4127A9B72ACA3C640784", Parametros) ?? 0) > 0 ? true : false;
                }

            }
        }
    }

    #endregion

    #region CLASE GENERADORA DEL NUEVO PASSWORD

    /// <summary>
    /// Static, so a single old/new password pair is shared by every caller until Clear resets both
    /// to empty strings.
    /// </summary>
    internal static class InfoPassword
    {
        public static string OldPassword { get; set; }
        public static string NewPassword { get; set; }

        public static void Clear()
        {
            OldPassword = "";
            NewPassword = "";
        }

        /// <summary>
        /// With CAPICOM true the text is hashed as UTF-16LE, so "ab" becomes the bytes 61 00 62 00.
        /// With false it uses ASCII, where each non-ASCII character becomes '?'. The two settings
        /// give different hashes for the same text.
        /// </summary>
        public static string GetMD5(string Data, bool CAPICOM = true)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            byte[] Hash;
            if (CAPICOM)
                Hash = md5.ComputeHash(Encoding.Unicode.GetBytes(Data));
            else
                Hash = md5.ComputeHash(Encoding.ASCII.GetBytes(Data));

            StringBuilder sb = new StringBuilder();
            // Each of the 16 hash bytes becomes two hex digits, giving a 32-character string.
            for (int i = 0; i < Hash.Length; i++)
                sb.Append(Hash[i].ToString("X2"));
            // X2 produces uppercase digits; lowering them means any comparison against a stored
            // hash must also use lowercase.
            return sb.ToString().ToLower();

        }
    }

    #endregion

    #region CLASE GESTORA DE LA INTERFAZ DE AUTENTICACION 

    /// <summary>
    /// Public properties expose read-only views of the p-prefixed fields. Those fields are written
    /// here by Initialize, Logout and CheckOrRequestAuth, and elsewhere through internal access.
    /// </summary>
    public static class ConnectionManager
    {
        #region "Miembros"

        public static string TitleAuth = "Autorizar Operación";
        public static string TitleGroups = "Grupo";
        public static string TitleListPermission = "Asignación de Permisos";
        public static string TitleLogin = "Inicio de Sesión";
        public static string TitlePassword = "Cambio de Password";
        public static string TitlePermission = "Permiso";
        public static string TitlePermissions = "Permisos de Sistema";
        public static string TitleSessionViewer = "Sesiones Activas";
        public static string TitleUser = "Usuario";
        public static string TitleUsersAndGroups = "Usuarios y Grupos";

        internal static string pServer = "";
        internal static string pAccount = "";
        internal static string pUser = "";
        internal static bool pConnected = false;
        internal static string pCodeBurn = "";
        /// <summary>
        /// Defaults to the executable's folder; LoadDataPermissions reads its node icons from here.
        /// </summary>
        internal static string pPathImages = Application.StartupPath;
        internal static string pUrlDeveloper = "http://dev.talnoza.net/";

        /// <summary>
        /// Null until Initialize runs and again after Logout; every LogicAccess loader dereferences
        /// it.
        /// </summary>
        internal static IDataAccessDriver ieIDriver = null;
        internal static bool pUseHashUnicode = false;
        internal static IServices pServices = null;

        #endregion

        #region "Propiedades"

        public static bool Connected
        {
            get { return pConnected; }
        }

        public static string Server
        {
            get { return pServer; }
        }

        public static string Account
        {
            get { return pAccount; }
        }

        public static string User
        {
            get { return pUser; }
        }

        public static string Type
        {
            // Throws NullReferenceException while cnnOption is null, for instance after Logout.
            get { return cnnOption.type.ToString() ?? ""; }
        }

        public static IServices Services
        {
            get { return pServices; }
        }

        public static string TitleMessageBox { get; set; }
        public static string CodeBurn { get { return pCodeBurn; } }

        public static string PathImages { get { return pPathImages; } set { pPathImages = value; } }
        public static string UrlDeveloper { get { return pUrlDeveloper; } set { pUrlDeveloper = value; } }

        internal static connection CnnSettings { get; set; }
        internal static t_option cnnOption { get; set; }
        internal static t_entry cnnEntry { get; set; }
        public static List<Credential> Credentials { get; set; }

        public static IDataAccessDriver Driver
        {
            get { return ieIDriver; }
        }
        #endregion

        #region "Initialize y Logout"

        /// <summary>
        /// Inicializa el objeto ConnectionManager, previo al uso de ShowLogin().
        /// </summary>
        /// <param name="IDriver">Driver de acceso a datos.</param>        
        /// <param name="Settings">Configuraciones XML generalmente extraidas de archivo externo './config/connections.xml'.</param>                
        /// <param name="UseHashUnicode">Especifica si el algoritmo HASH-MD5 utilizara la codificacion Unicode. Por defecto es True</param>
        public static void Initialize(IDataAccessDriver IDriver, string Settings, bool UseHashUnicode = true)
        {
            // The driver is stored before the settings are parsed. Malformed XML therefore throws
            // with the driver already set and CnnSettings unchanged.
            ieIDriver = IDriver;
            CnnSettings = connection.Deserialize(Settings);            
            pUseHashUnicode = UseHashUnicode;
            // The title's date is the day, the full month name in the current culture and the
            // year, uppercased.
            TitleMessageBox = "Interfaz de Autenticación [" + DateTime.Now.Date.ToString("dd/MMMM/yyyy").ToUpper() + "]";
        }

        public static void Initialize(IDataAccessDriver IDriver, connection Settings, bool UseHashUnicode = true)
        {
            // Same as the string overload, but it takes an already-built settings object, so no
            // parsing can fail here.
            ieIDriver = IDriver;
            CnnSettings = Settings;
            pUseHashUnicode = UseHashUnicode;
            TitleMessageBox = "Interfaz de Autenticación [" + DateTime.Now.Date.ToString("dd/MMMM/yyyy").ToUpper() + "]";
        }

        /// <summary>
        /// Cierra la conexion de la clase principal ConnectionManager.
        /// </summary>
        public static void Logout()
        {
            // Called without a null check, so Logout requires services to have been set. The
            // driver is disconnected only if it and its Access object exist.
            pServices.Disconnect();

            if (ieIDriver != null && ieIDriver.Access != null)
                ieIDriver.Access.disconnect();

            // pUser, pPathImages, CnnSettings and pUseHashUnicode keep their values. pUrlDeveloper
            // becomes an empty string rather than returning to its initial value.
            ConnectionManager.ieIDriver = null;
            ConnectionManager.cnnEntry = null;
            ConnectionManager.cnnOption = null;
            ConnectionManager.pAccount = "";
            ConnectionManager.pCodeBurn = "";
            ConnectionManager.pConnected = false;
            ConnectionManager.pServer = "";
            ConnectionManager.pServices = null;
            ConnectionManager.pUrlDeveloper = "";
        }

        #endregion

        #region "Principal Form"

        /// <summary>
        /// Mostrar ventana principal de mantenimiento de usuarios y grupos.
        /// </summary>
        public static void ShowConsole()
        {
            WinForms.UsersAndGroups frm = new WinForms.UsersAndGroups();
            // Modal: this call blocks until the console window closes.
            frm.ShowDialog();
        }

        #endregion

        #region "Creador de ventanas genericas"

        /// <summary>
        /// Permite crear una nueva instancia de cualquier formulario del paquete UI usando el enlace tardio (late binding).
        /// </summary>
        /// <param name="Window">Enumeración del identificador del formulario.</param>
        /// <returns>Una instancia del objeto Form.</returns>
        public static object New(EnumSecurityWindowType Window)
        {
            // Returns the form as object, so callers must cast it to the form type matching
            // Window.
            object frm = null;
            switch (Window)
            {
                case EnumSecurityWindowType.Auth:
                    frm = new WinForms.Auth();
                    break;
                case EnumSecurityWindowType.Group:
                    frm = new WinForms.Group();
                    break;
                case EnumSecurityWindowType.Login:
                    frm = new WinForms.Login();
                    break;
                case EnumSecurityWindowType.Permission:
                    frm = new WinForms.Permission();
                    break;
                case EnumSecurityWindowType.Permissions:
                    frm = new WinForms.Permissions();
                    break;
                case EnumSecurityWindowType.SessionViewer:
                    frm = new WinForms.SessionViewer();
                    break;
                case EnumSecurityWindowType.User:
                    frm = new WinForms.User();
                    break;
                case EnumSecurityWindowType.UsersAndGroups:
                    frm = new UsersAndGroups();
                    break;
                default:
                    throw new Exception("Enumeracion del tipo talnoza.UI.EnumSecurityWindowType desconocida");
            }
            return frm;
        }
        #endregion

        #region "Login"

        public static string proposeUserName { get; set; }
        public static string proposeUserId { get; set; }
        public static string proposeUserPwd { get; set; }
        public static string resultUserId { get; set; }
        public static string resultUserPwd { get; set; }
        public static string resultOptionId { get; set; }

        /// <summary>
        /// Mostrar formulario login preliminar a la conexion.
        /// </summary>
        public static void Login()
        {
            WinForms.Login Frm = new WinForms.Login();
            // Any result other than OK, including cancel, is raised as an exception, so callers
            // must catch it to handle a refused login.
            if (Frm.ShowDialog() != DialogResult.OK)
                throw new Exception("No se pudo autenticar al usuario");
        }

        #endregion

        #region "Request Auth"

        /// <summary>
        /// Inicia la autorización temporal de acceso a permiso con solicitud al usuario
        /// </summary>
        /// <param name="IdPermission">Identificador del permiso requerido.</param>    
        /// <returns>Un string que identifica si la autorización esta aprobada.</returns>
        public static string Auth(string IdPermission)
        {
            WinForms.Auth frm = new WinForms.Auth();
            frm.IdPermission = IdPermission;
            // Once the modal dialog closes, pCodeBurn is returned as it stands; a null or empty
            // value means the request was not granted.
            frm.ShowDialog();
            return pCodeBurn;
        }

        /// <summary>
        /// Chequea y solicita si corresponde una autorización acceso a permiso si el usuario conectado no lo tiene asignado.
        /// </summary>
        /// <param name="idPermission">Identificador del permiso requerido.</param>   
        /// <param name="ShowRequest">Determina si mostrar el formulario de solicitud en caso que le usuario no tenga permisos acceso.</param>   
        /// <param name="BurnCodeTemp">Determina si una ves obtenido el acceso por solicitud, se procede a realizar un quema inmediata del código emitido en la DB.</param>   
        /// <returns>Un valor logico True=OK y False=Sin Acceso.</returns>        
        public static bool CheckOrRequestAuth(string idPermission, bool ShowRequest = true, bool BurnCodeTemp = true)
        {
            // Trace: if the user holds the permission, true is returned with no UI. If not and
            // ShowRequest is false, the result is false. If not and the request yields a non-empty
            // code, the result is true. An empty code gives false.
            if (!Services.CheckPermission(ConnectionManager.User, idPermission))
            {
                if (ShowRequest)
                {
                    if (!String.IsNullOrEmpty(Auth(idPermission)))
                    {
                        if (BurnCodeTemp)
                        {
                            // The granted code is burned and then cleared. When BurnCodeTemp is
                            // false, the code stays readable through CodeBurn.
                            Services.BurnTempPermission(pCodeBurn);
                            pCodeBurn = "";
                        }
                        return true;
                    }
                }
            }
            else
                return true;

            return false;
        }

        #endregion

    }

    #endregion

}
