/*
 * Closes a named database session for the task. It looks the session up, logs, closes the
 * connection, removes the session from the task's sessions and logs again. A
 * DatabaseSessionException becomes an ActivityException.
 */
using System;
using AutoMate.Plugins.Database.Activities.Database;
using AutoMate.Plugins.Database.Actions;
using AutoMate.Plugins.Database.Binders.Database;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Database;

namespace AutoMate.Plugins.Database.Runtime.Activities.Database
{
    [ActivityRuntime(Executes = typeof(CloseSQLConnectionActivity))]
	public class CloseSQLConnectionRuntime : AutoMate.Plugins.Runtime.ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            /* Retrieve the Binder from the args object */
            CloseSQLConnectionBinder Binder =
                args.Binder as CloseSQLConnectionBinder;

            Progress = 50;
            // The as cast yields null when the name maps to something other than a
            // DatabaseSession, and the next check reports that as not found.
            DatabaseSession session = GetSession(Binder.SessionName) as DatabaseSession;

            if (session == null)
                throw new SessionNotFoundException(Binder.SessionName, false);

            try
            {
                Log(R.Log_ClosingSqlConnection, Binder.SessionName);
                session.CloseConnection();
                // Removal comes after CloseConnection, so if closing throws, the session stays
                // registered under its name.
                RemoveSession(Binder.SessionName);
            }
            catch (DatabaseSessionException dbEx)
            {
                throw new ActivityException(dbEx.Code, dbEx.Message);
            }
            Log(R.Log_ClosedSqlConnection, Binder.SessionName);
            Progress = 90;
        }
	}
}
