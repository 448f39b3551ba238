using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin
{
    /// <summary>
    /// The plug-in's start: the host creates it with its services and shows its stores.
    /// </summary>
    public class PluginMain
    {
        public IReadOnlyList<StoreBase> Stores { get; }

        public PluginMain(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        {
            Stores = [new CurseForgeStore(app, tasks, datastore)];
        }
    }
}
