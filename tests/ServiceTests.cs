/*
 * Runs the scanner and cleanup services end to end against a throwaway folder tree and the
 * in-memory registry, then checks the items, failures, log text and what is left on disk and in
 * the registry. Each test arranges files, folders and policy values, then runs ChromeScanner,
 * CleanupService or FileScanner. The constructor points the app data variables at a fresh
 * temporary root before any service is built. Dispose clears every value under the three policy
 * keys and deletes that root, so no test inherits another's state. ArrangeChrome builds the
 * fixture that the scan, remove and restore tests share.
 */
using System.Text.Json;
using KaptionCleaner.Models;
using KaptionCleaner.Services;
using Microsoft.Win32;
using Xunit;

namespace KaptionCleaner.Tests;

/// <summary>
/// Runs the services as MainWindow joins them, with the app data roots in a fresh temporary folder
/// (XDG_DATA_HOME and XDG_CONFIG_HOME on Linux) and the registry in stubs/. Both are process-wide,
/// so these tests stay in one class, which xunit runs one test at a time.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    private const string Policies = @"Software\Policies\Google\Chrome";
    private const string Wow64Policies = @"Software\WOW6432Node\Policies\Google\Chrome";
    /// <summary>
    /// The hive, view and path triples the tests write policies into. Dispose walks this same list,
    /// and the stub's key store is static, so a value set under any other key would outlive its
    /// test.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View, string Path)[] PolicyKeys =
    {
        (RegistryHive.CurrentUser, RegistryView.Default, Policies),
        (RegistryHive.LocalMachine, RegistryView.Registry64, Policies),
        (RegistryHive.LocalMachine, RegistryView.Registry32, Wow64Policies)
    };

    /// <summary>
    /// The prefix is followed by a random suffix, so each test instance gets its own root under the
    /// system temp folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kaption-tests-").FullName;
    /// <summary>
    /// Every service a test builds is handed this logger, so its Report holds the lines those
    /// services wrote.
    /// </summary>
    private readonly AppLogger _logger = new();

    public ServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Roaming);
        Directory.CreateDirectory(Local);
        Directory.CreateDirectory(Roaming);
    }

    public void Dispose()
    {
        // Only values are deleted and the keys stay in the static store, so a later test opens an
        // empty key. A key that was never created opens as null and yields the empty array
        // instead.
        foreach (var (hive, view, path) in PolicyKeys)
        {
            using var key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path, true);
            foreach (var name in key?.GetValueNames() ?? [])
                key!.DeleteValue(name, false);
        }
        // The recursive delete also removes any backups that CleanupService wrote under Local.
        Directory.Delete(_root, true);
    }

    private string Local => Path.Combine(_root, "local");
    private string Roaming => Path.Combine(_root, "roaming");
    /// <summary>
    /// The scan tests place Chrome's profiles here, and the no-Chrome test leaves this folder
    /// absent.
    /// </summary>
    private string UserData => Path.Combine(Local, "Google", "Chrome", "User Data");

    /// <summary>
    /// CreateSubKey adds the key only when it is absent and keeps its existing values, so repeated
    /// calls add values to the same key.
    /// </summary>
    private static void SetPolicy(RegistryHive hive, RegistryView view, string path, string name, object value, RegistryValueKind kind)
    {
        using var key = RegistryKey.OpenBaseKey(hive, view).CreateSubKey(path, true);
        key.SetValue(name, value, kind);
    }

    private static RegistryKey? OpenPolicies(RegistryHive hive, RegistryView view, string path) => RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);

    /// <summary>
    /// Missing parent folders are created first, and the default text gives an empty file; the path
    /// is returned so the arrange code can keep it.
    /// </summary>
    private string WriteFile(string path, string text = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Chrome with two profiles, one extension that names the product and one that does not, a
    /// matching policy value, a matching file in Roaming and a matching folder in Local.
    /// </summary>
    private (string Extension, string CleanExtension, string File, string Folder) ArrangeChrome()
    {
        // The folder id abcdef is the id that the forcelist value below names.
        var extension = Path.Combine(UserData, "Default", "Extensions", "abcdef");
        WriteFile(Path.Combine(extension, "1.0_0", "manifest.json"), """{ "name": "Kaption.ai helper" }""");
        // This second profile's manifest doesn't mention the product, so no item should come from
        // this folder.
        var clean = Path.Combine(UserData, "Profile 2", "Extensions", "ghijkl");
        WriteFile(Path.Combine(clean, "2.1_0", "manifest.json"), """{ "name": "Other" }""");
        SetPolicy(RegistryHive.CurrentUser, RegistryView.Default, Policies, "ExtensionInstallForcelist", "abcdef;https://kaption.ai/update", RegistryValueKind.String);
        var file = WriteFile(Path.Combine(Roaming, "Vendor", "kaption.ai-cache.db"));
        var folder = Path.Combine(Local, "Kaption AI");
        WriteFile(Path.Combine(folder, "state.bin"));
        return (extension, clean, file, folder);
    }

    [Fact]
    public async Task ScanFindsExtensionPolicyFileAndFolder()
    {
        var (extension, clean, file, folder) = ArrangeChrome();

        var result = await new ChromeScanner(_logger).ScanAsync(null);

        Assert.True(result.ChromeFound);
        Assert.Contains(result.Items, x => x.Kind == ItemKind.Extension && x.Location == extension && x.Profile == "Default");
        Assert.DoesNotContain(result.Items, x => x.Location.StartsWith(clean));
        Assert.Contains(result.Items, x => x.Kind == ItemKind.Policy && x.Location == @"HKCU\" + Policies && x.RegistryValueName == "ExtensionInstallForcelist");
        Assert.Contains(result.Items, x => x.Kind == ItemKind.File && x.Location == file);
        Assert.Contains(result.Items, x => x.Kind == ItemKind.Directory && x.Location == folder);
        // There are four removable items: the extension, the policy value, the file and the
        // folder.
        Assert.Equal(4, result.RemovableCount);
        // The log line is matched exactly, including its count and Portuguese wording.
        Assert.Contains("Diagnóstico concluído: 4 item(ns) encontrado(s).", _logger.Report);
    }

    [Fact]
    public async Task ScanWithoutChromeReturnsOnlyTheNote()
    {
        // A matching file is present, yet without Chrome's user data folder the scan is expected
        // to report no items and only this one note.
        WriteFile(Path.Combine(Local, "kaption.ai.txt"));

        var result = await new ChromeScanner(_logger).ScanAsync(null);

        Assert.False(result.ChromeFound);
        Assert.Empty(result.Items);
        Assert.Equal(["Chrome não foi encontrado no local padrão."], result.Notes);
    }

    [Fact]
    public async Task RemoveDeletesConfirmedItemsAndBacksUpPolicies()
    {
        var (extension, _, file, folder) = ArrangeChrome();
        var review = WriteFile(Path.Combine(Roaming, "kaption-notes.txt"));
        // The appended item has Review confidence, and the assertions below expect it to stay on
        // disk and not be counted among the removed items.
        var items = (await new ChromeScanner(_logger).ScanAsync(null)).Items
            .Append(new DetectedItem(ItemKind.File, review, "review", Confidence.Review));

        var result = await new CleanupService(_logger).RemoveAsync(items, null);

        Assert.Empty(result.Failures);
        Assert.Equal(4, result.Removed.Count);
        Assert.False(Directory.Exists(extension));
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        Assert.True(File.Exists(review));
        using (var key = OpenPolicies(RegistryHive.CurrentUser, RegistryView.Default, Policies))
            Assert.Empty(key!.GetValueNames());
        // Exactly one backup file is expected, and it holds only the one policy value that was
        // removed.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(Local, "KaptionCleaner", "Backups"), "backup-*.json"));
        var entry = Assert.Single(JsonSerializer.Deserialize<List<CleanupService.BackupEntry>>(File.ReadAllText(backup))!);
        Assert.Equal(("ExtensionInstallForcelist", "abcdef;https://kaption.ai/update"), (entry.Name, entry.StringValue));
    }

    [Fact]
    public async Task RemoveReportsAMissingPolicyKeyAsAFailureAndGoesOn()
    {
        var file = WriteFile(Path.Combine(Roaming, "kaption.ai.log"));
        // This key is never created, so the service finds nothing to open.
        var missing = new DetectedItem(ItemKind.Policy, @"HKLM\Software\Policies\Missing", "policy", Confidence.Confirmed, RegistryValueName: "Kaption.ai");
        var fileItem = new DetectedItem(ItemKind.File, file, "file", Confidence.Confirmed);
        // The key is there, but its value went away after the scan.
        SetPolicy(RegistryHive.CurrentUser, RegistryView.Default, Policies, "Other", "x", RegistryValueKind.String);
        var gone = new DetectedItem(ItemKind.Policy, @"HKCU\" + Policies, "policy", Confidence.Confirmed, RegistryValueName: "Kaption.ai");

        var result = await new CleanupService(_logger).RemoveAsync([missing, gone, fileItem], null);

        // Only the missing key counts as a failure. A value already gone from an existing key
        // still counts as removed, and the file after the failure is deleted too.
        var failure = Assert.Single(result.Failures);
        Assert.Equal((missing, "Chave de política não encontrada."), (failure.Item, failure.Message));
        Assert.Equal([gone, fileItem], result.Removed);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task RestoreBringsBackTheLatestBackupInItsHiveViewAndKind()
    {
        var cleanup = new CleanupService(_logger);
        // No backup exists before any removal, so nothing is restored and the count is zero.
        Assert.Equal(0, await cleanup.RestoreLatestPolicyBackupAsync());
        ArrangeChrome();
        // These DWord and QWord values sit in the two machine views, and their names mention the
        // product so the scan picks them up.
        SetPolicy(RegistryHive.LocalMachine, RegistryView.Registry32, Wow64Policies, "Kaption.ai Enabled", 1, RegistryValueKind.DWord);
        SetPolicy(RegistryHive.LocalMachine, RegistryView.Registry64, Policies, "Kaption AI Size", 5_000_000_000L, RegistryValueKind.QWord);
        await cleanup.RemoveAsync((await new ChromeScanner(_logger).ScanAsync(null)).Items, null);

        // Three values come back, one per policy key, each with its original kind. 5,000,000,000
        // is above Int32.MaxValue, so it only round-trips as a long.
        Assert.Equal(3, await cleanup.RestoreLatestPolicyBackupAsync());

        using var user = OpenPolicies(RegistryHive.CurrentUser, RegistryView.Default, Policies);
        Assert.Equal(("abcdef;https://kaption.ai/update", RegistryValueKind.String), (user!.GetValue("ExtensionInstallForcelist"), user.GetValueKind("ExtensionInstallForcelist")));
        using var wow = OpenPolicies(RegistryHive.LocalMachine, RegistryView.Registry32, Wow64Policies);
        Assert.Equal((1, RegistryValueKind.DWord), (wow!.GetValue("Kaption.ai Enabled"), wow.GetValueKind("Kaption.ai Enabled")));
        using var machine = OpenPolicies(RegistryHive.LocalMachine, RegistryView.Registry64, Policies);
        Assert.Equal((5_000_000_000L, RegistryValueKind.QWord), (machine!.GetValue("Kaption AI Size"), machine.GetValueKind("Kaption AI Size")));
    }

    [Fact]
    public async Task FileScannerChecksFilesFiveLevelsDownAndNoDeeper()
    {
        // This is five nested folders below Local; a file in the fifth is expected, while the one
        // in the sixth is not.
        var fifth = Path.Combine(Local, "1", "2", "3", "4", "5");
        var found = WriteFile(Path.Combine(fifth, "kaption.ai.txt"));
        WriteFile(Path.Combine(fifth, "6", "kaption.ai.txt"));
        // This folder has a matching name at the same depth but must not appear, since the
        // expected list holds only the file.
        Directory.CreateDirectory(Path.Combine(fifth, "kaption.ai"));
        var result = new ScanResult();

        // The scanner adds into a ScanResult supplied by the caller.
        await new FileScanner(_logger).ScanAsync(result, CancellationToken.None);

        Assert.Equal([found], result.Items.Select(x => x.Location));
    }

    [Fact]
    public void EvidenceKeepsBareKaptionOutOfTheStrongMarkers()
    {
        // A bare "kaption" in any case counts as evidence but not as strong evidence, and a lone
        // space matches nothing.
        Assert.True(KaptionEvidence.Contains("My KAPTION tool"));
        Assert.False(KaptionEvidence.ContainsStrong("My KAPTION tool"));
        Assert.True(KaptionEvidence.ContainsStrong("Kaption AI"));
        Assert.False(KaptionEvidence.Contains(" "));
        // A 161-character string is cut to 157 characters plus three dots, 160 in all; at exactly
        // 160 characters it is left unchanged.
        Assert.Equal(new string('x', 157) + "...", KaptionEvidence.Shorten(new string('x', 161)));
        Assert.Equal(new string('x', 160), KaptionEvidence.Shorten(new string('x', 160)));
    }
}
