namespace AutoMate.Plugins.Database
{
    /// <summary>
    /// The plug-in definition that the runtime's [Plugin] attribute names.
    /// </summary>
    public class DatabasePlugin
    {
    }
}
