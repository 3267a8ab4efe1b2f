/*
 * Calls a stored procedure on a named session or on a one-off connection built from the binder,
 * handling the connection the same way as the query activity. The call gets a cancellation token
 * that a task abort cancels, a dictionary to fill, and ExpandAutoMateString as a callback. After
 * the call a one-off connection is closed and the returned data can become a task dataset. Each
 * dictionary entry is then written to the task variable named by its expanded key.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using AutoMate.Plugins.Database.Actions;
using AutoMate.Plugins.Database.Activities.Database;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Database.Binders.Database;
using AutoMate.Resources.Plugins.Database;
using System.Data;

namespace AutoMate.Plugins.Database.Runtime.Activities.Database
{
    [ActivityRuntime(Executes = typeof(StoredProcedureActivity))]
    public class StoredProcedureRuntime : AutoMate.Plugins.Runtime.ActivityRuntime
    {
   
        protected override void ExecuteStep(ExecuteArgs args)
        {

            Progress = 10;
            /* Retrieve the Binder from the args object */
            StoredProcedureBinder Binder =
                args.Binder as StoredProcedureBinder;

            DatabaseSession session = null;

            if (Binder.HostTypeConnection == HostTypeConnection.PreDefined)
            {
                /* Connects to Predefined Session */
                try
                {
                    // Lookup failures are swallowed, leaving session null for the check below.
                    session = GetSession(Binder.SessionName) as DatabaseSession;
                }
                catch 
                { }
            }
            else
            {
                /* Work outside of a session */
                string connectionString =
                DatabaseSession.ResolveConnectionStringFromBinder(Binder, GetSqlConnectionString);

                int timeoutInSeconds = DatabaseSession.TimeoutInSeconds(Convert.ToDouble(Binder.TimeOutAfter), Binder.TimeOutMeasure);
                try
                {
                    Log(R.Log_OpeningSqlConnection, Binder.SessionName);
                    Progress = 25;
                    if (Binder.PromptUser)
                    {
                        string username, password;
                        bool authenticate = DatabaseSession.GetUsernameAndPassword(out username, out password);

                        if (IsTaskAborting)
                            throw new AmAbortException();

                        if (!authenticate)
                            throw new ActivityException(DatabaseError.UserCanceled, R.AuthFailed);

                        session = new DatabaseSession(connectionString, username, password, timeoutInSeconds);
                    }
                    else
                    {
                        session = new DatabaseSession(connectionString, timeoutInSeconds);
                    }
                }
                catch (DatabaseSessionException dbEx)
                {
                    throw new ActivityException(dbEx.Code, dbEx.Message);
                }
            }

            if (session == null)
                throw new ActivityException(DatabaseError.SessionNotFound, R.SessionNotFound);

            // Starts empty; whatever StoredProcedure leaves in it is written back to task
            // variables after the call.
            Dictionary<string, object> dictionary = new Dictionary<string, object>();

            // The abort handler captures this local source, so each run's handler cancels only
            // that run's token.
            var tokenSource = new CancellationTokenSource();

            TaskAborting += (object s, AbortEventArgs e) =>
            {
                tokenSource.Cancel();
            };

            Progress = 50;
            DataSet dt;
            // Nothing is caught here, so a DatabaseSessionException from the call is not turned
            // into an ActivityException as the connection errors above are, but the finally still
            // closes a one-off connection.
            try
            {
                dt =
                    session.StoredProcedure(
                        Binder.StoredProcedure,
                        Binder,
                        tokenSource.Token,
                        dictionary,
                        ExpandAutoMateString);
            }
            finally
            {
                // A one-off connection is closed once the procedure has run.
                if (Binder.HostTypeConnection != HostTypeConnection.PreDefined)
                    session.CloseConnection();
            }

            // The dataset is created before the variables are updated, and without the extra
            // parameters the query activity records.
            if (!String.IsNullOrEmpty(Binder.Dataset))
            {
                CreateDatasetDotNet(Binder.Dataset, dt, Binder.DateTimeFormat);
            }
            Progress = 75;

            // Reached only when the call returned, so a failure updates no variables; each key
            // goes through ExpandAutoMateString before it names the variable.
            foreach (KeyValuePair<string, object> variable in dictionary)
            {
                UpdateVariable(ExpandAutoMateString(variable.Key), variable.Value);
            }
            Progress = 90;
        }
    }
}
