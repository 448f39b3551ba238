// The host's part: does what the panel does with the plug-in. It creates the host's services over a
// game server's instance folder, creates PluginMain, and prints what its store gives back.
//   dotnet run --project example -- <instance-dir> <command> [argument] [page] [Key=Value ...]
using ModuleShared;
using StorePlugin;

// Only browse and search read the page, as the second word that has no '='.
const string Usage = """
    usage: <instance-dir> <command> [argument] [Key=Value ...]
      store | categories | browse <categoryId> [page] | search <term> [page] | entry <id>
      install <id> | uninstall <id> | disable <id> | enable <id> | filters <key>
    filters: Game=<name> ModLoaders=<loader> GameVersions=<version>
    """;

// Fewer than two arguments are handled like an unknown command below: the usage goes to standard
// error and the exit code is 2.
if (args.Length < 2)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

var instanceDir = Path.GetFullPath(args[0]);
var command = args[1];
// Each Key=Value word is split at its first '=', so "Game=A=B" gives key Game and value "A=B". The
// same key given twice makes ToDictionary throw before any command runs.
var filters = args.Skip(2).Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
// Words without '=' keep their order: in "search example 2", argument is "example" and page is 2.
// A page that is not a number makes int.Parse throw.
var positional = args.Skip(2).Where(a => !a.Contains('=')).ToList();
var argument = positional.FirstOrDefault();
var page = positional.Count > 1 ? int.Parse(positional[1]) : 0;

// The records go to a .storeplugin folder inside the instance folder; the JSON provider creates
// that folder on its first write.
Directory.CreateDirectory(instanceDir);
var datastore = new JsonDataStoreProvider(Path.Combine(instanceDir, ".storeplugin"));
var plugin = new PluginMain(new ApplicationWrapper(instanceDir), new RunningTasksManager(), datastore);
// PluginMain builds exactly one store, so index 0 is the CurseForge store.
var store = plugin.Stores[0];
var entryType = new ModEntryType();
// Filters go to the *WithFilters calls. As the panel's filter bar does, the Game values are loaded
// before, since a game's name maps to its id only after that.
var filterStore = filters.Count > 0 ? store as IStoreFilterProvider : null;
if (filterStore != null)
{
    await filterStore.GetAvailableFilterValues("Game");
}

switch (command)
{
    case "store":
        Console.WriteLine($"{store.Name}: {store.Description}");
        Console.WriteLine($"CanInstall={store.CanInstall} CanUninstall={store.CanUninstall} CanUpdate={store.CanUpdate} CanEnableDisable={store.CanEnableDisable} Unavailable={store.Unavailable}");
        if (store is IStoreFilterProvider provider)
        {
            Console.WriteLine("Filter keys: " + String.Join(", ", provider.GetSupportedFilterKeys()));
        }
        return 0;
    case "categories":
        // When filterStore is null, the ?. part yields a null Task, so ?? falls back to the plain
        // method without filters.
        foreach (var category in await (filterStore?.GetCategoriesWithFilters(entryType, filters) ?? store.GetCategories(entryType)))
        {
            Console.WriteLine($"{category.Id}\t{category.Name}");
        }
        return 0;
    // The guard sends a command given without its argument to the default case, which prints the
    // usage.
    case "browse" when argument != null:
        return Print(await (filterStore?.GetEntriesForCategoryWithFilters(entryType, argument, "", filters, page) ?? store.GetEntriesForCategory(entryType, argument, "", page)));
    case "search" when argument != null:
        return Print(await (filterStore?.SearchWithFilters(entryType, argument, filters, page) ?? store.Search(entryType, argument, page)));
    case "entry" when argument != null:
        var entry = await store.GetEntry(argument);
        Console.WriteLine(entry == null ? $"No entry {argument}" : Line(entry));
        return entry == null ? 1 : 0;
    case "install" when argument != null:
        var task = await (filterStore?.InstallEntryWithFilters(argument, filters) ?? store.InstallEntry(argument));
        // Waits until the task ends, so State and Status below are final.
        await task.Completion;
        Console.WriteLine($"{task.State}: {task.Status}");
        // Lists every InstalledItem in the datastore, of any store and any entry, not only the one
        // just installed.
        foreach (var item in datastore.Query<InstalledItem>(_ => true))
        {
            Console.WriteLine($"{item.EntryId} {item.InstalledVersion}{(item.Disabled ? " (disabled)" : "")}: {String.Join(", ", item.EntryInstalledFiles)}");
        }
        return task.State == TaskState.Completed ? 0 : 1;
    case "uninstall" when argument != null:
        return Result(await store.DeleteEntry(argument));
    // The when guard applies to both words, so "enable" without an id also falls to the usage.
    case "disable" or "enable" when argument != null:
        // SetEntryDisabled is declared as a plain Task. When the object is in fact a
        // Task<ActionResult>, its result is reported; otherwise success is assumed. Result is read
        // only after the await, so it does not block.
        var change = store.SetEntryDisabled(argument, command == "disable");
        await change;
        return Result(change is Task<ActionResult> result ? result.Result : ActionResult.Success);
    // Passes the parsed filters straight to the store, so the list can be narrowed, e.g. "filters
    // GameVersions ModLoaders=Fabric".
    case "filters" when argument != null:
        foreach (var value in await store.GetAvailableFilterValues(argument, filters))
        {
            Console.WriteLine(value);
        }
        return 0;
    default:
        Console.Error.WriteLine(Usage);
        return 2;
}

// Prints id, name and version separated by tabs, adding "installed" only when IsInstalled is set.
static string Line(IStoreEntry entry) => $"{entry.Id}\t{entry.Name}\t{entry.Version}{(entry.IsInstalled ? "\tinstalled" : "")}";

static int Print(PagedRecords<IStoreEntry> records)
{
    Console.WriteLine($"{records.TotalCount} in all; page {records.Page}:");
    foreach (var entry in records.Records)
    {
        Console.WriteLine(Line(entry));
    }
    return 0;
}

// Turns an ActionResult into the exit code: 0 when Status is true, otherwise 1 after printing the
// Reason.
static int Result(ActionResult result)
{
    Console.WriteLine(result.Status ? "Done" : $"Failed: {result.Reason}");
    return result.Status ? 0 : 1;
}
