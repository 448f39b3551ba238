/*
 * Defines the contracts between the host and its stores. A store implementing IStoreFilterProvider
 * takes an entry type and an optional dictionary of filter keys to values. It answers with
 * categories and with pages of entries wrapped in PagedRecords, and it starts an install as a
 * RunningTask. InstalledItem describes what one install put on disk.
 */
namespace StorePlugin
{
    public interface IStoreEntry
    {
        string Id { get; }

        string Name { get; }

        string Version { get; }

        bool IsInstalled { get; set; }
    }

    /// <summary>
    /// The kind of entry that the host asks a store for.
    /// </summary>
    public interface IStoreEntryType
    {
    }

    /// <summary>
    /// Carries no data, so a store can tell it apart from other entry types only by its runtime
    /// type.
    /// </summary>
    public class ModEntryType : IStoreEntryType
    {
    }

    public interface IStoreCategory
    {
        string Id { get; }

        string Name { get; }
    }

    /// <summary>
    /// A category as the panel shows it; <see cref="CategoryType"/> is handed back to
    /// GetEntriesForCategory.
    /// </summary>
    public class StoreCategoryVM(string name, string id, string categoryType, string icon, string iconUrl, string parentId, string description) : IStoreCategory
    {
        public string Name { get; } = name;

        public string Id { get; } = id;

        public string CategoryType { get; } = categoryType;

        public string Icon { get; } = icon;

        public string IconUrl { get; } = iconUrl;

        public string ParentId { get; } = parentId;

        public string Description { get; } = description;
    }

    /// <summary>
    /// Implemented by stores that take filters (e.g. game, mod loader, game version).
    /// </summary>
    public interface IStoreFilterProvider
    {
        IEnumerable<string> GetSupportedFilterKeys();

        Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);

        /// <summary>
        /// Also takes the filters already chosen, and that dictionary may be null.
        /// </summary>
        Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string>? currentFilters);

        /// <summary>
        /// If the arguments are left out, page is 0 and pageSize is 50, the same defaults as the
        /// entry and search methods below.
        /// </summary>
        Task<IEnumerable<IStoreCategory>> GetCategoriesWithFilters(IStoreEntryType entryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        Task<ModuleShared.RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default);
    }

    public class PagedRecords<T>(int totalCount, int page, int pageSize, IEnumerable<T> records)
    {
        /// <summary>
        /// Each read builds a new instance with zero count, page and size and no records.
        /// </summary>
        public static PagedRecords<T> Empty => new(0, 0, 0, []);

        public int TotalCount { get; } = totalCount;

        public int Page { get; } = page;

        public int PageSize { get; } = pageSize;

        /// <summary>
        /// ToList runs the sequence once here, so a lazy query is evaluated at construction and
        /// later changes to its source do not show, while a null sequence throws
        /// ArgumentNullException.
        /// </summary>
        public IReadOnlyList<T> Records { get; } = records.ToList();
    }

    /// <summary>
    /// What a store installed: the entry, its version and the files, relative to the server's
    /// folder.
    /// </summary>
    public class InstalledItem
    {
        /// <summary>
        /// Strings start empty and the file list starts as an empty list, so a fresh item has no
        /// nulls in them.
        /// </summary>
        public string EntryId { get; set; } = "";

        public string StoreName { get; set; } = "";

        /// <summary>
        /// If this is left unset, it holds DateTime's default value, not the time the item was
        /// created.
        /// </summary>
        public DateTime InstalledOn { get; set; }

        public string InstalledVersion { get; set; } = "";

        public List<string> EntryInstalledFiles { get; set; } = [];

        public bool Disabled { get; set; }
    }
}
