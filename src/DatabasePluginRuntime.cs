/*
 * Declares the database plugin's host runtime, tied to DatabasePlugin and exposed to COM under a
 * fixed GUID with a dual interface.
 */
using System.Runtime.InteropServices;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Database.Runtime
{
    [Guid("8605C3A1-F412-4698-8ECA-01C088757DA1")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Plugin(DefinedBy = typeof(DatabasePlugin))]
    public class DatabasePluginRuntime : AmRuntime
    {
        public DatabasePluginRuntime()
        {
        }
    }
}
