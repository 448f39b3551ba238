/*
 * Declares as abstract members what every store must offer the host: catalogue reads, install,
 * delete, enable and disable, filter values and cache clearing. On top of the shared
 * IDataStoreProvider it supplies the bookkeeping of installed entries. These helpers read
 * InstalledItem records scoped to the concrete store's class name, so stores sharing one datastore
 * don't see each other's records; the exception is GetSharedInstalledFiles, which reads every
 * record. GetInstalledEntries turns each record back into a live entry through the derived store's
 * GetEntry, and PopulateInstallInfo marks any entry it is given.
 */
using ModuleShared;

namespace StorePlugin
{
    /// <summary>
    /// A store of entries (mods, plugins) that can be browsed, searched and installed into the
    /// game server's folder. What a store installed is kept as <see cref="InstalledItem"/> records.
    /// </summary>
    public abstract class StoreBase(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
    {
        protected IApplicationWrapper App { get; } = app;

        protected IRunningTasksManager RunningTasks { get; } = tasks;

        /// <summary>
        /// Protected so that derived stores can write the InstalledItem records that the helpers
        /// below read and delete.
        /// </summary>
        protected readonly IDataStoreProvider datastore = datastore;

        /// <summary>
        /// The User-Agent that downloads send.
        /// </summary>
        protected string UserAgent => "StorePlugin/1.0";

        public EventHandler<StoreEntryEventArgs>? BeforeInstallEntry { get; set; }

        public EventHandler<StoreEntryEventArgs>? AfterInstallEntry { get; set; }

        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract string LogoUrl { get; }

        public abstract string BrandColor1 { get; }

        public abstract string BrandColor2 { get; }

        public abstract string BrandColor3 { get; }

        public abstract bool CanInstall { get; }

        public abstract bool CanUninstall { get; }

        public abstract bool CanUpdate { get; }

        public abstract bool CanEnableDisable { get; }

        public abstract bool Unavailable { get; }

        public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<IEnumerable<IStoreCategory>> GetCategoriesWithFilters(IStoreEntryType entryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default);

        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default);

        public abstract Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default);

        public abstract Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default);

        public abstract Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default);

        public abstract IEnumerable<string> GetSupportedFilterKeys();

        public abstract Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);

        public abstract Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string>? currentFilters);

        public abstract void ClearCache();

        private List<InstalledItem> InstalledItems(Func<InstalledItem, bool> predicate)
        {
            // Records are keyed by the runtime type's simple name, e.g. "CurseForgeStore".
            // Renaming the class, or using a subclass, hides records written under the old name.
            var storeName = GetType().Name;
            return datastore.Query<InstalledItem>(i => i.StoreName == storeName && predicate(i));
        }

        /// <summary>
        /// This store's record of the entry, or null when it is not installed.
        /// </summary>
        protected InstalledItem? FindInstalledItem(string id)
        {
            // When several records share the id, only the first in the datastore's order counts.
            return InstalledItems(i => i.EntryId == id).FirstOrDefault();
        }

        protected void DeleteInstalledItemRecord(string id)
        {
            // Every matching record is deleted, duplicates included.
            foreach (var item in InstalledItems(i => i.EntryId == id))
            {
                datastore.Delete(item);
            }
        }

        /// <summary>
        /// The files of the entry that other installed records list too, normalised to the
        /// directory separator without a leading one.
        /// </summary>
        protected HashSet<string> GetSharedInstalledFiles(string id)
        {
            var storeName = GetType().Name;
            // Only the record with this id in this store is left out, so a record of another store
            // with the same id still counts as shared. Normalising turns "\mods/shared/common.cfg"
            // into "mods/shared/common.cfg" on Linux, and a record whose file list is null adds
            // nothing.
            return datastore.Query<InstalledItem>(i => i.EntryId != id || i.StoreName != storeName)
                .SelectMany(i => i.EntryInstalledFiles ?? [])
                .Select(path => path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar))
                .ToHashSet();
        }

        protected async Task<PagedRecords<IStoreEntry>> GetInstalledEntries()
        {
            var entries = new List<IStoreEntry>();
            // Makes one GetEntry call per record. Records whose entry can no longer be fetched are
            // left out, so the count can be smaller than the number of records; a single
            // PagedRecords holds all the entries found.
            foreach (var item in InstalledItems(_ => true))
            {
                if (await GetEntry(item.EntryId) is IStoreEntry entry)
                {
                    entries.Add(entry);
                }
            }
            return new PagedRecords<IStoreEntry>(entries.Count, 0, entries.Count, entries);
        }

        protected void PopulateInstallInfo(IStoreEntry entry)
        {
            // True when this store holds any record with the entry's Id, whatever that record's
            // version or disabled state.
            entry.IsInstalled = FindInstalledItem(entry.Id) != null;
        }
    }

    /// <summary>
    /// Carries the entry to BeforeInstallEntry and AfterInstallEntry handlers.
    /// </summary>
    public class StoreEntryEventArgs(IStoreEntry entry) : EventArgs
    {
        public IStoreEntry Entry { get; } = entry;
    }
}
