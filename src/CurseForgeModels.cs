/*
 * Plain classes that System.Text.Json fills from CurseForge responses. CurseForgeDataResponse
 * wraps a single "data" object, and CurseForgePagedResponse wraps a "data" list with a pagination
 * total; the other classes are the items inside them. Most strings and lists start with a non-null
 * default, so a field absent from the JSON keeps an empty value rather than null. CurseForgeEntry
 * joins a mod to one of its files and presents the pair as an IStoreEntry: its Id is the mod's
 * numeric id as text and its Version is that file's display name.
 */
namespace StorePlugin.Stores
{
    // The CurseForge v1 API's JSON, with the fields that the store reads.

    internal class CurseForgeDataResponse<T>
    {
        public T? Data { get; set; }
    }

    internal class CurseForgePagedResponse<T>
    {
        public List<T>? Data { get; set; }

        /// <summary>
        /// Initialised so that a response without a pagination object still gives TotalCount 0
        /// instead of a null Pagination.
        /// </summary>
        public CurseForgePagination Pagination { get; set; } = new();
    }

    internal class CurseForgePagination
    {
        public long TotalCount { get; set; }
    }

    internal class CurseForgeGame
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";
    }

    internal class CurseForgeCategory
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";

        public string IconUrl { get; set; } = "";

        /// <summary>
        /// Nullable so that an absent isClass stays null and is not read as false.
        /// </summary>
        public bool? IsClass { get; set; }
    }

    internal class CurseForgeMod
    {
        public int Id { get; set; }

        public int GameId { get; set; }

        public int? ClassId { get; set; }

        public string Name { get; set; } = "";

        public bool? AllowModDistribution { get; set; }

        public int MainFileId { get; set; }

        public List<CurseForgeFile> LatestFiles { get; set; } = [];

        /// <summary>
        /// Each index ties a FileId to a ModLoader. CurseForgeApiServer sends one index for each
        /// game version and loader of a file, with a null ModLoader when the file lists no loader.
        /// </summary>
        public List<CurseForgeFileIndex> LatestFilesIndexes { get; set; } = [];
    }

    internal class CurseForgeFile
    {
        public int Id { get; set; }

        public string DisplayName { get; set; } = "";

        public string FileName { get; set; } = "";

        /// <summary>
        /// 1 = release, 2 = beta, 3 = alpha.
        /// </summary>
        public int ReleaseType { get; set; }

        public DateTime FileDate { get; set; }

        public bool IsAvailable { get; set; }

        /// <summary>
        /// Null when no URL is given; CurseForgeApiServer sends null for every file of a mod whose
        /// AllowModDistribution is false.
        /// </summary>
        public string? DownloadUrl { get; set; }

        public List<string> GameVersions { get; set; } = [];

        public List<CurseForgeFileDependency> Dependencies { get; set; } = [];
    }

    internal class CurseForgeFileIndex
    {
        public int FileId { get; set; }

        public int? ModLoader { get; set; }
    }

    internal class CurseForgeFileDependency
    {
        public int ModId { get; set; }

        /// <summary>
        /// 3 = required dependency.
        /// </summary>
        public int RelationType { get; set; }
    }

    internal class CurseForgeMinecraftGameVersion
    {
        public string VersionString { get; set; } = "";

        public bool Approved { get; set; }
    }

    internal class CurseForgeMinecraftModLoader
    {
        public string GameVersion { get; set; } = "";

        public int Type { get; set; }
    }

    internal class CurseForgeGameVersionsByType
    {
        public List<string> Versions { get; set; } = [];
    }

    /// <summary>
    /// A mod with the file that the store picked for it.
    /// </summary>
    internal class CurseForgeEntry(CurseForgeMod mod, CurseForgeFile? file) : IStoreEntry
    {
        public CurseForgeMod Mod { get; } = mod;

        public CurseForgeFile? FileInfo { get; } = file;

        public string Id => Mod.Id.ToString();

        public string Name => Mod.Name;

        /// <summary>
        /// Empty when no file was picked, since FileInfo is then null.
        /// </summary>
        public string Version => FileInfo?.DisplayName ?? "";

        /// <summary>
        /// Settable after construction and false until something sets it, for example
        /// StoreBase.PopulateInstallInfo.
        /// </summary>
        public bool IsInstalled { get; set; }
    }
}
