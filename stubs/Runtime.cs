// Stands in for the task-automation host's plug-in SDK: only the members that the plug-in calls,
// plus what the example needs to run a step (Execute) and abort it (Abort).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AutoMate.VariableEngine;

namespace AutoMate.Plugins.Runtime
{
    public class PluginAttribute : Attribute { public Type DefinedBy { get; set; } }

    public class ActivityRuntimeAttribute : Attribute { public Type Executes { get; set; } }

    public class AbortEventArgs : EventArgs { }

    public class ExecuteArgs
    {
        public object Binder { get; set; }
    }

    /// <summary>A running task: its sessions by name, its variables and its log.</summary>
    public class AmTask
    {
        public Dictionary<string, object> Sessions = new Dictionary<string, object>();
        public Dictionary<string, object> Variables = new Dictionary<string, object>();
        public List<string> Log = new List<string>();
    }

    public class AmRuntime
    {
        /// <summary>Creates the runtime of this plug-in's assembly that executes the activity.</summary>
        public ActivityRuntime CreateActivityRuntime(Type activity)
        {
            return (ActivityRuntime)Activator.CreateInstance(GetType().Assembly.GetTypes().Single(t =>
                t.GetCustomAttribute<ActivityRuntimeAttribute>()?.Executes == activity));
        }
    }

    public abstract class ActivityRuntime
    {
        volatile bool aborting;
        AmTask task;

        public int Progress { get; protected set; }
        public bool IsTaskAborting { get { return aborting; } }
        public event EventHandler<AbortEventArgs> TaskAborting;

        protected abstract void ExecuteStep(ExecuteArgs args);

        public void Execute(AmTask task, object binder)
        {
            this.task = task;
            ExecuteStep(new ExecuteArgs { Binder = binder });
        }

        /// <summary>Called by the host from another thread.</summary>
        public void Abort()
        {
            aborting = true;
            TaskAborting?.Invoke(this, new AbortEventArgs());
        }

        protected void Log(string format, params object[] args) { task.Log.Add(string.Format(format, args)); }
        protected object GetSession(string name) { return task.Sessions.TryGetValue(name, out var s) ? s : null; }
        protected void AddSession(string name, object session, bool global) { task.Sessions.Add(name, session); }
        protected void RemoveSession(string name) { task.Sessions.Remove(name); }
        protected void UpdateVariable(string name, object value) { task.Variables[name] = value; }
        protected void PumpMessages() { Application.DoEvents(); }
        protected string GetSqlConnectionString(string text) { return ExpandAutoMateString(text); }

        protected string ExpandAutoMateString(string text)
        {
            return Regex.Replace(text ?? "", "%([^%]+)%", m =>
                task.Variables.TryGetValue(m.Groups[1].Value, out var v) ? Convert.ToString(v) : m.Value);
        }

        protected void CreateDatasetDotNet(string name, DataSet data, string dateTimeFormat)
        {
            CreateDatasetDotNet(name, data, null, dateTimeFormat);
        }

        protected void CreateDatasetDotNet(string name, DataSet data, DatasetVariableCatalogEntryParameters entry, string dateTimeFormat)
        {
            var variable = new DatasetVariable { CatalogEntry = entry };
            foreach (DataTable table in data.Tables)
                foreach (DataRow row in table.Rows)
                    variable.Rows.Add(table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c =>
                        row[c] is DateTime d && !string.IsNullOrEmpty(dateTimeFormat) ? d.ToString(dateTimeFormat) : row[c]));
            task.Variables[name] = variable;
        }
    }

    public static class ThreadExecution
    {
        /// <summary>Runs the action on a worker thread, pumping messages until it ends.</summary>
        public static void Execute(Action action, ActivityRuntime runtime)
        {
            Exception error = null;
            var worker = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            worker.Start();
            while (!worker.Join(20))
                Application.DoEvents();
            if (error != null)
                throw runtime.IsTaskAborting ? new AmAbortException() : error;
        }
    }

    public class AutoMateException : Exception
    {
        public AutoMateException(string message) : base(message) { }
    }

    public class ActivityException : AutoMateException
    {
        public Enum Code { get; }
        public ActivityException(Enum code, string message) : base(message) { Code = code; }
    }

    public class AmAbortException : AutoMateException
    {
        public AmAbortException() : base("The task was aborted.") { }
    }

    public class SessionInUseException : AutoMateException
    {
        public SessionInUseException(string name) : base($"Session '{name}' is already in use.") { }
    }

    public class SessionNotFoundException : AutoMateException
    {
        public SessionNotFoundException(string name, bool global) : base($"Session '{name}' was not found.") { }
    }
}
