/*
 * Looks for evidence in the local Chrome installation. It checks the default User Data folder
 * under LocalApplicationData, reads each extension manifest in the Default and "Profile " folders,
 * then passes the same ScanResult to PolicyScanner and FileScanner in turn. Items, notes and
 * ChromeFound all accumulate in that shared result, and the logger records each stage.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using KaptionCleaner.Models;

namespace KaptionCleaner.Services;

public sealed class ChromeScanner
{
    private readonly AppLogger _logger;

    public ChromeScanner(AppLogger logger) => _logger = logger;

    public async Task<ScanResult> ScanAsync(IProgress<string>? progress, System.Threading.CancellationToken cancellationToken = default)
    {
        var result = new ScanResult();
        // Only this per-user default path is checked, so a Chrome installed elsewhere is reported
        // as not found.
        var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
        progress?.Report("Verificando Chrome...");
        if (!Directory.Exists(userData))
        {
            _logger.Log("Chrome não foi encontrado no local padrão.");
            result.Notes.Add("Chrome não foi encontrado no local padrão.");
            // Returning here also skips the policy and file scans, leaving ChromeFound false and a
            // single note.
            return result;
        }

        result.ChromeFound = true;
        _logger.Log("Chrome detectado.");
        progress?.Report("Verificando extensões...");
        // Only folders named Default or starting with "Profile " count as profiles. Others, such
        // as "System Profile", fail both tests and are skipped.
        foreach (var profile in Directory.EnumerateDirectories(userData).Where(p => Path.GetFileName(p).Equals("Default", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(p).StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ScanExtensionsAsync(profile, result, cancellationToken);
        }

        progress?.Report("Verificando políticas...");
        await new PolicyScanner(_logger).ScanAsync(result, cancellationToken);
        progress?.Report("Verificando arquivos relacionados...");
        await new FileScanner(_logger).ScanAsync(result, cancellationToken);
        progress?.Report("Finalizando diagnóstico...");
        _logger.Log($"Diagnóstico concluído: {result.Items.Count} item(ns) encontrado(s).");
        return result;
    }

    private async Task ScanExtensionsAsync(string profile, ScanResult result, System.Threading.CancellationToken token)
    {
        var extensions = Path.Combine(profile, "Extensions");
        if (!Directory.Exists(extensions)) { return; }
        _logger.Log("Verificando perfil " + Path.GetFileName(profile) + ".");
        // The search is recursive, so a manifest.json at any depth under Extensions is read,
        // normally one per version folder of each extension.
        foreach (var manifest in Directory.EnumerateFiles(extensions, "manifest.json", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var json = await File.ReadAllTextAsync(manifest, token);
                // The raw manifest text is matched as is, and the JSON is never parsed.
                if (!KaptionEvidence.Contains(json)) { continue; }
                var manifestFolder = Path.GetDirectoryName(manifest);
                // The parent of the version folder is the extension's id folder. Removing that path
                // takes every installed version at once, so it is added only once.
                var extensionFolder = Directory.GetParent(manifestFolder!)?.FullName ?? manifestFolder;
                // Compares with plain string equality against every item gathered so far.
                if (result.Items.Any(x => x.Location == extensionFolder)) { continue; }
                result.Items.Add(new DetectedItem(ItemKind.Extension, extensionFolder!, "Manifesto de extensão contém referência explícita ao Kaption.ai.", Confidence.Confirmed, Path.GetFileName(profile)));
                _logger.Log("Extensão confirmada em " + Path.GetFileName(profile) + ".");
            }
            catch (UnauthorizedAccessException)
            {
                // An unreadable manifest is logged and skipped, so the scan continues with the
                // rest. Cancellation still ends the scan, because OperationCanceledException is
                // not caught here.
                _logger.Log("Uma extensão não pôde ser lida por falta de permissão.");
            }
            catch (IOException)
            {
                _logger.Log("Uma extensão estava em uso durante a verificação.");
            }
        }
    }
}
