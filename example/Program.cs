// Stands in for the host program: reads a task file, runs its steps in order in one task through
// the plug-in's runtimes, and prints the log, the datasets and the variables. Ctrl+C aborts a step.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using AutoMate.Plugins.Database;
using AutoMate.Plugins.Database.Runtime;
using AutoMate.Plugins.Runtime;

static class Program
{
    static int Main(string[] args)
    {
        var plugin = new DatabasePluginRuntime();
        var task = new AmTask();
        var assembly = typeof(DatabasePlugin).Assembly;
        ActivityRuntime running = null;
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; running?.Abort(); };
        var file = new XmlDocument();
        file.Load(args[0]);
        var failed = false;
        foreach (var step in file.DocumentElement.ChildNodes.OfType<XmlElement>())
        {
            var binderType = assembly.GetType("AutoMate.Plugins.Database.Binders.Database." + step.Name + "Binder");
            var binder = new XmlSerializer(binderType, new XmlRootAttribute(step.Name)).Deserialize(new XmlNodeReader(step));
            running = plugin.CreateActivityRuntime(assembly.GetType("AutoMate.Plugins.Database.Activities.Database." + step.Name + "Activity"));
            try
            {
                running.Execute(task, binder);
            }
            catch (Exception e)
            {
                failed = true;
                Console.WriteLine($"{step.Name} failed: {(e as ActivityException)?.Code ?? (object)e.GetType().Name}: {e.Message}");
                break;
            }
        }
        task.Log.ForEach(Console.WriteLine);
        foreach (var variable in task.Variables)
            Console.WriteLine($"{variable.Key}:\n{variable.Value}");
        return failed ? 1 : 0;
    }
}
