/*
 * Drives the window: a scan reads Chrome profiles, policies and files into a ScanResult and lists
 * each finding, while removal reruns that scan, keeps only removable items, asks for confirmation
 * and sometimes elevation, then hands them to CleanupService and lists what was removed or failed.
 * _lastScan holds the latest successful scan, _english picks between Portuguese and English text
 * through T, and the single _logger gathers events from every scan, cleanup and restore for the
 * report dialog. SetBusy brackets each long operation, disabling both action buttons while it runs
 * and restoring them in finally.
 */
using System;
using System.Linq;
using System.Windows;
using KaptionCleaner.Models;
using KaptionCleaner.Services;

namespace KaptionCleaner;

public partial class MainWindow
{
    private readonly AppLogger _logger = new();
    /// <summary>
    /// Null until the first scan succeeds. A failed scan leaves the earlier value, because its
    /// fallback ScanResult is returned without being stored.
    /// </summary>
    private ScanResult? _lastScan;
    private bool _english;

    public MainWindow()
    {
        InitializeComponent();
        _logger.Log("Kaption.ai Cleaner iniciado.");
        ApplyLanguage();
    }

    /// <summary>
    /// Every user-facing string passes both translations, and Portuguese is shown until the
    /// selector sets _english.
    /// </summary>
    private string T(string ptBr, string en) => _english ? en : ptBr;
    private string Status(string text) => "Status: " + text;

    private void ApplyLanguage()
    {
        Title = "Kaption.ai Cleaner";
        HeaderText.Text = "KAPTION.AI CLEANER";
        SubtitleText.Text = T("Diagnóstico e remoção segura no Google Chrome", "Safe diagnosis and removal in Google Chrome");
        ScanButton.Content = T("🔍  VERIFICAR KAPTION.AI", "🔍  SCAN KAPTION.AI");
        RemoveButton.Content = T("🧹  REMOVER KAPTION.AI", "🧹  REMOVE KAPTION.AI");
        ResultTitleText.Text = T("Resultado", "Results");
        ReportButton.Content = T("Ver relatório", "View report");
        RestoreButton.Content = T("Restaurar último backup", "Restore latest backup");
        ExitButton.Content = T("Sair", "Exit");
        LanguageLabel.Text = T("Idioma:", "Language:");
        AboutButton.Content = T("Sobre", "About");
        CreditText.Text = "Tomas Quill · v1.0.0";
        // The status is reset only while nothing has been scanned or listed. Switching language
        // after a scan keeps its result text, in the language it was written in.
        if (_lastScan == null && ResultsList.Items.Count == 0)
            StatusText.Text = Status(T("Pronto para verificar", "Ready to scan"));
    }

    private void LanguageSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before the named controls
        // exist, and IsInitialized guards that. Any tag other than "en" (case-insensitive),
        // including a missing tag, selects Portuguese.
        if (!IsInitialized || LanguageSelector.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
        { return; }
        _english = string.Equals(item.Tag?.ToString(), "en", StringComparison.OrdinalIgnoreCase);
        ApplyLanguage();
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e) => await ScanAsync();

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // Removal always starts from a fresh scan, so it acts on what is on disk now rather than
        // on an earlier _lastScan. A failed scan returns an empty ScanResult, which falls into the
        // nothing-to-remove branch.
        var scan = await ScanAsync();
        var confirmed = scan.Items.Where(x => x.IsRemovable).ToList();
        if (confirmed.Count == 0)
        {
            MessageBox.Show(T("Nenhum item confirmado relacionado ao Kaption.ai foi encontrado. Nenhuma alteração foi feita.", "No confirmed items related to Kaption.ai were found. No changes were made."), T("Nada para remover", "Nothing to remove"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only Policy items whose location begins with HKLM count as machine-wide. Other policies
        // don't trigger the elevation prompt.
        var machinePolicy = confirmed.Any(x => x.Kind == ItemKind.Policy && x.Location.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase));
        // The && chain short-circuits. The prompt appears only when the process is not elevated,
        // and the window closes only if the user agrees and RestartElevated reports success. If
        // the user declines or the restart fails, cleanup goes on in this unelevated process.
        if (machinePolicy && !ElevationService.IsElevated() && MessageBox.Show(T("Algumas políticas encontradas exigem privilégios de administrador. Deseja reiniciar a ferramenta como administrador?", "Some detected policies require administrator privileges. Restart the tool as administrator?"), T("Permissão necessária", "Permission required"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes && ElevationService.RestartElevated())
        {
            Close();
            return;
        }

        var count = confirmed.Count;
        if (MessageBox.Show(T($"Kaption.ai encontrado.\n\nForam encontrados {count} item(ns) confirmado(s).\n\nDeseja removê-los?", $"Kaption.ai found.\n\n{count} confirmed item(s) were found.\n\nRemove them?"), T("Confirmar remoção", "Confirm removal"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        { return; }

        // This text is replaced by progress reports from CleanupService as they arrive.
        SetBusy(true, T("Preparando limpeza segura...", "Preparing safe cleanup..."));
        try
        {
            // Progress<T> captures the UI synchronization context when it is constructed here.
            // Reports raised from the service's background work are therefore posted back and
            // update StatusText on the UI thread.
            var progress = new Progress<string>(x => StatusText.Text = Status(x));
            var result = await new CleanupService(_logger).RemoveAsync(confirmed, progress);
            ResultsList.Items.Clear();
            foreach (var item in result.Removed)
                ResultsList.Items.Add("✓ Removido: " + item.Description);
            foreach (var failure in result.Failures)
                ResultsList.Items.Add("⚠ Não removido: " + failure.Item.Location + " — " + failure.Message);

            StatusText.Text = Status(result.Failures.Count == 0 ? T("Limpeza concluída. Reinicie o Chrome.", "Cleanup complete. Restart Chrome.") : T("Limpeza concluída com avisos.", "Cleanup completed with warnings."));
            MessageBox.Show(result.Failures.Count == 0 ? T("Limpeza concluída. Recomendamos reiniciar o Chrome.", "Cleanup complete. We recommend restarting Chrome.") : T("A limpeza terminou, mas alguns itens não puderam ser removidos. Feche o Chrome e tente novamente.", "Cleanup finished, but some items could not be removed. Close Chrome and try again."), "Kaption.ai Cleaner", MessageBoxButton.OK, result.Failures.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // The list still shows the scan's findings, because it is cleared only after
            // RemoveAsync returns.
            _logger.Log("Erro de limpeza: " + ex.Message);
            MessageBox.Show(T("Não foi possível concluir a limpeza.\n\nMotivo: ", "Cleanup could not be completed.\n\nReason: ") + ex.Message, T("Erro", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, StatusText.Text); }
    }

    /// <summary>
    /// Clears the list, runs ChromeScanner, then adds each item through its ToString, marked ✓ if
    /// removable and ⚠ otherwise, followed by every note. It never throws to the caller: on error
    /// it reports the failure and returns an empty ScanResult.
    /// </summary>
    private async System.Threading.Tasks.Task<ScanResult> ScanAsync()
    {
        SetBusy(true, T("Iniciando diagnóstico...", "Starting diagnosis..."));
        ResultsList.Items.Clear();
        try
        {
            var progress = new Progress<string>(x => StatusText.Text = Status(x));
            _lastScan = await new ChromeScanner(_logger).ScanAsync(progress);
            if (!_lastScan.HasFindings)
                ResultsList.Items.Add(T("✓ Nenhum item relacionado ao Kaption.ai foi encontrado.", "✓ No items related to Kaption.ai were found."));
            else
                foreach (var item in _lastScan.Items)
                    ResultsList.Items.Add((item.IsRemovable ? "✓ " : "⚠ ") + item);
            // Notes, such as Chrome not being found, are listed even when there are no findings.
            foreach (var note in _lastScan.Notes)
                ResultsList.Items.Add("⚠ " + note);
            StatusText.Text = _lastScan.HasFindings ? Status(T($"{_lastScan.RemovableCount} item(ns) confirmado(s) para remoção.", $"{_lastScan.RemovableCount} confirmed item(s) available for removal.")) : Status(T("Verificação concluída — nada encontrado.", "Scan complete — nothing found."));
            return _lastScan;
        }
        catch (Exception ex)
        {
            _logger.Log("Erro de diagnóstico: " + ex.Message);
            StatusText.Text = Status(T("Não foi possível concluir a verificação.", "The scan could not be completed."));
            MessageBox.Show(T("O diagnóstico encontrou um erro: ", "The diagnosis encountered an error: ") + ex.Message, T("Erro", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return new ScanResult();
        }
        finally
        {
            // Passing StatusText.Text keeps the final status set in try or catch. It already
            // starts with "Status:", so SetBusy does not prefix it again.
            SetBusy(false, StatusText.Text);
        }
    }

    /// <summary>
    /// status may arrive with or without the prefix, and the ordinal StartsWith check stops it
    /// doubling. For example, "Status: Ready" is kept as is, while "Ready" becomes "Status: Ready".
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        ScanButton.IsEnabled = !busy;
        RemoveButton.IsEnabled = !busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
        StatusText.Text = status.StartsWith("Status:", StringComparison.Ordinal) ? status : Status(status);
    }

    private void ReportButton_Click(object sender, RoutedEventArgs e)
    {
        // Shows the whole accumulated log, meaning every entry since the window opened.
        MessageBox.Show(string.IsNullOrWhiteSpace(_logger.Report) ? T("Nenhum evento registrado.", "No events recorded.") : _logger.Report, T("Relatório", "Report"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Restore does not depend on any scan. The dialog treats a returned count of zero as no policy
    /// backup existing.
    /// </summary>
    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(T("Restaurar os valores de política do backup mais recente?", "Restore policy values from the latest backup?"), T("Restaurar backup", "Restore backup"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        { return; }
        try
        {
            var count = await new CleanupService(_logger).RestoreLatestPolicyBackupAsync();
            MessageBox.Show(count == 0 ? T("Não há backup de políticas para restaurar.", "There is no policy backup to restore.") : T($"{count} valor(es) de política restaurado(s).", $"{count} policy value(s) restored."), T("Restaurar backup", "Restore backup"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Não foi possível restaurar o backup.\n\nMotivo: ", "The backup could not be restored.\n\nReason: ") + ex.Message, T("Erro", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e) => Close();

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(T(
            "Kaption.ai Cleaner\n\nVersão 1.0.0\n\nFerramenta para diagnóstico e remoção de componentes relacionados ao Kaption.ai no Google Chrome.\n\nDesenvolvido por\nTomas Quill\n\n© 2026 Tomas Quill",
            "Kaption.ai Cleaner\n\nVersion 1.0.0\n\nTool for diagnosing and removing components related to Kaption.ai in Google Chrome.\n\nDeveloped by\nTomas Quill\n\n© 2026 Tomas Quill"),
            T("Sobre", "About"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
