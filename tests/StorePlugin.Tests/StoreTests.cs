/*
 * Runs the CurseForge store end to end against CurseForgeApiServer. xUnit creates one ApiServer
 * per test class; it starts the server on a free loopback port and publishes the address in
 * CURSEFORGE_API_BASE before any StoreTests instance exists. Each test then gets a new StoreTests
 * object with its own temporary instance folder, JSON record store and PluginMain, so installed
 * files and records never carry over between tests, and Dispose deletes the folder. The expected
 * ids, names and versions come from the catalogue the server serves.
 */
using CurseForgeApi;
using Microsoft.AspNetCore.Builder;
using ModuleShared;

namespace StorePlugin.Tests
{
    /// <summary>
    /// The CurseForge API replacement, started in-process on a free loopback port, with the store
    /// pointed at it before it is first used.
    /// </summary>
    public sealed class ApiServer : IAsyncLifetime
    {
        private WebApplication? _app;

        /// <summary>
        /// Starts with port 0 so that the first start picks a free port. StartAsync then replaces
        /// this with the bound address, and a later restart reuses that same address, which keeps
        /// CURSEFORGE_API_BASE valid.
        /// </summary>
        public string Url { get; private set; } = "http://127.0.0.1:0";

        public async Task StartAsync()
        {
            _app = CurseForgeApiServer.Build(["--urls", Url]);
            await _app.StartAsync();
            Url = _app.Urls.Single();
        }

        /// <summary>
        /// Disposing stops the server; a following StartAsync builds a fresh one, which
        /// FailedFetches_AreNotCached relies on.
        /// </summary>
        public async Task StopAsync() => await _app!.DisposeAsync();

        public async Task InitializeAsync()
        {
            await StartAsync();
            // Set after StartAsync so that the variable holds the bound port rather than 0.
            Environment.SetEnvironmentVariable("CURSEFORGE_API_BASE", Url + "/v1");
        }

        public Task DisposeAsync() => StopAsync();
    }

    public sealed class StoreTests : IClassFixture<ApiServer>, IDisposable
    {
        private static readonly ModEntryType EntryType = new();
        private readonly ApiServer _server;
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder under the
        /// system temp path.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("storeplugin-").FullName;
        private readonly JsonDataStoreProvider _records;
        private readonly StoreBase _store;
        private readonly IStoreFilterProvider _filters;

        public StoreTests(ApiServer server)
        {
            _server = server;
            _records = new JsonDataStoreProvider(Path.Combine(_dir, ".records"));
            // Single() makes construction, and so every test, fail if the plug-in offers anything
            // other than one store.
            _store = new PluginMain(new ApplicationWrapper(_dir), new RunningTasksManager(), _records).Stores.Single();
            // This cast throws, failing every test, if the store is not an IStoreFilterProvider.
            _filters = (IStoreFilterProvider)_store;
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Awaits both the handing out of the task and its end, so callers see the final State and
        /// Status.
        /// </summary>
        private async Task<RunningTask> Install(string id)
        {
            var task = await _store.InstallEntry(id);
            await task.Completion;
            return task;
        }

        private bool Exists(string path) => File.Exists(Path.Combine(_dir, path));

        /// <summary>
        /// Sorted, so comparisons don't depend on the order in which records were added.
        /// </summary>
        private List<string> RecordedIds() => _records.Query<InstalledItem>(_ => true).Select(i => i.EntryId).Order().ToList();

        private static List<string> Ids<T>(IEnumerable<T> items, Func<T, string> id) => items.Select(id).ToList();

        [Fact]
        public void Start_CreatesTheCurseForgeStore()
        {
            Assert.Equal("CurseForge", _store.Name);
            Assert.Equal("The largest repository of mods and plugins for Minecraft and more.", _store.Description);
            Assert.Equal(["Game", "ModLoaders", "GameVersions"], _filters.GetSupportedFilterKeys());
        }

        [Fact]
        public async Task Categories_AreTheMetaCategoriesAndTheGamesClasses()
        {
            // Expects the two meta categories first, then the class ids of the game used when no
            // Game filter is given.
            Assert.Equal(["__POPULAR__", "__INSTALLED__", "5", "6"], Ids(await _store.GetCategories(EntryType), c => c.Id));

            // Loads the Game values before a filter by game name is expected to give Terraria's
            // classes.
            await _filters.GetAvailableFilterValues("Game");
            var terraria = await _filters.GetCategoriesWithFilters(EntryType, new() { ["Game"] = "Terraria" });
            Assert.Equal(["__POPULAR__", "__INSTALLED__", "4700"], Ids(terraria, c => c.Id));
        }

        [Fact]
        public async Task Browse_PopularByDownloadsInPages_AndAClass()
        {
            // Expects TotalCount to cover all 8 popular mods, while page 1 with pageSize 3 brings
            // back only three of them.
            var popular = await _store.GetEntriesForCategory(EntryType, "__POPULAR__", "", page: 1, pageSize: 3);
            Assert.Equal(8, popular.TotalCount);
            Assert.Equal(["1004", "1005", "1006"], Ids(popular.Records, e => e.Id));

            var plugins = await _store.GetEntriesForCategory(EntryType, "5");
            Assert.Equal(["1003"], Ids(plugins.Records, e => e.Id));
        }

        [Fact]
        public async Task Search_WithFilters_PicksTheFileThatFits()
        {
            // Both filters must hold for the chosen file: the first record's Version is its Fabric
            // file's name, not the Forge file that GetEntry returns.
            var found = await _filters.SearchWithFilters(EntryType, "example", new() { ["ModLoaders"] = "Fabric", ["GameVersions"] = "1.20.1" });
            Assert.Equal(["1001", "1002"], Ids(found.Records, e => e.Id));
            Assert.Equal("Example Mod 2.0.0 Fabric", found.Records[0].Version);
        }

        [Fact]
        public async Task FilteredList_AfterAnUnfilteredOne_ShowsTheFilteredFile()
        {
            // Runs an unfiltered search first. What it caches must not decide the file shown by
            // the filtered search, and the filtered search must not change what GetEntry gives
            // afterwards.
            await _store.Search(EntryType, "example");
            var found = await _filters.SearchWithFilters(EntryType, "example", new() { ["ModLoaders"] = "Fabric" });
            Assert.Equal("Example Mod 2.0.0 Fabric", found.Records.Single(e => e.Id == "1001").Version);
            Assert.Equal("Example Mod 2.0.0 Forge", (await _store.GetEntry("1001"))!.Version);
        }

        [Fact]
        public async Task GetEntry_ReadsTheModWithItsMainReleaseFile()
        {
            // Without filters, GetEntry is expected to give the main release file, and a fresh
            // folder has nothing installed.
            var entry = await _store.GetEntry("1001");
            Assert.Equal("Example Mod", entry!.Name);
            Assert.Equal("Example Mod 2.0.0 Forge", entry.Version);
            Assert.False(entry.IsInstalled);
        }

        [Fact]
        public async Task Install_Jar_WithItsRequiredDependency()
        {
            // Installing 1001 also installs 1002, its required dependency, and leaves a record for
            // each.
            var task = await Install("1001");
            Assert.Equal(TaskState.Completed, task.State);
            Assert.True(Exists("mods/examplemod-forge-2.0.0.jar"));
            Assert.True(Exists("mods/examplelib-1.0.0.jar"));
            Assert.Equal(["1001", "1002"], RecordedIds());
        }

        [Fact]
        public async Task Install_UpdatesAModInstalledAtAnOlderVersion()
        {
            // Installs the older file through the GameVersions filter, then installs without
            // filters. The old jar must be gone, the new one present, and each id recorded only
            // once.
            await (await _filters.InstallEntryWithFilters("1001", new() { ["GameVersions"] = "1.19.2" })).Completion;
            Assert.Equal(TaskState.Completed, (await Install("1001")).State);
            Assert.False(Exists("mods/examplemod-forge-1.5.0.jar"));
            Assert.True(Exists("mods/examplemod-forge-2.0.0.jar"));
            Assert.Equal(["1001", "1002"], RecordedIds());
        }

        [Fact]
        public async Task Install_Zip_ExtractsAndRecordsItsFiles()
        {
            Assert.Equal(TaskState.Completed, (await Install("1004")).State);
            // Extracted paths are recorded relative to the instance folder, with the platform's
            // separator, in archive order.
            Assert.Equal([Path.Combine("mods", "zippacka", "pack.toml"), Path.Combine("mods", "shared", "common.cfg")],
                _records.Query<InstalledItem>(_ => true).Single().EntryInstalledFiles);
            Assert.True(Exists("mods/zippacka/pack.toml"));
            Assert.True(Exists("mods/shared/common.cfg"));
        }

        [Fact]
        public async Task Install_FileWithoutExtension_IsTheSanitisedModNameWithJar()
        {
            Assert.Equal(TaskState.Completed, (await Install("1007")).State);
            // Expects the file name to be built from the mod's name, since the file's own name has
            // no extension.
            Assert.True(Exists("mods/No_Extension__Mod.jar"));
        }

        [Fact]
        public async Task Install_Fails_ForAForbiddenModAndUnknownOrNonNumericIds()
        {
            // A mod that forbids distribution, an unknown id and a non-numeric id must all end as
            // Failed. None may leave a record or make the mods folder.
            var forbidden = await Install("1006");
            Assert.Equal(TaskState.Failed, forbidden.State);
            Assert.Contains("does not permit direct distribution", forbidden.Status);
            Assert.Equal(TaskState.Failed, (await Install("9999")).State);
            Assert.Equal(TaskState.Failed, (await Install("abc")).State);
            Assert.Empty(RecordedIds());
            Assert.False(Directory.Exists(Path.Combine(_dir, "mods")));
        }

        [Fact]
        public async Task Install_RefusesAFileNameThatClimbsOutOfItsFolder()
        {
            // A file name that leads out of the mods folder must fail the task, with nothing
            // written to the instance root and no record kept.
            var task = await Install("1008");
            Assert.Equal(TaskState.Failed, task.State);
            Assert.Contains("not within the install directory", task.Status);
            Assert.False(Exists("climbing-1.0.jar"));
            Assert.Empty(RecordedIds());
        }

        [Fact]
        public async Task Installed_ListsWhatIsInstalled()
        {
            await Install("1003");
            // The __INSTALLED__ category comes from the records, and its entries are expected to
            // be marked installed.
            var installed = await _store.GetEntriesForCategory(EntryType, "__INSTALLED__");
            Assert.Equal(["1003"], Ids(installed.Records, e => e.Id));
            Assert.True(installed.Records[0].IsInstalled);
        }

        [Fact]
        public async Task Uninstall_DeletesTheFilesAndRecord()
        {
            // Deleting 1001 removes its jar and its record but leaves 1002, its dependency,
            // installed. A second delete then fails because no record remains.
            await Install("1001");
            Assert.True((await _store.DeleteEntry("1001")).Status);
            Assert.False(Exists("mods/examplemod-forge-2.0.0.jar"));
            Assert.True(Exists("mods/examplelib-1.0.0.jar"));
            Assert.Equal(["1002"], RecordedIds());
            Assert.False((await _store.DeleteEntry("1001")).Status);
        }

        [Fact]
        public async Task Uninstall_KeepsAFileThatAnotherInstalledModShares()
        {
            // 1004 and 1005 both hold mods/shared/common.cfg, so deleting 1004 must keep that file
            // while removing its own pack.toml.
            await Install("1004");
            await Install("1005");
            Assert.True((await _store.DeleteEntry("1004")).Status);
            Assert.False(Exists("mods/zippacka/pack.toml"));
            Assert.True(Exists("mods/shared/common.cfg"));
            Assert.True(Exists("mods/zippackb/pack.toml"));
        }

        [Fact]
        public async Task DisableAndEnable_MoveTheFilesAwayAndBack()
        {
            await Install("1001");
            // Disabling moves the files into a sibling folder whose name ends in ".disabled";
            // enabling moves them back.
            await _store.SetEntryDisabled("1001", true);
            Assert.False(Exists("mods/examplemod-forge-2.0.0.jar"));
            Assert.True(Exists("mods.disabled/examplemod-forge-2.0.0.jar"));
            await _store.SetEntryDisabled("1001", false);
            Assert.True(Exists("mods/examplemod-forge-2.0.0.jar"));
            Assert.False(Exists("mods.disabled/examplemod-forge-2.0.0.jar"));
        }

        [Fact]
        public async Task Plugin_GoesToPlugins_AndComesBackThereAfterDisableAndEnable()
        {
            await Install("1003");
            Assert.True(Exists("plugins/exampleplugin-3.0.jar"));
            // Clearing the cache before each toggle checks that the plugins folder is found again
            // without cached mod data.
            _store.ClearCache();
            await _store.SetEntryDisabled("1003", true);
            Assert.True(Exists("plugins.disabled/exampleplugin-3.0.jar"));
            _store.ClearCache();
            await _store.SetEntryDisabled("1003", false);
            Assert.True(Exists("plugins/exampleplugin-3.0.jar"));
        }

        [Fact]
        public async Task FilterValues_ForEachKey()
        {
            // Expects game versions newest first. A Game or ModLoaders filter narrows another
            // key's values, and Terraria's only loader value is "Not Applicable".
            Assert.Equal(["Minecraft", "Terraria"], await _filters.GetAvailableFilterValues("Game"));
            Assert.Equal(["Fabric", "Forge"], await _filters.GetAvailableFilterValues("ModLoaders"));
            Assert.Equal(["1.20.1", "1.19.2"], await _filters.GetAvailableFilterValues("GameVersions"));
            Assert.Equal(["1.20.1"], await _filters.GetAvailableFilterValues("GameVersions", new() { ["ModLoaders"] = "Fabric" }));
            Assert.Equal(["1.4.4", "1.4.3"], await _filters.GetAvailableFilterValues("GameVersions", new() { ["Game"] = "Terraria" }));
            Assert.Equal(["Not Applicable"], await _filters.GetAvailableFilterValues("ModLoaders", new() { ["Game"] = "Terraria" }));
        }

        [Fact]
        public async Task ClearCache_KeepsTheChosenGameAndTheLoaderVersions()
        {
            // Loads the Game and ModLoaders values, then clears the cache. Afterwards the Terraria
            // filter and the Fabric version list must still give the right results.
            await _filters.GetAvailableFilterValues("Game");
            await _filters.GetAvailableFilterValues("ModLoaders");
            _store.ClearCache();
            var tools = await _filters.GetEntriesForCategoryWithFilters(EntryType, "__POPULAR__", "", new() { ["Game"] = "Terraria" });
            Assert.Equal(["1101"], Ids(tools.Records, e => e.Id));
            Assert.Equal(["1.20.1"], await _filters.GetAvailableFilterValues("GameVersions", new() { ["ModLoaders"] = "Fabric" }));
        }

        [Fact]
        public async Task FailedFetches_AreNotCached()
        {
            // With the server down, the filter values must be the single value "Error", and the
            // categories only the two meta ones.
            await _server.StopAsync();
            try
            {
                Assert.Equal(["Error"], await _filters.GetAvailableFilterValues("GameVersions"));
                Assert.Equal(2, (await _store.GetCategories(EntryType)).Count());
            }
            finally
            {
                await _server.StartAsync();
            }
            // After the restart at the same address the real values return, which shows the failed
            // results above were not cached.
            Assert.Equal(["1.20.1", "1.19.2"], await _filters.GetAvailableFilterValues("GameVersions"));
            Assert.Equal(4, (await _store.GetCategories(EntryType)).Count());
        }
    }
}
