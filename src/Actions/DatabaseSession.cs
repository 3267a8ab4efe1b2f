/*
 * Wraps one Npgsql connection that the constructor opens and later calls reuse until
 * CloseConnection. Every database call goes through Run, which turns Npgsql, argument and
 * invalid-operation errors into DatabaseSessionException with a DatabaseError code:
 * ConnectionFailed for opening and closing, CommandFailed for commands. SelectQuery and
 * StoredProcedure build a command and pass it to Execute. Execute applies the session's timeout,
 * links cancellation to the token, loads each result set into a DataSet and records the affected
 * row count. The static credential prompt and AbortAuthBox share authBox, so another thread can
 * close a box while it is showing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using AutoMate.Plugins.Database.Binders.Database;
using Npgsql;
using NpgsqlTypes;

namespace AutoMate.Plugins.Database.Actions
{
    /// <summary>
    /// A PostgreSQL connection that steps open by name and reuse; failures become
    /// DatabaseSessionException.
    /// </summary>
    public class DatabaseSession
    {
        /// <summary>
        /// Holds the box only while the prompt is visible, from its Shown event until ShowDialog
        /// returns, so AbortAuthBox has a form to close. Because it is static, a second prompt
        /// showing at the same time replaces the first.
        /// </summary>
        static Form authBox;
        NpgsqlConnection connection;
        /// <summary>
        /// In seconds. Each command gets the whole value as its CommandTimeout; only the connect
        /// timeout is capped.
        /// </summary>
        readonly int timeout;

        public string ConnectionString { get; }
        /// <summary>
        /// Set by each successful Execute; a failed command leaves the previous value.
        /// </summary>
        public int TotalRowAffected { get; private set; }

        public DatabaseSession(string connectionString, int timeoutInSeconds)
            : this(connectionString, null, null, timeoutInSeconds)
        {
        }

        /// <summary>The user name and password replace those of the connection string.</summary>
        public DatabaseSession(string connectionString, string username, string password, int timeoutInSeconds)
        {
            ConnectionString = connectionString;
            timeout = timeoutInSeconds;
            // A connection string that cannot be parsed, or a failed connect, gives
            // ConnectionFailed with Npgsql's message; the tests expect that message to name the
            // missing database.
            Run(DatabaseError.ConnectionFailed, () =>
            {
                // Npgsql refuses a connect timeout over 1024 seconds; commands take the whole timeout.
                var builder = new NpgsqlConnectionStringBuilder(connectionString) { Timeout = Math.Min(timeout, 1024) };
                // A null user name keeps the string's own credentials. A non-null one also
                // replaces the password, even when the password is null.
                if (username != null)
                {
                    builder.Username = username;
                    builder.Password = password;
                }
                // The connection opens the builder's string, so it carries the capped timeout and
                // any replaced credentials.
                connection = new NpgsqlConnection(builder.ConnectionString);
                connection.Open();
            });
        }

        public static int TimeoutInSeconds(double value, TimeMeasure unit)
        {
            // The value is scaled first, then truncated toward zero: 2.5 minutes gives 150, and
            // 1.9 seconds gives 1. Any unit other than Hours or Minutes counts as seconds.
            return (int)(value * (unit == TimeMeasure.Hours ? 3600 : unit == TimeMeasure.Minutes ? 60 : 1));
        }

        public static string ResolveConnectionStringFromBinder(OpenSQLConnectionBinder binder, Func<string, string> resolve)
        {
            return resolve(binder.ConnectionString);
        }

        public void CloseConnection()
        {
            Run(DatabaseError.ConnectionFailed, connection.Close);
        }

        /// <summary>Runs the statement as given; every result set becomes a table.</summary>
        public DataSet SelectQuery(SQLQueryBinder binder, CancellationToken token)
        {
            // No parameters are added, so the text runs as written, including several statements
            // separated by semicolons, as the tests do.
            return Execute(new NpgsqlCommand(binder.SQLStatement, connection), token);
        }

        /// <summary>
        /// Calls the procedure with the binder's parameters; output values go into outputs under
        /// their parameter's variable name.
        /// </summary>
        public DataSet StoredProcedure(string name, StoredProcedureBinder binder, CancellationToken token,
            Dictionary<string, object> outputs, Func<string, string> expand)
        {
            var command = new NpgsqlCommand(name, connection) { CommandType = CommandType.StoredProcedure };
            // NpgsqlDbType.Unknown sends each value untyped, so PostgreSQL takes the type from the
            // function; the tests pass the text "21" to an int argument this way.
            foreach (var p in binder.Parameters)
                command.Parameters.Add(new NpgsqlParameter(p.Name, NpgsqlDbType.Unknown)
                {
                    Direction = p.Direction,
                    Value = p.Direction == ParameterDirection.Output ? null : expand(p.Value)
                });
            var data = Execute(command, token);
            // After the call, every parameter that is not Input (Output, InputOutput, ReturnValue)
            // copies its value into outputs under its Variable. If two parameters share a
            // Variable, the later one wins.
            foreach (var p in binder.Parameters)
                if (p.Direction != ParameterDirection.Input)
                    outputs[p.Variable] = command.Parameters[p.Name].Value;
            return data;
        }

        DataSet Execute(NpgsqlCommand command, CancellationToken token)
        {
            var data = new DataSet();
            Run(DatabaseError.CommandFailed, () =>
            {
                // The value 0 means no time limit for the command.
                command.CommandTimeout = timeout;
                // Canceling the token calls command.Cancel, which asks the server to stop the
                // running statement. The registration ends with the reader, so a later cancel does
                // not reach this command.
                using (command)
                using (token.Register(command.Cancel))
                using (var reader = command.ExecuteReader())
                {
                    var rows = 0;
                    // DataTable.Load moves the reader to the next result set and closes it after
                    // the last one, which ends the loop. Each result set becomes one table, even
                    // an empty one.
                    while (!reader.IsClosed)
                    {
                        var table = new DataTable();
                        table.Load(reader);
                        data.Tables.Add(table);
                        // Only the last table's count is kept: after result sets of 5 and 3 rows,
                        // rows is 3.
                        rows = table.Rows.Count;
                    }
                    // A negative RecordsAffected means the reader has no count, so the last result
                    // set's row count is used. The tests expect 3 for a three-row SELECT and 2 for
                    // an UPDATE of two rows.
                    TotalRowAffected = reader.RecordsAffected < 0 ? rows : reader.RecordsAffected;
                }
            });
            return data;
        }

        /// <summary>
        /// Exceptions of other types pass through unchanged; wrapped ones keep only their message.
        /// </summary>
        static void Run(DatabaseError code, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (e is NpgsqlException || e is ArgumentException || e is InvalidOperationException)
            {
                throw new DatabaseSessionException(code, e.Message);
            }
        }

        /// <summary>Asks for a user name and password in a modal box; true on OK.</summary>
        public static bool GetUsernameAndPassword(out string username, out string password)
        {
            // ShowDialog runs a modal loop on the calling thread and returns only when the box
            // closes.
            using (var box = new Form { Text = "SQL connection", ClientSize = new System.Drawing.Size(260, 100) })
            {
                var user = new TextBox { Left = 90, Top = 10, Width = 160 };
                var pass = new TextBox { Left = 90, Top = 40, Width = 160, UseSystemPasswordChar = true };
                var ok = new Button { Text = "OK", Left = 90, Top = 70, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 175, Top = 70, DialogResult = DialogResult.Cancel };
                // The user box is added before the password box, and the tests find the two boxes
                // in that order.
                box.Controls.AddRange(new Control[] { new Label { Text = "User name", Left = 10, Top = 13, AutoSize = true },
                    new Label { Text = "Password", Left = 10, Top = 43, AutoSize = true }, user, pass, ok, cancel });
                box.AcceptButton = ok;
                box.CancelButton = cancel;
                // The box is published only once shown, when it has the window handle that
                // BeginInvoke needs.
                box.Shown += (s, e) => authBox = box;
                // If the box closes any way other than OK, including through AbortAuthBox,
                // ShowDialog returns Cancel and answer is false.
                var answer = box.ShowDialog() == DialogResult.OK;
                authBox = null;
                // The typed texts are returned even when the prompt was canceled.
                username = user.Text;
                password = pass.Text;
                return answer;
            }
        }

        /// <summary>Closes an open credential box from any thread.</summary>
        public static void AbortAuthBox()
        {
            // The field is read once into a local, so a prompt ending between the null check and
            // the call cannot null it. BeginInvoke queues Close on the box's own thread.
            var box = authBox;
            box?.BeginInvoke((Action)box.Close);
        }
    }
}
