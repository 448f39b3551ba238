// Stand-in for the host panel's SDK (ModuleShared): the game server instance that a plug-in works on.
namespace ModuleShared
{
    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
    }

    /// <summary>
    /// A game server instance kept in the given folder.
    /// </summary>
    public class ApplicationWrapper(string baseDirectory) : IApplicationWrapper
    {
        public string BaseDirectory { get; } = baseDirectory;
    }
}
