// Replaces the CurseForge v1 REST API, which these machines can't reach: a small server on loopback
// that answers the calls the store makes from catalogue.json, filtering, sorting and paging that
// data, and builds each file's download from it (a jar is a zip with a manifest, a zip holds the
// paths the catalogue lists).
using System.IO.Compression;
using System.Text.Json;

namespace CurseForgeApi
{
    public record Game(int Id, string Name);

    public record Category(int Id, int GameId, string Name, bool IsClass, int? ClassId, string IconUrl);

    public record MinecraftVersion(string VersionString, bool Approved);

    public record ModLoader(string Name, string GameVersion, int Type);

    public record VersionsByType(int Type, List<string> Versions);

    public record Dependency(int ModId, int RelationType);

    public record CatalogueFile(int Id, string DisplayName, string FileName, int ReleaseType, DateTime FileDate, List<string> GameVersions, List<int>? ModLoaders, List<Dependency>? Dependencies, List<string>? Content);

    public record Mod(int Id, int GameId, int ClassId, string Name, string Summary, long DownloadCount, double Popularity, bool AllowModDistribution, int MainFileId, List<CatalogueFile> Files);

    public record Catalogue(List<Game> Games, List<Category> Categories, List<MinecraftVersion> MinecraftVersions, List<ModLoader> ModLoaders, Dictionary<int, List<VersionsByType>> GameVersions, List<Mod> Mods);

    public static class CurseForgeApiServer
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// Builds the server; pass "--urls http://127.0.0.1:PORT" (port 0 takes a free one).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            using var stream = typeof(CurseForgeApiServer).Assembly.GetManifestResourceStream("catalogue.json")!;
            var catalogue = JsonSerializer.Deserialize<Catalogue>(stream, JsonSerializerOptions.Web)!;
            var app = WebApplication.CreateBuilder(args).Build();

            // The API needs a key; the downloads don't.
            app.Use(async (context, next) =>
            {
                // Any x-api-key value passes here, even an empty one. The real CurseForge API also
                // answers 403 to a key it does not accept.
                if (context.Request.Path.StartsWithSegments("/v1") && !context.Request.Headers.ContainsKey("x-api-key"))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await next();
            });

            app.MapGet("/v1/games", (int index = 0, int pageSize = 50) => Paged(catalogue.Games, index, pageSize));

            app.MapGet("/v1/categories", (int gameId) => new { data = catalogue.Categories.Where(c => c.GameId == gameId) });

            app.MapGet("/v1/mods/search", (HttpRequest request, int gameId, int? classId, string? searchFilter, string? gameVersion, int? modLoaderType,
                int sortField = 2, string sortOrder = "asc", int index = 0, int pageSize = 50) =>
            {
                var mods = catalogue.Mods.Where(m => m.GameId == gameId &&
                    (classId == null || m.ClassId == classId) &&
                    (String.IsNullOrWhiteSpace(searchFilter) || m.Name.Contains(searchFilter, StringComparison.OrdinalIgnoreCase)) &&
                    m.Files.Any(f => (gameVersion == null || f.GameVersions.Contains(gameVersion)) &&
                        (!(modLoaderType > 0) || f.ModLoaders?.Contains(modLoaderType.Value) == true)));
                // 6 = total downloads, anything else by popularity.
                Func<Mod, double> sortKey = sortField == 6 ? m => m.DownloadCount : m => m.Popularity;
                mods = sortOrder == "desc" ? mods.OrderByDescending(sortKey) : mods.OrderBy(sortKey);
                return Paged(mods.Select(m => ModJson(m, request)), index, pageSize);
            });

            app.MapGet("/v1/mods/{modId:int}", (HttpRequest request, int modId) =>
                catalogue.Mods.FirstOrDefault(m => m.Id == modId) is Mod mod ? Results.Ok(new { data = ModJson(mod, request) }) : Results.NotFound());

            app.MapGet("/v1/minecraft/version", (bool sortDescending = false) =>
            {
                var versions = catalogue.MinecraftVersions.OrderBy(v => Version.TryParse(v.VersionString, out var parsed) ? parsed : new Version());
                return new { data = sortDescending ? versions.Reverse() : versions };
            });

            app.MapGet("/v1/minecraft/modloader", () => new { data = catalogue.ModLoaders });

            app.MapGet("/v1/games/{gameId:int}/versions", (int gameId) =>
                catalogue.GameVersions.TryGetValue(gameId, out var versions) ? Results.Ok(new { data = versions }) : Results.NotFound());

            app.MapGet("/files/{fileId:int}/download", (int fileId) =>
            {
                var mod = catalogue.Mods.FirstOrDefault(m => m.AllowModDistribution && m.Files.Any(f => f.Id == fileId));
                if (mod == null)
                {
                    return Results.NotFound();
                }
                var file = mod.Files.First(f => f.Id == fileId);
                var archive = new MemoryStream();
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var path in file.Content ?? ["META-INF/MANIFEST.MF"])
                    {
                        using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                        writer.Write(file.Content == null ? $"Manifest-Version: 1.0\nImplementation-Title: {mod.Name}\n" : $"{file.DisplayName}: {path}\n");
                    }
                }
                return Results.File(archive.ToArray(), file.Content == null ? "application/java-archive" : "application/zip", Path.GetFileName(file.FileName));
            });

            return app;
        }

        /// <summary>
        /// Neither pageSize nor index is limited here. The real API allows at most 50 items per
        /// page and rejects index plus pageSize above 10,000.
        /// </summary>
        private static object Paged<T>(IEnumerable<T> items, int index, int pageSize)
        {
            var all = items.ToList();
            var page = all.Skip(index).Take(pageSize).ToList();
            return new { data = page, pagination = new { index, pageSize, resultCount = page.Count, totalCount = all.Count } };
        }

        /// <summary>
        /// Every file reports isAvailable true, and its download URL points back at this server. On
        /// the real API, availability varies per file and downloads come from CurseForge's CDN.
        /// </summary>
        private static object ModJson(Mod mod, HttpRequest request) => new
        {
            mod.Id,
            mod.GameId,
            mod.ClassId,
            mod.Name,
            mod.Summary,
            mod.DownloadCount,
            mod.AllowModDistribution,
            mod.MainFileId,
            latestFiles = mod.Files.Select(f => new
            {
                f.Id,
                modId = mod.Id,
                f.DisplayName,
                f.FileName,
                f.ReleaseType,
                f.FileDate,
                f.GameVersions,
                dependencies = f.Dependencies ?? [],
                isAvailable = true,
                downloadUrl = mod.AllowModDistribution ? $"{request.Scheme}://{request.Host}/files/{f.Id}/download" : null,
            }),
            latestFilesIndexes = mod.Files.SelectMany(f => f.GameVersions.SelectMany(v =>
                (f.ModLoaders?.Select(l => (int?)l) ?? [null]).Select(l => new { gameVersion = v, fileId = f.Id, filename = f.FileName, f.ReleaseType, modLoader = l }))),
        };
    }
}
