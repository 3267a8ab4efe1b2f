namespace AutoMate.Plugins.Database.Activities.Database
{
    /// <summary>The step kinds of the plug-in; each runtime names the one it executes.</summary>
    public class OpenSQLConnectionActivity { }

    public class CloseSQLConnectionActivity { }

    public class SQLQueryActivity { }

    public class StoredProcedureActivity { }
}
