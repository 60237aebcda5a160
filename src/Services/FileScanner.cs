/*
 * Walks the roaming and local application data folders breadth-first, flagging files and folders
 * whose names contain a strong marker. A flagged folder is recorded but not entered, because
 * deleting it removes its contents. Other folders are queued up to depth five. Unreadable folders
 * are skipped silently.
 */
using System.IO;
using KaptionCleaner.Models;

namespace KaptionCleaner.Services;

public sealed class FileScanner
{
    private readonly AppLogger _logger;
    public FileScanner(AppLogger logger) => _logger = logger;

    public Task ScanAsync(ScanResult result, CancellationToken token) => Task.Run(() =>
    {
        var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(Directory.Exists))
        {
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((root, 0));
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var (current, depth) = queue.Dequeue();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(current))
                        if (KaptionEvidence.ContainsStrong(Path.GetFileName(file)))
                            AddUnique(result, new DetectedItem(ItemKind.File, file, "Arquivo com nome explicitamente relacionado ao Kaption.ai.", Confidence.Confirmed));
                    // The root is depth 0. At depth 5, files are still checked but no subfolders
                    // are queued.
                    if (depth >= 5) continue;
                    foreach (var folder in Directory.EnumerateDirectories(current))
                    {
                        var name = Path.GetFileName(folder);
                        if (KaptionEvidence.ContainsStrong(name))
                            AddUnique(result, new DetectedItem(ItemKind.Directory, folder, "Diretório com nome explicitamente relacionado ao Kaption.ai.", Confidence.Confirmed));
                        else
                            queue.Enqueue((folder, depth + 1));
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
        }
        _logger.Log("Locais de dados de aplicativos verificados.");
    }, token);

    private static void AddUnique(ScanResult result, DetectedItem item)
    {
        // A case-insensitive path match, so no location is listed twice.
        if (!result.Items.Any(x => x.Location.Equals(item.Location, StringComparison.OrdinalIgnoreCase)))
            result.Items.Add(item);
    }
}
