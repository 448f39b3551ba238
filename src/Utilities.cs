using ModuleShared;
using System.IO.Compression;

namespace StorePlugin
{
    public static class Utilities
    {
        /// <summary>
        /// A client of its own, so that downloads never carry a store's API headers.
        /// </summary>
        private static readonly HttpClient DownloadClient = new() { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Downloads <paramref name="url"/> to <paramref name="destinationPath"/>, reporting the
        /// progress into <paramref name="task"/>. Returns false when the download fails.
        /// </summary>
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string destinationPath, RunningTask task, bool overwrite, string userAgent)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                using var response = await DownloadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                var totalBytes = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = new FileStream(destinationPath, overwrite ? FileMode.Create : FileMode.CreateNew);
                var buffer = new byte[81920];
                long doneBytes = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    doneBytes += read;
                    if (totalBytes > 0)
                    {
                        task.Progress = 100.0 * doneBytes / totalBytes.Value;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts every file of the archive into <paramref name="destinationDir"/> and adds each
        /// one's path, relative to that folder, to <paramref name="createdFiles"/>.
        /// </summary>
        public static async Task ExtractZipArchiveAsync(string zipPath, string destinationDir, bool overwrite, List<string> createdFiles)
        {
            await ZipFile.ExtractToDirectoryAsync(zipPath, destinationDir, overwrite);
            using var archive = ZipFile.OpenRead(zipPath);
            createdFiles.AddRange(archive.Entries
                .Where(e => e.Name != "")
                .Select(e => Path.GetRelativePath(destinationDir, Path.Combine(destinationDir, e.FullName))));
        }
    }
}
