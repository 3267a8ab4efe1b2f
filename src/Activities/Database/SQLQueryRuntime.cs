/*
 * Runs a SQL query on a session opened earlier by name or on a one-off connection built from the
 * binder, and can store the result as a task dataset. A one-off connection is opened the same way
 * as in the open-connection activity, optionally with prompted credentials. A finally block closes
 * it after the query, whatever the outcome. The query runs through ThreadExecution with a
 * cancellation token that a task abort cancels. Afterwards the statement, the connection string
 * and the rows-affected count are recorded as dataset parameters.
 */
using System;
using System.Threading;

using AutoMate.Plugins.Database.Activities.Database;
using AutoMate.Plugins.Database.Actions;
using AutoMate.Plugins.Database.Binders.Database;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Database;
using AutoMate.VariableEngine;
using System.Data;

namespace AutoMate.Plugins.Database.Runtime.Activities.Database
{
    [ActivityRuntime(Executes = typeof(SQLQueryActivity))]
	public class SQLQueryRuntime : AutoMate.Plugins.Runtime.ActivityRuntime
    {
        /// <summary>
        /// Held as a field because the abort handler reads it when the abort fires, so the handler
        /// cancels whichever source the latest ExecuteStep created.
        /// </summary>
        protected CancellationTokenSource tokenSource; 

        protected override void ExecuteStep(ExecuteArgs args)
        {
            /* Retrieve the Binder from the args object */
            SQLQueryBinder Binder =
                args.Binder as SQLQueryBinder;

            Progress = 10;
            DatabaseSession session = null;
            if (Binder.HostTypeConnection == HostTypeConnection.PreDefined)
            {
                /* Connects to Predefined Session */
                try
                {
                    // A failed lookup is swallowed and an entry that is not a DatabaseSession
                    // casts to null, so both cases end at the null check below.
                    session = GetSession(Binder.SessionName) as DatabaseSession;
                }
                catch 
                { }
            }
            else
            {
                int timeoutInSeconds = DatabaseSession.TimeoutInSeconds(Convert.ToDouble(Binder.TimeOutAfter), Binder.TimeOutMeasure);
                string connectionString =
                DatabaseSession.ResolveConnectionStringFromBinder(Binder, GetSqlConnectionString);
                /* Work outside of a session */
                try
                {
                    
                    Log(R.Log_OpeningSqlConnection, Binder.SessionName);
                    if (Binder.PromptUser)
                    {
                        string username, password;
                        bool authenticate = DatabaseSession.GetUsernameAndPassword(out username, out password);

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

                    PumpMessages();
                }
                catch (DatabaseSessionException dbEx)
                {
                    throw new ActivityException(dbEx.Code, dbEx.Message);
                }
            }

            // Only the predefined branch can leave session null, since the one-off branch either
            // constructs a session or throws.
            if (session == null)
                throw new ActivityException(DatabaseError.SessionNotFound, R.SessionNotFound);

            tokenSource = new CancellationTokenSource();

            TaskAborting += (object s, AbortEventArgs e) =>
                 {
                     tokenSource.Cancel();
                 };

            Progress = 50;


            DataSet ds = new DataSet();
            try
            {
                ThreadExecution.Execute(
                    () =>
                    {
                        ds = session.SelectQuery(Binder, tokenSource.Token);
                    }, this);
            }
            catch (AmAbortException)
            {
                // Both catches rethrow unchanged, exceptions of other types also propagate, and in
                // every case the finally below still runs.
                throw;
            }
            catch (AutoMateException)
            {
                throw;
            }
            finally
            {
                // A one-off connection is closed once its query has run.
                if (Binder.HostTypeConnection != HostTypeConnection.PreDefined)
                    session.CloseConnection();
            }

            Progress = 75;

            DatasetVariableCatalogEntryParameters param = new DatasetVariableCatalogEntryParameters();
            // Carriage returns and line feeds are removed with nothing put in their place, so a
            // statement written as "SELECT *" and "FROM t" on two lines is stored as "SELECT *FROM
            // t".
            param.SQLQuery = Binder.SQLStatement.Replace("\r", "").Replace("\n", "");
            param.Datasource = session.ConnectionString.Replace("\r", "").Replace("\n", "");
            param.RowsAffected = session.TotalRowAffected;

            // With no dataset name the query still runs, but its result is dropped.
            if (!String.IsNullOrEmpty(Binder.Dataset))
                CreateDatasetDotNet(Binder.Dataset, ds, param, Binder.DateTimeFormat);
            Progress = 90;
        }
	}
}
