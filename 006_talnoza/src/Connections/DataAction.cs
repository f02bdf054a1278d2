/*
 * Describes batch jobs to run against a list of named connections. The base class holds the
 * connection names, the connection set and a completion callback, and each subclass adds its job's
 * parameters and sets Type in its constructor. GlobalAction.Do hands an instance to frmProc, which
 * picks its routine by Type.
 */
using System;
using System.Collections.Generic;

namespace talnoza.Connections
{
    public abstract class DataAction
    {
        /// <summary>
        /// Set by every subclass constructor. frmProc_Shown switches on it, so a value with no
        /// matching case runs nothing but still reaches the finish step.
        /// </summary>
        public typeAction Type { get; set; }
        public List<String> Connections { get; set; }
        public IConnectionSet ConnectionSet { get; set; }
        public bool ShowLog { get; set; }
        /// <summary>
        /// Called with this action once the work ends. When null, frmProc shows a plain completion
        /// message instead.
        /// </summary>
        public FinishTask FuncOnFinish { get; set; }
        public object Tag { get; set; }
    }

    public class ExecuteSQLAction : DataAction
    {
        public List<String> SQLCommands { get; set; }
        public ExecuteSQLAction(List<String> sql)
        {
            Type = typeAction.doSQL;
            SQLCommands = sql;
        }
    }

    public class DefChangeItem
    {
        public typeItemChange Type { get; set; }
        public String IfoldValue { get; set; }
        public String NewValue { get; set; }
    }

    public class Reconfiguration : DataAction
    {
        public List<DefChangeItem> Changes { get; set; }

        /// <summary>
        /// When blank, changes apply to every engine; otherwise they apply only to connections
        /// whose engine Name equals this value.
        /// </summary>
        public String Engine { get; set; }
        public String ifHost { get; set; }
        public Reconfiguration(List<DefChangeItem> changes, String engine = "")
        {
            Type = typeAction.Reconfig;
            Changes = changes;
            Engine = engine;
        }
        
    }

    public class DeployFiles : DataAction
    {
        /// <summary>
        /// OverwriteOld copies only when the source is newer, and NoOverwrite never replaces an
        /// existing file.
        /// </summary>
        public optionDeployFile Option { get; set; }
        public String SubFolder { get; set; }
        public String Source { get; set; }
        public DeployFiles(String source, String subfolder, optionDeployFile option)
        {
            Type = typeAction.DeployFile;
            Option = option;
            SubFolder = subfolder;
            Source = source;
        }
    }

    public class TestAndDelete : DataAction
    {
        public bool Delete { get; set; }
        /// <summary>
        /// Counts the first test too: with 3, a failed connection gets two retries before deletion.
        /// </summary>
        public int Attempts { get; set; }
        public TestAndDelete(bool delete, int attempts)
        {
            Type = typeAction.VerifyAndDelete;
            Delete = delete;
            Attempts = attempts;
        }
    }

    public class Clean : DataAction
    {
        public bool ConnectionInbox { get; set; }
        public bool ConnectionLog { get; set; }
        public bool GlobalLog { get; set; } 

        public Clean(bool cnnInbox, bool cnnLog, bool globalLog)
        {
            Type = typeAction.CleanFiles;
            ConnectionInbox = cnnInbox;
            ConnectionLog = cnnLog;
            GlobalLog = globalLog;
        }
    }

    public class Execute : DataAction
    {
        public String Cmd { get; set; }
        public String Args { get; set; }
        public bool Async { get; set; }
        public int Max { get; set; }

        public Execute(string cmd, string args, bool async, int max)
        {
            Type = typeAction.Execute;
            Cmd = cmd;
            Args = args;
            Async = async;
            Max = max;
        }
    }
}
