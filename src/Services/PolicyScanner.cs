/*
 * Reads Chrome policy values from the per-user key and both machine registry views. It reports a
 * confirmed Policy item for each value whose name or text contains a strong marker. Each location
 * is the label plus the subkey path. The value name is kept so that only that value is deleted
 * later. Access errors become notes instead of failing the scan.
 */
using System.Security;
using Microsoft.Win32;
using KaptionCleaner.Models;

namespace KaptionCleaner.Services;

public sealed class PolicyScanner
{
    private readonly AppLogger _logger;
    public PolicyScanner(AppLogger logger) => _logger = logger;

    /// <summary>
    /// Labels must match the prefixes ParsePolicyLocation checks. The third path already contains
    /// WOW6432Node and is opened in the 32-bit view.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View, string Path, string Label)[] Locations =
    {
        (RegistryHive.CurrentUser,  RegistryView.Default,  @"Software\Policies\Google\Chrome", "HKCU"),
        (RegistryHive.LocalMachine, RegistryView.Registry64, @"Software\Policies\Google\Chrome", "HKLM"),
        (RegistryHive.LocalMachine, RegistryView.Registry32, @"Software\WOW6432Node\Policies\Google\Chrome", @"HKLM/WOW6432Node")
    };

    public Task ScanAsync(ScanResult result, CancellationToken token) => Task.Run(() =>
    {
        foreach (var location in Locations)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var root = RegistryKey.OpenBaseKey(location.Hive, location.View);
                using var key = root.OpenSubKey(location.Path);
                if (key is null) continue;
                foreach (var name in key.GetValueNames())
                {
                    // Non-string values are matched by their ToString form, so a multi-string
                    // value appears as its type name, not its contents.
                    var value = key.GetValue(name)?.ToString() ?? string.Empty;
                    if (KaptionEvidence.ContainsStrong(name) || KaptionEvidence.ContainsStrong(value))
                    {
                        result.Items.Add(new DetectedItem(ItemKind.Policy, $"{location.Label}\\{location.Path}",
                            "Valor de política '" + name + "' contém referência explícita ao Kaption.ai: " + KaptionEvidence.Shorten(value),
                            Confidence.Confirmed, RegistryValueName: name));
                        _logger.Log($"Política relacionada encontrada em {location.Label}.");
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                result.Notes.Add($"Não foi possível ler políticas em {location.Label} sem elevação.");
                _logger.Log($"Acesso negado ao verificar políticas em {location.Label}.");
            }
            catch (SecurityException)
            {
                result.Notes.Add($"Não foi possível ler políticas em {location.Label} sem elevação.");
            }
        }
    }, token);
}
