/*
 * DatabaseSession raises this error, whose Code tells whether opening, a command, the session
 * lookup or the credential prompt failed.
 */
using System;

namespace AutoMate.Plugins.Database.Actions
{
    public enum DatabaseError { ConnectionFailed, CommandFailed, SessionNotFound, UserCanceled }

    public class DatabaseSessionException : Exception
    {
        public DatabaseError Code { get; }

        public DatabaseSessionException(DatabaseError code, string message) : base(message)
        {
            Code = code;
        }
    }
}
