/*
 * Connects the host's store interface to the CurseForge web API: it lists categories, searches and
 * pages mods, chooses one file per mod, and installs, updates, deletes and disables the files on
 * disk under the application's base directory. Read calls go through one shared HttpClient that
 * carries the API key header. Entries, option lists and categories are cached in memory. Filter
 * values chosen by the user ("Game", "ModLoaders", "GameVersions") travel as a string dictionary
 * into URL building, file selection and the choice of install directory. Installs run inside a
 * RunningTask that installs required dependencies depth-first before the requested mod, and each
 * install is recorded as an InstalledItem in the datastore. Game names resolve to ids only after
 * GetGamesOptions has run, and loader-specific version lists only after GetModLoaderOptions has
 * run.
 */
using Newtonsoft.Json;
using ModuleShared;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace StorePlugin.Stores
{
    internal partial class CurseForgeStore : StoreBase, IStoreFilterProvider
    {
        /// <summary>
        /// Sentinel category ids for the two meta categories. They are not integers, so the classId
        /// parse in GetEntriesForCategoryWithFilters can never mistake them for a real class id.
        /// </summary>
        private const string PopularMetaCategory = "__POPULAR__";
        private const string InstalledMetaCategory = "__INSTALLED__";
        /// <summary>
        /// Directory names relative to App.BaseDirectory. The ".disabled" pair holds files moved
        /// aside by SetEntryDisabled.
        /// </summary>
        private const string PluginsDir = "plugins";
        private const string DisabledPluginsDir = "plugins.disabled";
        private const string ModsDir = "mods";
        private const string DisabledModsDir = "mods.disabled";
        // Minecraft game ID in CurseForge
        private const int MinecraftGameId = 432;
        /// <summary>
        /// Keyed by mod id string, with entries living 15 minutes. Only entries whose file was
        /// picked without version or loader filters are stored here.
        /// </summary>
        private readonly InMemoryCache<string, CurseForgeEntry> EntryCache = new(TimeSpan.FromMinutes(15));
        /// <summary>
        /// Holds option lists under the keys "Games", "ModLoaders", "GameVersions:{gameId}" and
        /// "GameVersions:{gameId}:{loader}".
        /// </summary>
        private readonly InMemoryCache<string, List<string>> OptionsCache = new(TimeSpan.FromMinutes(15));
        /// <summary>
        /// Read once when the type is initialised, so a change to the environment variable takes
        /// effect only after a restart.
        /// </summary>
        private static readonly string ApiBase = Environment.GetEnvironmentVariable("CURSEFORGE_API_BASE") ?? "https://api.curseforge.com/v1";
        /// <summary>
        /// Sent as the x-api-key header on every API request. Unavailable reports the store as
        /// unusable when this is blank.
        /// </summary>
        private const string ApiKey = "YOUR_CURSEFORGE_API_KEY";
        /// <summary>
        /// A plain dictionary with no expiry, unlike the two timed caches. Only ClearCache empties
        /// it.
        /// </summary>
        private readonly Dictionary<int, List<IStoreCategory>> _cachedCategoriesByGame = [];
        /// <summary>
        /// Case-insensitive, so "minecraft" and "Minecraft" find the same id. Only GetGamesOptions
        /// fills it.
        /// </summary>
        private readonly Dictionary<string, int> _gameNameToId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One client per store instance, reused by every API call here. Downloads of mod files go
        /// through Utilities instead, without the key header.
        /// </summary>
        private readonly HttpClient _cfHttpClient = CreateCurseForgeHttpClient();
        /// <summary>
        /// Replaced wholesale by GetModLoaderOptions and read by GetGameVersionOptions. While it is
        /// empty, loader-specific version lists cannot be built and the full list is returned.
        /// </summary>
        private List<CurseForgeMinecraftModLoader> _modLoaderData = [];
        /// <summary>
        /// Turns a loader filter value into the numeric type used for the modLoaderType query
        /// parameter and for matching LatestFilesIndexes. It is case-insensitive, so "fabric" and
        /// "Fabric" both give 4.
        /// </summary>
        private static readonly Dictionary<string, int> ModLoaderNameToType = new(StringComparer.OrdinalIgnoreCase)
        {
            ["any"] = 0,
            ["forge"] = 1,
            ["cauldron"] = 2,
            ["liteloader"] = 3,
            ["fabric"] = 4,
            ["quilt"] = 5,
            ["neoforge"] = 6,
        };
        /// <summary>
        /// Reverse of ModLoaderNameToType, used to build the loader option list. Type 0 ("Any") is
        /// filtered out wherever this is listed.
        /// </summary>
        private static readonly Dictionary<int, string> ModLoaderTypeToName = new()
        {
            [0] = "Any",
            [1] = "Forge",
            [2] = "Cauldron",
            [3] = "LiteLoader",
            [4] = "Fabric",
            [5] = "Quilt",
            [6] = "NeoForge",
        };
        /// <summary>
        /// Must stay in step with the keys handled by the switch in GetAvailableFilterValues. An
        /// unlisted key there yields an empty list.
        /// </summary>
        private static readonly string[] SupportedFilterKeys = ["Game", "ModLoaders", "GameVersions"];

        /// <summary>
        /// Builds the shared client with a 30-second timeout, the API key header and an Accept
        /// header for JSON, all applied to every request made through it.
        /// </summary>
        private static HttpClient CreateCurseForgeHttpClient()
        {
            var httpClientHandler = new HttpClientHandler();
            var client = new HttpClient(httpClientHandler);
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("x-api-key", ApiKey);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        public CurseForgeStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks, datastore)
        {
        }

        public override string Name => "CurseForge";

        public override string Description => "The largest repository of mods and plugins for Minecraft and more.";

        public override string LogoUrl => "data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 40 40'%3E%3Cpath d='M29.4889 15.285C29.4889 15.285 36.8392 14.1158 38 10.7058H26.7401V8H2L5.0477 11.5674V15.2225C5.0477 15.2225 12.7377 14.8191 15.7124 17.0946C19.7842 20.9017 11.1328 26.048 11.1328 26.048L9.64927 31C11.9691 28.7718 16.3905 25.8892 24.4969 26.0282C21.412 27.0117 18.3101 28.5478 15.8952 31H32.2824L30.7393 26.048C30.7393 26.048 18.8623 18.9833 29.4889 15.2855V15.285Z' fill='white'/%3E%3C/svg%3E";

        public override string BrandColor1 => "#F16436";

        public override string BrandColor2 => "#1c1c1c";
 
        public override string BrandColor3 => "#fff";

        public override bool CanInstall => true;

        public override bool CanUninstall => true;

        public override bool CanUpdate => true;

        public override bool CanEnableDisable => false;

        /// <summary>
        /// Depends only on whether the key constant is blank; no request is made to check it.
        /// </summary>
        public override bool Unavailable => String.IsNullOrWhiteSpace(ApiKey);

        /// <summary>
        /// The result always begins with the Popular and Installed meta categories, followed by the
        /// game's class-level categories sorted by name. Each class category's id is its numeric
        /// class id as a string. GetEntriesForCategoryWithFilters later parses that id back into
        /// the classId search parameter.
        /// </summary>
        private async Task<IEnumerable<IStoreCategory>> GetCurseForgeCategories(int gameId, CancellationToken cancellationToken)
        {
            // Categories are cached per game for the lifetime of the store once a request has
            // succeeded; a failed request gives the fallback list uncached, and ClearCache refetches.
            if (_cachedCategoriesByGame.TryGetValue(gameId, out var cachedCategories))
            {
                return cachedCategories;
            }

            List<IStoreCategory> categories =
            [
                new StoreCategoryVM("Popular", PopularMetaCategory, "", "trophy", "", "", "Most downloaded mods and plugins"),
                new StoreCategoryVM("Installed", InstalledMetaCategory, "", "hard_drive_2", "", "", "Mods and plugins installed on this server"),
            ];

            // Any non-success status, empty body or exception leaves only the two meta categories
            // in the result.
            try
            {
                // Every category is requested, and only those flagged IsClass are kept below. For
                // example, a response holding the class "Mods" (IsClass true) and its subcategory
                // "Magic" (IsClass false) yields just "Mods".
                var response = await _cfHttpClient.GetAsync($"{ApiBase}/categories?gameId={gameId}&classesOnly=false", cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<CurseForgeDataResponse<List<CurseForgeCategory>>>(content);
                    if (result?.Data != null)
                    {
                        var topLevelCategories = result.Data
                            .Where(c => c.IsClass == true)
                            .Select(c => new StoreCategoryVM(c.Name, c.Id.ToString(), "", "", c.IconUrl, "", c.Name))
                            .OrderBy(c => c.Name)
                            .ToList();
                        categories.AddRange(topLevelCategories);
                        // Stored only after a successful parse, so a later call retries after a
                        // failure.
                        _cachedCategoriesByGame[gameId] = categories;
                    }
                }
            }
            catch (Exception)
            {

            }

            return categories;
        }

        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return GetCategoriesWithFilters(entryType, null, page, pageSize, cancellationToken);
        }

        /// <summary>
        /// The filters only pick the game; page and pageSize are not used because categories come
        /// back as one list.
        /// </summary>
        public override Task<IEnumerable<IStoreCategory>> GetCategoriesWithFilters(IStoreEntryType entryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            var gameId = GetGameIdFromFilters(filters);
            return GetCurseForgeCategories(gameId, cancellationToken);
        }

        /// <summary>
        /// Returns null without a request when the id is not an integer, and null on a failed
        /// status or empty data. The file is chosen with no filters.
        /// </summary>
        public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
        {
            if (EntryCache.TryGetValue(id, out CurseForgeEntry? cachedEntry))
            {
                // Install state can change while an entry sits in the cache, so it is refreshed on
                // every hit.
                PopulateInstallInfo(cachedEntry);
                return cachedEntry;
            }
            if (!int.TryParse(id, out var modId))
            {
                return null;
            }
            var response = await _cfHttpClient.GetAsync($"{ApiBase}/mods/{modId}", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<CurseForgeDataResponse<CurseForgeMod>>(content);
            if (result?.Data == null)
            {
                return null;
            }
            // This can be null when the mod lists no files; the entry is still built and cached,
            // and InstallMod later rejects it for lacking file information.
            var latestFile = SelectBestFile(result.Data);
            var entry = new CurseForgeEntry(result.Data, latestFile);
            PopulateInstallInfo(entry);
            EntryCache.Add(id, entry);
            return entry;
        }

        /// <summary>
        /// Gets an entry with files filtered by the specified criteria.
        /// </summary>
        private async Task<CurseForgeEntry?> GetEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken)
        {
            if (!int.TryParse(id, out var modId))
            {
                return null;
            }
            var response = await _cfHttpClient.GetAsync($"{ApiBase}/mods/{modId}", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<CurseForgeDataResponse<CurseForgeMod>>(content);
            if (result?.Data == null)
            {
                return null;
            }
            var latestFile = SelectBestFile(result.Data, filters);
            if (latestFile == null)
            {
                return null;
            }
            return new CurseForgeEntry(result.Data, latestFile);
        }

        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return await GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize, cancellationToken);
        }

        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // Installed entries come from local records, so paging and filters are not applied to
            // them.
            if (categoryId == InstalledMetaCategory)
            {
                return await GetInstalledEntries();
            }

            var sortField = categoryId == PopularMetaCategory ? 6 : 2; // 6 = TotalDownloads, 2 = Popularity
            var queryUrl = BuildSearchUrl(null, filters, page, pageSize, sortField);

            // Add category filter if not popular
            if (categoryId != PopularMetaCategory && int.TryParse(categoryId, out var catId))
            {
                queryUrl += $"&classId={catId}";
            }

            var response = await _cfHttpClient.GetAsync(queryUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<CurseForgePagedResponse<CurseForgeMod>>(content);
            if (result?.Data == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }
            var entries = ConvertModsToEntries(result.Data, filters);
            // Paging echoes the caller's page and pageSize; the total comes from the API's
            // pagination block, cast to int.
            return new PagedRecords<IStoreEntry>((int)result.Pagination.TotalCount, page, pageSize, entries);
        }

        public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return await SearchWithFilters(entryType, searchTerm, null, page, pageSize, cancellationToken);
        }

        /// <summary>
        /// Uses BuildSearchUrl's default sort field 2, so search results are ordered by popularity,
        /// descending.
        /// </summary>
        public override async Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            var queryUrl = BuildSearchUrl(searchTerm, filters, page, pageSize);
            var response = await _cfHttpClient.GetAsync(queryUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<CurseForgePagedResponse<CurseForgeMod>>(content);
            if (result?.Data == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }
            var entries = ConvertModsToEntries(result.Data, filters);
            return new PagedRecords<IStoreEntry>((int)result.Pagination.TotalCount, page, pageSize, entries);
        }

        /// <summary>
        /// Builds the API search URL with game, filter, and pagination parameters.
        /// </summary>
        private string BuildSearchUrl(string? searchTerm, Dictionary<string, string>? filters, int page, int pageSize, int sortField = 2)
        {
            var gameId = GetGameIdFromFilters(filters);
            List<string> queryParams = [
                $"gameId={gameId}",
                $"index={page * pageSize}",
                $"pageSize={pageSize}",
                $"sortField={sortField}",
                "sortOrder=desc",
            ];
            if (!String.IsNullOrWhiteSpace(searchTerm))
            {
                queryParams.Add("searchFilter=" + Uri.EscapeDataString(searchTerm));
            }
            if (filters != null)
            {
                if (filters.TryGetValue("GameVersions", out var gameVersion) && !String.IsNullOrWhiteSpace(gameVersion))
                {
                    queryParams.Add("gameVersion=" + Uri.EscapeDataString(gameVersion));
                }
                if (gameId == MinecraftGameId &&
                    filters.TryGetValue("ModLoaders", out var modLoader) && !String.IsNullOrWhiteSpace(modLoader) &&
                    ModLoaderNameToType.TryGetValue(modLoader, out var modLoaderType))
                {
                    queryParams.Add($"modLoaderType={modLoaderType}");
                }
            }
            return ApiBase + "/mods/search?" + String.Join("&", queryParams);
        }

        /// <summary>
        /// Converts a list of CurseForge mods to store entries, optionally filtered by game versions and mod loaders.
        /// </summary>
        private List<IStoreEntry> ConvertModsToEntries(List<CurseForgeMod> mods, Dictionary<string, string>? filters = null)
        {
            var entries = new List<IStoreEntry>();
            // Only an unfiltered pick is cached or served from the cache; a pick for a game
            // version or mod loader is made for those filters each time.
            var filtered = new[] { "GameVersions", "ModLoaders" }.Any(key => !String.IsNullOrWhiteSpace(filters?.GetValueOrDefault(key)));
            foreach (var mod in mods)
            {
                var cacheKey = mod.Id.ToString();
                if (!filtered && EntryCache.TryGetValue(cacheKey, out CurseForgeEntry? cachedEntry))
                {
                    PopulateInstallInfo(cachedEntry);
                    entries.Add(cachedEntry);
                }
                else
                {
                    var latestFile = SelectBestFile(mod, filters);
                    var entry = new CurseForgeEntry(mod, latestFile);
                    PopulateInstallInfo(entry);
                    if (!filtered)
                    {
                        EntryCache.Add(cacheKey, entry);
                    }
                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>
        /// Selects the best file for a mod based on filters (game version, mod loader) and availability.
        /// Prioritizes files matching the filters, then falls back to main/latest files.
        /// </summary>
        private CurseForgeFile? SelectBestFile(CurseForgeMod mod, Dictionary<string, string>? filters = null)
        {
            if (mod.LatestFiles.Count == 0)
            {
                return null;
            }

            // Filter to only available files
            var candidateFiles = mod.LatestFiles.Where(f => f.IsAvailable).ToList();
            // When no file is flagged available, every file stays a candidate instead of none.
            if (candidateFiles.Count == 0)
            {
                candidateFiles = mod.LatestFiles;
            }

            // Prefer release builds
            var releaseFiles = candidateFiles.Where(f => f.ReleaseType == 1).ToList();
            if (releaseFiles.Count > 0)
            {
                candidateFiles = releaseFiles;
            }

            // Apply game version filter if specified
            if (filters?.TryGetValue("GameVersions", out var gameVersion) == true && !String.IsNullOrWhiteSpace(gameVersion))
            {
                // The version must appear exactly, ignoring case, in the file's GameVersions;
                // "1.20" does not match "1.20.1".
                var versionFiltered = candidateFiles.Where(f =>
                    f.GameVersions.Contains(gameVersion, StringComparer.OrdinalIgnoreCase)).ToList();
                if (versionFiltered.Count > 0)
                {
                    candidateFiles = versionFiltered;
                }
            }

            // Apply mod loader filter using files-indexes
            if (mod.GameId == MinecraftGameId &&
                filters?.TryGetValue("ModLoaders", out var modLoader) == true && !String.IsNullOrWhiteSpace(modLoader) && modLoader != "Not Applicable")
            {
                if (ModLoaderNameToType.TryGetValue(modLoader, out var loaderType))
                {
                    // Get file IDs that match the selected loader type
                    var matchingFileIds = mod.LatestFilesIndexes
                        .Where(idx => idx.ModLoader == loaderType)
                        .Select(idx => idx.FileId)
                        .ToHashSet();

                    if (matchingFileIds.Count > 0)
                    {
                        var loaderFiltered = candidateFiles.Where(f => matchingFileIds.Contains(f.Id)).ToList();
                        if (loaderFiltered.Count > 0)
                        {
                            candidateFiles = loaderFiltered;
                        }
                    }
                }
            }

            // Prefer main file if available
            var mainFile = candidateFiles.FirstOrDefault(f => f.Id == mod.MainFileId);
            if (mainFile == null)
            {
                mainFile = candidateFiles.OrderByDescending(f => f.FileDate).FirstOrDefault();
            }

            return mainFile;
        }

        /// <summary>
        /// Looks the entry up through GetEntry, so the file is the unfiltered pick. An unknown id
        /// gives a failed task without starting any work.
        /// </summary>
        public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
        {
            var entryResult = await GetEntry(id);
            if (entryResult is not CurseForgeEntry entry)
            {
                return RunningTask.FailureReason($"No such entry with id {id}");
            }

            return await InstallEntryInternal(entry, null, cancellationToken);
        }

        /// <summary>
        /// Installs an entry, applying filters to select the appropriate file version.
        /// </summary>
        /// <param name="id">Entry ID</param>
        /// <param name="filters">Filters for mod loader and game version selection</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task for tracking installation progress</returns>
        public override async Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default)
        {
            // An empty filter set behaves exactly like a plain install.
            if (filters == null || filters.Count == 0)
            {
                return await InstallEntry(id, cancellationToken);
            }

            // Get entry with file filtering
            var entry = await GetEntryWithFilters(id, filters, cancellationToken);
            if (entry == null)
            {
                // Fall back to regular entry if filtered fetch failed
                entry = await GetEntry(id) as CurseForgeEntry;
            }

            if (entry == null)
            {
                return RunningTask.FailureReason($"No such entry with id {id}");
            }

            return await InstallEntryInternal(entry, filters, cancellationToken);
        }

        /// <summary>
        /// Returns the RunningTask at once while the work runs inside RunAsync. Each install gets
        /// its own dependency set, so separate installs do not share visited state.
        /// BeforeInstallEntry fires before any download. AfterInstallEntry fires only when the
        /// whole chain, dependencies included, succeeds. Any exception ends the task as Failed with
        /// its message.
        /// </summary>
        private async Task<RunningTask> InstallEntryInternal(CurseForgeEntry entry, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {
            // The label depends on IsInstalled as populated by the entry lookup, so installing an
            // already installed entry shows as an update.
            string label = entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}";
            var task = RunningTasks
                .CreateTask(label)
                .RunAsync(async task =>
                {
                    try
                    {
                        BeforeInstallEntry?.Invoke(this, new(entry));

                        // Install the main mod, then recursively install required dependencies
                        var installingSet = new HashSet<string>();
                        var installResult = await InstallModWithDependencies(entry, task, installingSet, filters, cancellationToken);

                        if (!installResult.Status)
                        {
                            task.End(TaskState.Failed, $"Failed to install {entry.Name}: {installResult.Reason}");
                            return;
                        }

                        AfterInstallEntry?.Invoke(this, new(entry));
                        task.End(TaskState.Completed, "");
                    }
                    catch (Exception ex)
                    {
                        task.End(TaskState.Failed, $"Failed to install {entry.Name}: {ex.Message}");
                    }
                });
            return task;
        }

        /// <summary>
        /// Recursively installs a mod and any of its required dependencies.
        /// </summary>
        private async Task<ActionResult> InstallModWithDependencies(CurseForgeEntry entry, RunningTask task, HashSet<string> installingSet, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {
            // Check if already installing or installed
            if (installingSet.Contains(entry.Id))
            {
                return ActionResult.Success; // Already being installed
            }

            // An entry installed at another version goes on, so that it is updated.
            if (FindInstalledItem(entry.Id)?.InstalledVersion == entry.Version)
            {
                return ActionResult.Success; // Already installed
            }

            // Marked before its dependencies are visited, so a dependency that points back here
            // returns at the first check.
            installingSet.Add(entry.Id);

            // Get dependency mod IDs (only required dependencies, RelationType == 3)
            var requiredDeps = entry.FileInfo?.Dependencies?
                .Where(d => d.RelationType == 3)
                .ToList() ?? [];

            // Install required dependencies first
            foreach (var dep in requiredDeps)
            {
                try
                {
                    // Fetch dependency entry, applying filters if provided
                    CurseForgeEntry? depEntry;
                    // The caller's filters also choose each dependency's file, with the unfiltered
                    // pick as fallback, so a Fabric install pulls Fabric builds of its
                    // dependencies where they exist.
                    if (filters != null && filters.Count > 0)
                    {
                        depEntry = await GetEntryWithFilters(dep.ModId.ToString(), filters, cancellationToken);
                        if (depEntry == null)
                        {
                            depEntry = await GetEntry(dep.ModId.ToString()) as CurseForgeEntry;
                        }
                    }
                    else
                    {
                        depEntry = await GetEntry(dep.ModId.ToString()) as CurseForgeEntry;
                    }

                    // A dependency that cannot be fetched at all is passed over, and the install
                    // continues without it.
                    if (depEntry != null)
                    {
                        var depResult = await InstallModWithDependencies(depEntry, task, installingSet, filters, cancellationToken);
                        if (!depResult.Status)
                        {
                            return ActionResult.FailureReason($"Failed to install dependency {depEntry.Name}: {depResult.Reason}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    return ActionResult.FailureReason($"Failed to install one or more dependencies: {ex}");
                }
            }

            // Now install the main mod
            return await InstallMod(entry, task, filters, cancellationToken);
        }

        /// <summary>
        /// Installs a single mod file to disk.
        /// </summary>
        private async Task<ActionResult> InstallMod(CurseForgeEntry entry, RunningTask task, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {
            if (entry.FileInfo == null)
            {
                return ActionResult.FailureReason($"No file information found for {entry.Name}.");
            }

            // Check if distribution is allowed
            if (entry.Mod.AllowModDistribution == false || String.IsNullOrWhiteSpace(entry.FileInfo.DownloadUrl))
            {
                return ActionResult.FailureReason($"{entry.Name} does not permit direct distribution and must be installed manually.");
            }

            var downloadUrl = entry.FileInfo.DownloadUrl;
            var fname = entry.FileInfo.FileName;
            var ext = System.IO.Path.GetExtension(fname);
            // A file name without an extension is rebuilt from the entry name, with every
            // character outside letters, digits, "_", "-" and "+" replaced. For example, "My Mod!"
            // becomes "My_Mod_.jar".
            if (String.IsNullOrWhiteSpace(ext) || !ext.StartsWith('.'))
            {
                // Mostly for files that ship without an extension (uck)
                var sanitizedName = modNameSanitizer().Replace(entry.Name, "_");
                ext = ".jar";
                fname = sanitizedName + ext;
            }
            // The entry id plus a new GUID keeps concurrent downloads of the same or different
            // entries from sharing a temp file.
            var tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{ext}");

            // We don't send the auth header to download links, it seems to cause issues.
            if (!await Utilities.DownloadFileWithProgressAsync(downloadUrl, tempPath, task, false, UserAgent))
            {
                return ActionResult.FailureReason($"Failed to download {entry.Name}");
            }

            // Marked temporary on Windows while staged. The jar branch resets the attribute to
            // Normal after the move.
            if (OperatingSystem.IsWindows())
            {
                File.SetAttributes(tempPath, FileAttributes.Temporary);
            }

            // The install directory is chosen by a plugin-type loader filter first, then by the
            // mod's class, and otherwise defaults to "mods".
            var installDirName = GetInstallDirName(entry.Mod, filters);
            var installDirFullName = Path.Combine(App.BaseDirectory, installDirName);
            var installedFiles = new List<string>();
            // The archive is extracted into the install directory, overwriting existing files, and
            // each extracted path is recorded under the install directory name. The zip itself
            // stays in temp until the cleanup at the end.
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(installDirFullName);
                try
                {
                    var extractedFiles = new List<string>();
                    await Utilities.ExtractZipArchiveAsync(tempPath, installDirFullName, overwrite: true, createdFiles: extractedFiles);
                    // installedFiles should be relative to the base directory (e.g. mods/file.zip), not just the filename.
                    installedFiles.AddRange(extractedFiles.Select(path => Path.Combine(installDirName, path)));
                }
                catch (Exception ex)
                {
                    File.Delete(tempPath);
                    task?.End(TaskState.Failed, $"Failed to extract {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to extract {entry.Name}: {ex.Message}");
                }
            }
            else if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
            {
                // Jar files sometimes need an exact name in order to load.
                var installDir = Path.GetFullPath(installDirFullName);
                var targetPath = Path.GetFullPath(Path.Combine(installDir, fname));
                var installDirPrefix = Path.TrimEndingDirectorySeparator(installDir) + Path.DirectorySeparatorChar;
                var targetCompare = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!targetPath.StartsWith(installDirPrefix, targetCompare))
                {
                    File.Delete(tempPath);
                    task?.End(TaskState.Failed, $"Failed to install {entry.Name}: file name {fname} is not within the install directory.");
                    return ActionResult.FailureReason($"Failed to install {entry.Name}: file name {fname} is not within the install directory.");
                }
                try
                {
                    Directory.CreateDirectory(installDir);
                    // An existing file of the same name in the install directory is replaced.
                    File.Move(tempPath, targetPath, overwrite: true);
                    installedFiles.Add(Path.Combine(installDirName, fname));

                    if (OperatingSystem.IsWindows())
                    {
                        File.SetAttributes(targetPath, FileAttributes.Normal);
                    }
                }
                catch (Exception ex)
                {
                    File.Delete(tempPath);
                    task?.End(TaskState.Failed, $"Failed to install {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to install {entry.Name}: {ex.Message}");
                }
            }
            else
            {
                // Only .zip and .jar are handled. The downloaded temp file is removed before
                // failing.
                File.Delete(tempPath);
                task?.End(TaskState.Failed, $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
                return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
            }

            // An update drops the previous version's record, and its files that the new version does
            // not reuse.
            if (FindInstalledItem(entry.Id) is InstalledItem previous)
            {
                previous.EntryInstalledFiles = previous.EntryInstalledFiles.Except(installedFiles).ToList();
                datastore.Update(previous);
                var removed = await DeleteEntry(entry.Id, cancellationToken);
                if (!removed.Status)
                {
                    File.Delete(tempPath);
                    return removed;
                }
            }

            // Save installed item record
            var installedItem = new InstalledItem
            {
                EntryId = entry.Id,
                StoreName = "CurseForgeStore",
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = installedFiles
            };

            // Added only after any older record for this id has been deleted, so each id ends with
            // a single record.
            datastore.Add(installedItem);

            // Clean up temp file
            if (System.IO.File.Exists(tempPath))
            {
                System.IO.File.Delete(tempPath);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes each file listed in the entry's record, skipping paths that another installed
        /// entry also lists. Paths containing a separator are resolved from the base directory;
        /// bare file names are resolved inside the install directory. A file that is absent is
        /// skipped. The first path outside the base directory, or the first failed delete, returns
        /// a failure and leaves the record in place. The record is removed only after every file
        /// has been handled.
        /// </summary>
        public override async Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
        {
            var installEntry = FindInstalledItem(id);
            if (installEntry == null)
            {
                return ActionResult.FailureReason($"Entry {id} is not installed.");
            }

            // When the entry cannot be fetched, the directories fall back to "mods" and
            // "mods.disabled".
            var entry = (await GetEntry(id) as CurseForgeEntry);
            var installDirName = GetInstallDirName(entry?.Mod);
            var installDirBase = System.IO.Path.GetFullPath(System.IO.Path.Combine(App.BaseDirectory, installDirName));
            var disabledDirBase = System.IO.Path.GetFullPath(System.IO.Path.Combine(App.BaseDirectory, GetDisabledInstallDirName(entry?.Mod)));
            var baseDirSafe = System.IO.Path.GetFullPath(App.BaseDirectory);
            var pathCompare = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var sharedInstalledFiles = GetSharedInstalledFiles(id);
            foreach (var rel in installEntry.EntryInstalledFiles ?? [])
            {
                // Both separator kinds are normalised to the platform's, and leading separators
                // are trimmed, so "/mods/a.jar" and "mods\a.jar" compare equal to the shared-file
                // set and are not treated as rooted paths by Path.Combine.
                var relativePart = rel.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar).TrimStart(System.IO.Path.DirectorySeparatorChar);
                if (sharedInstalledFiles.Contains(relativePart))
                {
                    continue;
                }

                // Stored paths should already include the install dir (mods/ or plugins/). Avoid double-prefixing.
                var targetPath = System.IO.Path.GetFullPath(
                    relativePart.IndexOfAny([System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar]) >= 0
                        ? System.IO.Path.Combine(App.BaseDirectory, relativePart)
                        : System.IO.Path.Combine(installDirBase, relativePart));
                // A disabled entry's files sit by name in the disabled directory.
                if (installEntry.Disabled)
                {
                    // Disabling flattens files into the disabled directory by name, so the same
                    // flattening is used here to find them.
                    targetPath = System.IO.Path.Combine(disabledDirBase, System.IO.Path.GetFileName(targetPath));
                }

                // The absolute target must start with the absolute base directory; case is ignored
                // only on Windows.
                if (!targetPath.StartsWith(baseDirSafe, pathCompare))
                {
                    return ActionResult.FailureReason($"File {rel} is not in the application directory.");
                }
                if (System.IO.File.Exists(targetPath))
                {
                    try
                    {
                        System.IO.File.Delete(targetPath);
                    }
                    catch (Exception ex)
                    {
                        return ActionResult.FailureReason($"Failed to delete file {rel}: {ex.Message}");
                    }
                }
            }

            DeleteInstalledItemRecord(id);
            return ActionResult.Success;
        }

        /// <summary>
        /// Does nothing when the entry is already in the requested state. Disabling moves each
        /// recorded file by its file name into the flat disabled directory. Enabling moves each one
        /// back to the path its record gives. Files missing at their source are skipped. The
        /// record's Disabled flag is saved only after all moves, and a failed move throws before
        /// that save.
        /// </summary>
        public override async Task<ActionResult> SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
        {
            var installed = FindInstalledItem(id);
            if (installed == null)
            {
                return ActionResult.FailureReason($"Entry {id} is not installed.");
            }
            if (installed.Disabled == disabled)
            {
                return ActionResult.Success;
            }

            // As in DeleteEntry, when the entry cannot be fetched the active directory falls back
            // to "mods" and the disabled directory to "mods.disabled".
            var entry = await GetEntry(id, cancellationToken) as CurseForgeEntry;
            var activeInstallDirName = GetInstallDirName(entry?.Mod);
            var disabledInstallDirName = GetDisabledInstallDirName(entry?.Mod);
            var activeDir = Path.Combine(App.BaseDirectory, activeInstallDirName);
            var disabledDir = Path.Combine(App.BaseDirectory, disabledInstallDirName);

            installed.Disabled = disabled;

            if (disabled)
            {
                if (!Directory.Exists(disabledDir))
                {
                    Directory.CreateDirectory(disabledDir);
                }

                foreach (var relPath in installed.EntryInstalledFiles ?? [])
                {
                    var srcPath = relPath.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0
                        ? Path.Combine(App.BaseDirectory, relPath)
                        : Path.Combine(activeDir, relPath);
                    // For example, "mods/sub/x.jar" is moved to "mods.disabled/x.jar"; two
                    // recorded files with the same name in different folders would land on one
                    // path, and the second would overwrite the first.
                    var dstPath = Path.Combine(disabledDir, Path.GetFileName(srcPath));

                    if (File.Exists(srcPath))
                    {
                        File.Move(srcPath, dstPath, overwrite: true);
                    }
                }
            }
            else
            {
                if (!Directory.Exists(activeDir))
                {
                    Directory.CreateDirectory(activeDir);
                }

                foreach (var relPath in installed.EntryInstalledFiles ?? [])
                {
                    // InstalledFiles should be relative to the base directory (e.g. mods/file.jar or plugins/file.jar);
                    // each file goes back from the disabled directory to the path its record gives.
                    var dstPath = relPath.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0
                        ? Path.Combine(App.BaseDirectory, relPath)
                        : Path.Combine(activeDir, relPath);
                    var srcPath = Path.Combine(disabledDir, Path.GetFileName(dstPath));

                    if (File.Exists(srcPath))
                    {
                        // Recreates any subfolder of the original path, such as those written by
                        // zip extraction, before moving the file back.
                        Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);
                        File.Move(srcPath, dstPath, overwrite: true);
                    }
                }
            }

            datastore.Update(installed);
            return ActionResult.Success;
        }

        /// <summary>
        /// Gets available game versions. Pass <paramref name="loaderName"/> to limit results to
        /// versions supported by the given mod loader (e.g. "Fabric"); for non-Minecraft games pass
        /// the game ID and leave <paramref name="loaderName"/> null.
        /// </summary>
        public async Task<IEnumerable<string>> GetGameVersionOptions(int gameId = MinecraftGameId, string? loaderName = null)
        {
            // If a specific loader is requested and we have loader data, filter by it
            if (gameId == MinecraftGameId &&
                !String.IsNullOrEmpty(loaderName) &&
                loaderName != "Not Applicable" &&
                ModLoaderNameToType.TryGetValue(loaderName, out var filterLoaderType) &&
                filterLoaderType > 0 &&
                _modLoaderData.Count > 0)
            {
                var filterCacheKey = $"GameVersions:{gameId}:{loaderName}";
                if (!OptionsCache.TryGetValue(filterCacheKey, out List<string>? loaderVersions))
                {
                    loaderVersions = _modLoaderData
                        .Where(m => m.Type == filterLoaderType)
                        .Select(m => m.GameVersion)
                        .Distinct()
                        .OrderByDescending(v => v)
                        .ToList();
                    // An empty loader list is not cached, so a later call after the loader data
                    // changes can build it again.
                    if (loaderVersions.Count > 0)
                    {
                        OptionsCache.Add(filterCacheKey, loaderVersions);
                    }
                }
                if (loaderVersions?.Count > 0)
                {
                    return loaderVersions;
                }
                // Fall through to full version list if loader has no registered versions
            }

            // Shares OptionsCache with the loader-specific lists but uses a key without a loader
            // part, so the two kinds of list never overwrite each other.
            var cacheKey = $"GameVersions:{gameId}";
            if (OptionsCache.TryGetValue(cacheKey, out List<string>? existing))
            {
                return existing;
            }

            try
            {
                List<string>? versions = null;

                if (gameId == MinecraftGameId)
                {
                    // Use the Minecraft-specific endpoint for more accurate version data
                    var response = await _cfHttpClient.GetAsync($"{ApiBase}/minecraft/version?sortDescending=true");
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<CurseForgeDataResponse<List<CurseForgeMinecraftGameVersion>>>(content);
                        if (result?.Data != null)
                        {
                            versions = result.Data
                                .Where(v => v.Approved)
                                .Select(v => v.VersionString)
                                .ToList();
                            if (versions.Count == 0)
                            {
                                versions = result.Data
                                    .Select(v => v.VersionString)
                                    .ToList();
                            }
                        }
                    }
                }
                else
                {
                    // Other games return versions grouped by type; the groups are flattened into
                    // one list, keeping duplicates across types.
                    var response = await _cfHttpClient.GetAsync($"{ApiBase}/games/{gameId}/versions");
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<CurseForgeDataResponse<List<CurseForgeGameVersionsByType>>>(content);
                        if (result?.Data != null)
                        {
                            versions = result.Data
                                .SelectMany(vt => vt.Versions)
                                .ToList();
                        }
                    }
                }

                // A failed or empty fetch answers "Error" below without caching it, so the next
                // call tries again.
                if (versions?.Count > 0)
                {
                    OptionsCache.Add(cacheKey, versions);
                    return versions;
                }
            }
            catch (Exception)
            {

            }

            // A failed fetch, an empty result or an exception yields the single value "Error"
            // instead of an empty list.
            return existing ?? ["Error"];
        }

        /// <summary>
        /// Besides returning loader names, this refreshes _modLoaderData, which
        /// GetGameVersionOptions needs for per-loader versions. The names are the distinct known
        /// types above 0, sorted. When the fetch fails, the static list (Cauldron, Fabric, Forge,
        /// LiteLoader, NeoForge, Quilt) is used. Either list is cached, so a failed fetch is not
        /// retried until the cache expires or is cleared.
        /// </summary>
        public async Task<IEnumerable<string>> GetModLoaderOptions()
        {
            if (OptionsCache.TryGetValue("ModLoaders", out List<string>? existing))
            {
                return existing;
            }

            List<string>? loaderNames = null;

            try
            {
                var response = await _cfHttpClient.GetAsync($"{ApiBase}/minecraft/modloader?includeAll=true");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<CurseForgeDataResponse<List<CurseForgeMinecraftModLoader>>>(content);
                    if (result?.Data != null)
                    {
                        _modLoaderData = result.Data;

                        // Map numeric type IDs to friendly names
                        var names = result.Data
                            .Select(l => l.Type)
                            .Distinct()
                            .Where(t => t > 0 && ModLoaderTypeToName.ContainsKey(t))
                            .Select(t => ModLoaderTypeToName[t])
                            .OrderBy(n => n)
                            .ToList();
                        if (names.Count > 0)
                        {
                            loaderNames = names;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            loaderNames ??= ModLoaderTypeToName
                .Where(kv => kv.Key > 0)
                .OrderBy(kv => kv.Value)
                .Select(kv => kv.Value)
                .ToList();

            OptionsCache.Add("ModLoaders", loaderNames);
            return loaderNames;
        }

        /// <summary>
        /// Only the first page of 50 games is requested, so games beyond it appear neither in the
        /// list nor in the name-to-id map. The list is sorted by name and cached only on success.
        /// </summary>
        public async Task<IEnumerable<string>> GetGamesOptions()
        {
            if (OptionsCache.TryGetValue("Games", out List<string>? cachedGames))
            {
                return cachedGames;
            }

            try
            {
                var response = await _cfHttpClient.GetAsync($"{ApiBase}/games?pageSize=50&index=0");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<CurseForgePagedResponse<CurseForgeGame>>(content);
                    if (result?.Data != null)
                    {
                        var games = new List<string>();
                        foreach (var game in result.Data.OrderBy(g => g.Name))
                        {
                            // Game names map to ids only after this has run; until then
                            // GetGameIdFromFilters resolves every game to Minecraft.
                            _gameNameToId[game.Name] = game.Id;
                            games.Add(game.Name);
                        }
                        OptionsCache.Add("Games", games);
                        return games;
                    }
                }
            }
            catch (Exception)
            {
            }

            return cachedGames ?? ["Error"];
        }

        public override IEnumerable<string> GetSupportedFilterKeys()
        {
            return SupportedFilterKeys;
        }

        public override Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey)
        {
            return GetAvailableFilterValues(filterKey, null);
        }

        /// <summary>
        /// The current "Game" filter decides the answers. A non-Minecraft game gets "Not
        /// Applicable" for loaders, and its versions ignore any loader filter. An unknown key gets
        /// an empty list.
        /// </summary>
        public override async Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string>? currentFilters)
        {
            var gameId = GetGameIdFromFilters(currentFilters);
            return filterKey switch
            {
                "Game" => await GetGamesOptions(),
                "ModLoaders" => gameId == MinecraftGameId ? await GetModLoaderOptions() : ["Not Applicable"],
                "GameVersions" => await GetGameVersionOptions(gameId, gameId == MinecraftGameId ? currentFilters?.GetValueOrDefault("ModLoaders") : null),
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// Extracts the game ID from filter values, falling back to Minecraft.
        /// </summary>
        private int GetGameIdFromFilters(Dictionary<string, string>? filters)
        {
            if (filters?.TryGetValue("Game", out var gameName) == true &&
                !String.IsNullOrWhiteSpace(gameName) &&
                _gameNameToId.TryGetValue(gameName, out var gameId))
            {
                return gameId;
            }
            return MinecraftGameId;
        }

        /// <summary>
        /// A plugin-type loader filter wins over the mod's class. For example, the filter "Paper"
        /// sends a mod to "plugins" even when its ClassId is not 5. With no mod and no such filter
        /// the result is "mods".
        /// </summary>
        private static string GetInstallDirName(CurseForgeMod? mod, Dictionary<string, string>? filters = null)
        {
            // Check if the current filter specifies a plugin-based mod loader
            if (filters?.TryGetValue("ModLoaders", out var loader) == true &&
                !String.IsNullOrWhiteSpace(loader) &&
                IsPluginLoader(loader))
            {
                return PluginsDir;
            }

            // Fall back to mod's ClassId (5 = Minecraft Plugins)
            if (mod?.ClassId == 5)
            {
                return PluginsDir;
            }

            return ModsDir;
        }

        /// <summary>
        /// Checks if a loader name corresponds to a plugin ecosystem.
        /// </summary>
        private static bool IsPluginLoader(string loader)
        {
            if (String.IsNullOrEmpty(loader))
                return false;

            return new[] { "bukkit", "spigot", "paper", "purpur", "sponge", "folia", "velocity", "bungeecord", "waterfall" }
                .Any(pl => loader.Contains(pl, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Depends only on the mod's class, not on filters. A null mod gives "mods.disabled".
        /// </summary>
        private static string GetDisabledInstallDirName(CurseForgeMod? mod)
        {
            // ClassId 5 = Minecraft Plugins; anything else uses mods.disabled
            if (mod?.ClassId != 5)
                return DisabledModsDir;
            return DisabledPluginsDir;
        }

        /// <summary>
        /// Empties the three caches. The game name map and the loader data survive, so game names
        /// still resolve after a clear.
        /// </summary>
        public override void ClearCache()
        {
            EntryCache.Clear();
            OptionsCache.Clear();
            _cachedCategoriesByGame.Clear();
        }

        /// <summary>
        /// Matches any single character outside ASCII letters, digits, underscore, hyphen and plus;
        /// InstallMod replaces each match with an underscore.
        /// </summary>
        [GeneratedRegex(@"[^a-zA-Z0-9_\-+]")]
        private static partial Regex modNameSanitizer();
    }
}
