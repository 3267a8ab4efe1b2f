/*
 * Opens a database connection and registers it as a named session for later activities in the
 * task. ExecuteStep rejects a name already held by a DatabaseSession and builds the connection
 * string and timeout from the binder. It then creates the session either with credentials from a
 * user prompt or with the connection string alone. The session is added only after construction
 * succeeds, and a handler set up in the constructor passes a task abort to
 * DatabaseSession.AbortAuthBox.
 */
using System;
using System.Data.SqlClient;
using System.Threading;


using AutoMate.Plugins.Runtime;
using AutoMate.Plugins;
using AutoMate.Plugins.Database.Actions;
using AutoMate.Resources.Plugins.Database;

using AutoMateRuntime = AutoMate.Plugins.Runtime;
using System.Diagnostics;
using AutoMate.Plugins.Database.Binders.Database;
using AutoMate.Plugins.Database.Activities.Database;

namespace AutoMate.Plugins.Database.Runtime.Activities.Database
{
    [ActivityRuntime(Executes = typeof(OpenSQLConnectionActivity))]
    public class OpenSQLConnectionRuntime : AutoMateRuntime.ActivityRuntime
    {
        public OpenSQLConnectionRuntime()
        {
             
            // Subscribed in the constructor, so the handler is in place before any ExecuteStep
            // call can reach the prompt.
            TaskAborting += OpenSQLConnectionRuntime_TaskAborting;
        }

        void OpenSQLConnectionRuntime_TaskAborting(object sender, AutoMateRuntime.AbortEventArgs args)
        {
            DatabaseSession.AbortAuthBox();
        }

        protected override void ExecuteStep(ExecuteArgs args)
        {
            Progress = 10;

            /* Retrieve the Binder from the args object */
            OpenSQLConnectionBinder Binder =
                args.Binder as OpenSQLConnectionBinder;

            



            // ========== Checking For Duplicate ==========
            DatabaseSession session = null;
            // Any exception from the lookup is swallowed, so a failed lookup counts as the name
            // being free.
            try
            {
                session = GetSession(Binder.SessionName) as DatabaseSession;
            }
            catch { }
            if(session !=null)
                throw new SessionInUseException(Binder.SessionName);


            // ========== Checking Build Connection String ==========
            string connectionString =
                DatabaseSession.ResolveConnectionStringFromBinder(Binder, GetSqlConnectionString);

            // ========== Timeout ==========
            int timeoutInSeconds = DatabaseSession.TimeoutInSeconds(Convert.ToDouble(Binder.TimeOutAfter), Binder.TimeOutMeasure);

            // ========== Execute The Activity and CreateSession ==========

            try
            {
                Log(R.Log_OpeningSqlConnection, Binder.SessionName);
                Progress = 50;
                if (Binder.PromptUser)
                {
                    string username, password;
                    bool authenticate = DatabaseSession.GetUsernameAndPassword(out username, out password);

                    // Abort is checked before the prompt result, so an aborted task ends with
                    // AmAbortException instead of being reported as a cancelled login.
                    if (IsTaskAborting)
                        throw new AmAbortException();

                    if (!authenticate)
                        throw new ActivityException(DatabaseError.UserCanceled, R.AuthFailed);

                    session = new DatabaseSession(
                                    connectionString,
                                    username,
                                    password,
                                    timeoutInSeconds);
                }
                else
                {
                    session = new DatabaseSession(
                                    connectionString,
                                    timeoutInSeconds);
                }
            }
            catch (DatabaseSessionException dbEx)
            {
                throw new ActivityException(dbEx.Code, dbEx.Message);
            }
            // Reached only when no exception left the try block, so a failed connection never
            // registers a session.
            AddSession(Binder.SessionName, session, false);

            Progress = 90;
            Log(R.Log_OpenedSqlConnection, Binder.SessionName);
        }
    }
}
