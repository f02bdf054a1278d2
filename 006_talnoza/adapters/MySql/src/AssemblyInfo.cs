using System.Reflection;

[assembly: AssemblyTitle("talnoza MY_SQL (MariaDB/MySQL) adapter")]
[assembly: AssemblyDescription("Adaptador de acceso a datos del motor MY_SQL sobre MySqlConnector")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
