/*
 * Removes confirmed scan items after asking Chrome to close and saving a JSON backup of the policy
 * registry values about to be deleted. It can also write the newest such backup back into the
 * registry. RemoveAsync sets the order: backup folder, Chrome close, backup, then deletion item by
 * item, with per-item failures collected rather than thrown. Policy locations use the
 * label-prefixed form PolicyScanner builds. Files and directories get no backup.
 */
using KaptionCleaner.Models;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace KaptionCleaner.Services;

public sealed class CleanupResult
{
    public List<DetectedItem> Removed { get; } = new();
    public List<(DetectedItem Item, string Message)> Failures { get; } = new();
}

public sealed class CleanupService
{
    /// <summary>
    /// A serializable copy of one registry value. Only the field matching the value's runtime type
    /// is filled, so Kind decides which field ToValue reads.
    /// </summary>
    public sealed class BackupEntry
    {
        public string Location { get; init; } = "";
        public string Name { get; init; } = "";
        public RegistryValueKind Kind { get; init; }
        public string? StringValue { get; init; }
        public string[]? MultiStringValue { get; init; }
        public int? DwordValue { get; init; }
        public long? QwordValue { get; init; }
        public string? BinaryBase64 { get; init; }
        public static BackupEntry From(string location, string name, object? value, RegistryValueKind kind) => new()
        {
            Location = location,
            Name = name,
            Kind = kind,
            StringValue = value as string,
            MultiStringValue = value as string[],
            DwordValue = value is int d ? d : null,
            QwordValue = value is long q ? q : null,
            BinaryBase64 = value is byte[] b ? Convert.ToBase64String(b) : null
        };
        /// <summary>
        /// A missing field falls back to an empty or zero value. ExpandString and every other kind
        /// are written back from StringValue.
        /// </summary>
        public object ToValue() => Kind switch
        {
            RegistryValueKind.MultiString => MultiStringValue ?? Array.Empty<string>(),
            RegistryValueKind.DWord => DwordValue ?? 0,
            RegistryValueKind.QWord => QwordValue ?? 0,
            RegistryValueKind.Binary => BinaryBase64 is null ? Array.Empty<byte>() : Convert.FromBase64String(BinaryBase64),
            _ => StringValue ?? string.Empty
        };
    }

    private readonly AppLogger _logger;
    private readonly string _backupRoot;

    public CleanupService(AppLogger logger)
    {
        _logger = logger;
        // The folder is per-user, so each Windows user only restores their own backups.
        _backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KaptionCleaner", "Backups");
    }

    public async Task<CleanupResult> RemoveAsync(IEnumerable<DetectedItem> items, IProgress<string>? progress, CancellationToken token = default)
    {
        // Review items are dropped here even if the caller passes them in.
        var targets = items.Where(x => x.IsRemovable).ToList();
        var result = new CleanupResult();
        Directory.CreateDirectory(_backupRoot);
        progress?.Report("Fechando o Google Chrome...");
        await CloseChromeAsync();
        progress?.Report("Criando backup dos itens específicos...");
        // The backup is written before the first deletion, so if writing it throws, nothing is
        // removed.
        var backup = await CreateBackupAsync(targets, token);
        _logger.Log($"Backup específico criado em {backup}.");
        foreach (var item in targets)
        {
            // Cancelling stops before the next item. Items already deleted stay deleted, and the
            // exception escapes instead of returning a result.
            token.ThrowIfCancellationRequested();
            try
            {
                progress?.Report($"Removendo {item.Kind}...");
                switch (item.Kind)
                {
                    // The when guard covers both Extension and Directory. A path that is already
                    // gone matches no case, and the item is still recorded as removed.
                    case ItemKind.Extension or ItemKind.Directory when Directory.Exists(item.Location):
                        Directory.Delete(item.Location, true);
                        break;
                    case ItemKind.File when File.Exists(item.Location):
                        File.Delete(item.Location);
                        break;
                    case ItemKind.Policy:
                        RemovePolicy(item);
                        break;
                }
                result.Removed.Add(item);
                _logger.Log($"Removido: {item.Kind} — {item.Location}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Only IO, access and security errors are caught per item; any other exception
                // ends the whole run.
                result.Failures.Add((item, ex.Message));
                _logger.Log($"Falha ao remover {item.Location}: {ex.Message}");
            }
        }
        return result;
    }

    private static async Task CloseChromeAsync()
    {
        // CloseMainWindow only asks each window to close and does not wait. Any error on a single
        // process is ignored.
        foreach (var process in Process.GetProcessesByName("chrome"))
            using (process)
                try { process.CloseMainWindow(); } catch { }
        // A fixed pause of 1.5 seconds, after which cleanup goes on whether or not Chrome has
        // exited.
        await Task.Delay(1500);
    }

    private async Task<string> CreateBackupAsync(List<DetectedItem> targets, CancellationToken token)
    {
        // The file name uses local time to the second. Only policy items are backed up, so the
        // file can hold an empty list.
        var file = Path.Combine(_backupRoot, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        var entries = new List<BackupEntry>();
        foreach (var item in targets.Where(x => x.Kind == ItemKind.Policy))
        {
            var (hive, view, path) = ParsePolicyLocation(item.Location);
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(path);
            if (key is null || item.RegistryValueName is null) continue;
            // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so an expandable string is
            // restored unchanged.
            var value = key.GetValue(item.RegistryValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A value that went away after the scan has nothing to back up.
            if (value is null) continue;
            entries.Add(BackupEntry.From(item.Location, item.RegistryValueName, value, key.GetValueKind(item.RegistryValueName)));
        }
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }), token);
        return file;
    }

    private static void RemovePolicy(DetectedItem item)
    {
        // With no value name there is nothing to delete, yet the caller still counts the item as
        // removed.
        if (item.RegistryValueName is null) return;
        var (hive, view, path) = ParsePolicyLocation(item.Location);
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path, true) ?? throw new IOException("Chave de política não encontrada.");
        // Passing false means a value that is already missing is not an error.
        key.DeleteValue(item.RegistryValueName, false);
    }

    /// <summary>
    /// This reverses PolicyScanner's labels. For example, "HKCU\Software\..." skips 5 characters
    /// (label plus backslash) and opens the default view.
    /// "HKLM/WOW6432Node\Software\WOW6432Node\..." skips 17 and opens the 32-bit view. Anything
    /// else is read as 64-bit HKLM.
    /// </summary>
    private static (RegistryHive Hive, RegistryView View, string Path) ParsePolicyLocation(string location)
    {
        if (location.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase))
            return (RegistryHive.CurrentUser, RegistryView.Default, location[5..]);
        if (location.StartsWith("HKLM/WOW6432Node", StringComparison.OrdinalIgnoreCase))
            return (RegistryHive.LocalMachine, RegistryView.Registry32, location[17..]);
        return (RegistryHive.LocalMachine, RegistryView.Registry64, location[5..]);
    }

    public async Task<int> RestoreLatestPolicyBackupAsync(CancellationToken token = default)
    {
        if (!Directory.Exists(_backupRoot)) return 0;
        // Picks the file with the newest creation time, not the newest name, and restores only
        // that one.
        var file = Directory.EnumerateFiles(_backupRoot, "backup-*.json").OrderByDescending(File.GetCreationTimeUtc).FirstOrDefault();
        if (file is null) return 0;
        var entries = JsonSerializer.Deserialize<List<BackupEntry>>(await File.ReadAllTextAsync(file, token)) ?? [];
        var restored = 0;
        foreach (var entry in entries)
        {
            var (hive, view, path) = ParsePolicyLocation(entry.Location);
            using var root = RegistryKey.OpenBaseKey(hive, view);
            // CreateSubKey opens the key writable, recreating it if it was deleted.
            using var key = root.CreateSubKey(path, true);
            // Each value is written back with its recorded kind, overwriting the current one.
            key.SetValue(entry.Name, entry.ToValue(), entry.Kind);
            restored++;
        }
        _logger.Log($"Backup de políticas restaurado: {restored} valor(es).");
        return restored;
    }
}
