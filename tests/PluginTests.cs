/*
 * Integration tests that run each step kind through the plug-in against a live PostgreSQL on port
 * 5433. They check sessions, logs, dataset and output variables, error codes, the credential
 * prompt and aborts. xUnit creates a new PluginTests for each test, so each test starts with an
 * empty task, while the plug-in runtime is shared and parallel runs are turned off. Run creates a
 * fresh activity runtime for each step on the test thread. OnBox answers the modal credential
 * prompt from inside its message loop.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AutoMate.Plugins.Database;
using AutoMate.Plugins.Database.Actions;
using AutoMate.Plugins.Database.Activities.Database;
using AutoMate.Plugins.Database.Binders.Database;
using AutoMate.Plugins.Database.Runtime;
using AutoMate.Plugins.Database.Runtime.Activities.Database;
using AutoMate.Plugins.Runtime;
using AutoMate.VariableEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    // The throwaway PostgreSQL that .ci/db starts.
    const string Db = "Host=localhost;Port=5433;Username=postgres;Password=postgres";
    static readonly DatabasePluginRuntime Plugin = new DatabasePluginRuntime();
    readonly AmTask task = new AmTask();

    /// <summary>
    /// A new runtime for each step, run on the test thread, so a modal prompt's loop also runs
    /// here.
    /// </summary>
    void Run<TActivity>(object binder) { Plugin.CreateActivityRuntime(typeof(TActivity)).Execute(task, binder); }

    /// <summary>
    /// TimeOutAfter 10 with the default unit gives 10 seconds.
    /// </summary>
    void Open(string name, string connectionString = Db, bool prompt = false)
    {
        Run<OpenSQLConnectionActivity>(new OpenSQLConnectionBinder { SessionName = name, ConnectionString = connectionString, TimeOutAfter = 10, PromptUser = prompt });
    }

    DatasetVariable Query(SQLQueryBinder binder)
    {
        // Every query writes the same variable, replacing the previous result.
        binder.Dataset = "ds";
        Run<SQLQueryActivity>(binder);
        return (DatasetVariable)task.Variables["ds"];
    }

    // Runs the action on the first form that shows on this thread, as a user would.
    static void OnBox(Action<Form> act)
    {
        // Application.Idle fires while the modal loop waits. The handler unhooks itself before
        // acting, so it acts only once, on the first visible form.
        EventHandler idle = null;
        idle = (s, e) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            if (box == null) return;
            Application.Idle -= idle;
            act(box);
        };
        Application.Idle += idle;
    }

    [Fact]
    public void PluginCreatesTheRuntimeOfEachActivity()
    {
        Assert.IsType<OpenSQLConnectionRuntime>(Plugin.CreateActivityRuntime(typeof(OpenSQLConnectionActivity)));
        Assert.IsType<CloseSQLConnectionRuntime>(Plugin.CreateActivityRuntime(typeof(CloseSQLConnectionActivity)));
        Assert.IsType<SQLQueryRuntime>(Plugin.CreateActivityRuntime(typeof(SQLQueryActivity)));
        Assert.IsType<StoredProcedureRuntime>(Plugin.CreateActivityRuntime(typeof(StoredProcedureActivity)));
    }

    [Fact]
    public void OpenThenCloseForgetsTheSession()
    {
        Open("db");
        // The query shows the session works before it is closed.
        Assert.Single(Query(new SQLQueryBinder { SessionName = "db", SQLStatement = "SELECT 1" }).Rows);
        Run<CloseSQLConnectionActivity>(new CloseSQLConnectionBinder { SessionName = "db" });
        Assert.Empty(task.Sessions);
        Assert.Equal(new[] { "Opening SQL connection 'db'.", "Opened SQL connection 'db'.", "Closing SQL connection 'db'.", "Closed SQL connection 'db'." },
            task.Log);
    }

    [Fact]
    public void OpeningAnOpenNameIsRefusedAndKeepsTheFirst()
    {
        Open("db");
        var first = task.Sessions["db"];
        // A second open under a name in use throws, and the first connection stays stored and
        // usable.
        Assert.Throws<SessionInUseException>(() => Open("db"));
        Assert.Same(first, task.Sessions["db"]);
        Assert.Single(Query(new SQLQueryBinder { SessionName = "db", SQLStatement = "SELECT 1" }).Rows);
    }

    [Fact]
    public void ClosingAnUnknownNameIsRefused()
    {
        Assert.Throws<SessionNotFoundException>(() => Run<CloseSQLConnectionActivity>(new CloseSQLConnectionBinder { SessionName = "none" }));
    }

    [Fact]
    public void FailedConnectLeavesNoSession()
    {
        // A missing database fails the connect; the step reports ConnectionFailed, and the message
        // names the database.
        var e = Assert.Throws<ActivityException>(() => Open("db", Db + ";Database=nosuchdb"));
        Assert.Equal(DatabaseError.ConnectionFailed, e.Code);
        Assert.Contains("nosuchdb", e.Message);
        Assert.Empty(task.Sessions);
    }

    [Fact]
    public void TimeoutUnitsConvertToSeconds()
    {
        Assert.Equal(90, DatabaseSession.TimeoutInSeconds(90, TimeMeasure.Seconds));
        // 2.5 minutes is scaled to 150 seconds before truncation, so nothing is lost.
        Assert.Equal(150, DatabaseSession.TimeoutInSeconds(2.5, TimeMeasure.Minutes));
        Assert.Equal(7200, DatabaseSession.TimeoutInSeconds(2, TimeMeasure.Hours));
    }

    [Fact]
    public void QueryOnASessionStoresRowsAndCatalogEntry()
    {
        Open("db");
        // The statement spans a line break, and DateTimeFormat turns the date column into text.
        var ds = Query(new SQLQueryBinder { SessionName = "db", SQLStatement = "SELECT n, DATE '2026-01-01' AS day\r\nFROM generate_series(1, 3) n", DateTimeFormat = "dd/MM/yyyy" });
        Assert.Equal(new object[] { 1, 2, 3 }, ds.Rows.Select(r => r["n"]));
        Assert.Equal("01/01/2026", ds.Rows[0]["day"]);
        Assert.Equal(3, ds.CatalogEntry.RowsAffected);
        // The catalog entry's query has its line break removed with no space added, so "day" and
        // "FROM" join up. Datasource is the connection string as given.
        Assert.Equal("SELECT n, DATE '2026-01-01' AS dayFROM generate_series(1, 3) n", ds.CatalogEntry.SQLQuery);
        Assert.Equal(Db, ds.CatalogEntry.Datasource);
    }

    [Fact]
    public void QueryOnAOneOffConnectionCountsAffectedRows()
    {
        task.Variables["pw"] = "postgres";
        // After %pw% is expanded, this string equals pool below, so all three one-off steps share
        // one pool of one connection. With TimeOutAfter 2, a connection not returned to the pool
        // would make a later step fail rather than wait.
        var ds = Query(new SQLQueryBinder { HostTypeConnection = HostTypeConnection.Custom, ConnectionString = "Host=localhost;Port=5433;Username=postgres;Password=%pw%;Maximum Pool Size=1", TimeOutAfter = 2,
            SQLStatement = "CREATE TEMP TABLE t AS SELECT generate_series(1, 3) AS a; UPDATE t SET a = a * 10 WHERE a > 1 RETURNING a" });
        Assert.Equal(new object[] { 20, 30 }, ds.Rows.Select(r => r["a"]));
        // The count is the UPDATE's two rows, not the three rows the CREATE made.
        Assert.Equal(2, ds.CatalogEntry.RowsAffected);
        Assert.Empty(task.Sessions);
        // Each one-off connection goes back to its pool of one, so the next one-off step gets it.
        var pool = Db + ";Maximum Pool Size=1";
        Run<StoredProcedureActivity>(new StoredProcedureBinder { HostTypeConnection = HostTypeConnection.Custom, ConnectionString = pool, TimeOutAfter = 2, StoredProcedure = "pg_backend_pid" });
        Assert.Single(Query(new SQLQueryBinder { HostTypeConnection = HostTypeConnection.Custom, ConnectionString = pool, TimeOutAfter = 2, SQLStatement = "SELECT 1" }).Rows);
    }

    [Fact]
    public void QueryFailures()
    {
        // A query on an unknown session fails as ActivityException with SessionNotFound, while
        // closing one throws SessionNotFoundException.
        var e = Assert.Throws<ActivityException>(() => Query(new SQLQueryBinder { SessionName = "none", SQLStatement = "SELECT 1" }));
        Assert.Equal(DatabaseError.SessionNotFound, e.Code);
        Open("db");
        // An SQL error reaches the caller as DatabaseSessionException itself, carrying the
        // server's message.
        var syntax = Assert.Throws<DatabaseSessionException>(() => Query(new SQLQueryBinder { SessionName = "db", SQLStatement = "SELEC 1" }));
        Assert.Contains("syntax error", syntax.Message);
    }

    [Fact]
    public void StoredProcedureWritesOutputsAndResultSet()
    {
        Open("db");
        // A pg_temp function exists only inside this connection, so the procedure must run on
        // session "db".
        Query(new SQLQueryBinder { SessionName = "db", SQLStatement = "CREATE OR REPLACE FUNCTION pg_temp.tag(a text, n int, OUT s text, OUT twice int) AS 'SELECT a || n, n * 2' LANGUAGE sql" });
        // The quote and comment marker arrive in the result as plain text, because the expanded
        // value is sent as a parameter.
        task.Variables["who"] = "x';--";
        Run<StoredProcedureActivity>(new StoredProcedureBinder
        {
            SessionName = "db", StoredProcedure = "pg_temp.tag", Dataset = "result",
            Parameters =
            {
                new StoredProcedureParameter { Name = "a", Value = "%who%" },
                new StoredProcedureParameter { Name = "n", Value = "21" },
                new StoredProcedureParameter { Name = "s", Direction = ParameterDirection.Output, Variable = "s" },
                new StoredProcedureParameter { Name = "twice", Direction = ParameterDirection.Output, Variable = "twice" },
            }
        });
        Assert.Equal("x';--21", task.Variables["s"]);
        Assert.Equal(42, task.Variables["twice"]);
        // The output values also come back as the single row of the result dataset.
        Assert.Equal(42, ((DatasetVariable)task.Variables["result"]).Rows.Single()["twice"]);
    }

    [Fact]
    public void PromptedCredentialsReplaceThoseOfTheConnectionString()
    {
        // The handler is hooked before Open, so it is waiting when the modal box shows; the first
        // text box is the user name.
        OnBox(box =>
        {
            var fields = box.Controls.OfType<TextBox>().ToArray();
            fields[0].Text = "postgres";
            fields[1].Text = "postgres";
            box.AcceptButton.PerformClick();
        });
        // The string's own credentials are wrong, so the query can only succeed with the typed
        // ones.
        Open("db", "Host=localhost;Port=5433;Username=nobody;Password=wrong", true);
        Assert.Equal("postgres", Query(new SQLQueryBinder { SessionName = "db", SQLStatement = "SELECT current_user AS u" }).Rows.Single()["u"]);
    }

    [Fact]
    public void CancelingThePromptFailsWithUserCanceled()
    {
        OnBox(box => box.CancelButton.PerformClick());
        // A one-off connection prompts too, and canceling fails the step with UserCanceled.
        var e = Assert.Throws<ActivityException>(() => Query(new SQLQueryBinder { HostTypeConnection = HostTypeConnection.Custom, ConnectionString = Db, PromptUser = true, SQLStatement = "SELECT 1" }));
        Assert.Equal(DatabaseError.UserCanceled, e.Code);
    }

    [Fact]
    public void AbortDismissesThePrompt()
    {
        var open = Plugin.CreateActivityRuntime(typeof(OpenSQLConnectionActivity));
        // Abort is called from another thread once the box is visible; the step must end with
        // AmAbortException and store no session.
        OnBox(box => new Thread(open.Abort).Start());
        Assert.Throws<AmAbortException>(() => open.Execute(task, new OpenSQLConnectionBinder { SessionName = "db", ConnectionString = Db, PromptUser = true }));
        Assert.Empty(task.Sessions);
    }

    [Fact]
    public void AbortCancelsARunningQuery()
    {
        Open("db");
        var query = Plugin.CreateActivityRuntime(typeof(SQLQueryActivity));
        var watch = Stopwatch.StartNew();
        // The abort comes after one second from another thread.
        new Thread(() => { Thread.Sleep(1000); query.Abort(); }).Start();
        Assert.Throws<AmAbortException>(() => query.Execute(task, new SQLQueryBinder { SessionName = "db", SQLStatement = "SELECT pg_sleep(60)" }));
        // Ending within five seconds shows the 60-second sleep was stopped, not waited out.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }
}
