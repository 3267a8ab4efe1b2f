/*
 * XmlSerializer fills these settings objects from a task file's step elements, one type per step
 * kind. Each type inherits the session name and the fields for opening a connection of its own.
 */
using System.Collections.Generic;
using System.Data;

namespace AutoMate.Plugins.Database.Binders.Database
{
    /// <summary>
    /// PreDefined, the default, uses the session named by SessionName. Custom opens a one-off
    /// connection from the step's ConnectionString, as the tests use it.
    /// </summary>
    public enum HostTypeConnection { PreDefined, Custom }

    public enum TimeMeasure { Seconds, Minutes, Hours }

    public class CloseSQLConnectionBinder
    {
        public string SessionName { get; set; }
    }

    /// <summary>A step's settings for building its own connection.</summary>
    public class OpenSQLConnectionBinder : CloseSQLConnectionBinder
    {
        public string ConnectionString { get; set; }
        /// <summary>
        /// Read together with TimeOutMeasure through DatabaseSession.TimeoutInSeconds; the unit
        /// defaults to Seconds.
        /// </summary>
        public int TimeOutAfter { get; set; }
        public TimeMeasure TimeOutMeasure { get; set; }
        public bool PromptUser { get; set; }
    }

    public class SQLQueryBinder : OpenSQLConnectionBinder
    {
        public HostTypeConnection HostTypeConnection { get; set; }
        public string SQLStatement { get; set; }
        public string Dataset { get; set; }
        public string DateTimeFormat { get; set; }
    }

    public class StoredProcedureBinder : OpenSQLConnectionBinder
    {
        public HostTypeConnection HostTypeConnection { get; set; }
        public string StoredProcedure { get; set; }
        public string Dataset { get; set; }
        public string DateTimeFormat { get; set; }
        /// <summary>
        /// Starts as an empty list, so a step with no parameters needs none and object initializers
        /// can add to it.
        /// </summary>
        public List<StoredProcedureParameter> Parameters { get; set; } = new List<StoredProcedureParameter>();
    }

    public class StoredProcedureParameter
    {
        public string Name { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public string Value { get; set; }
        /// <summary>The variable that receives an output value.</summary>
        public string Variable { get; set; }
    }
}
