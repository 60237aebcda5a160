/*
 * Holds what a scan found: each item's kind, location and confidence, plus notes. Only confirmed
 * items count as removable.
 */
namespace KaptionCleaner.Models;

public enum ItemKind { Extension, File, Directory, Policy }
public enum Confidence { Confirmed, Review }

public sealed record DetectedItem(ItemKind Kind, string Location, string Description, Confidence Confidence, string? Profile = null, string? RegistryValueName = null)
{
    /// <summary>
    /// Review items are reported but never removed, because both RemovableCount and the cleanup
    /// filter on this.
    /// </summary>
    public bool IsRemovable => Confidence == Confidence.Confirmed;

    public override string ToString() => $"{Kind}: {Description} — {Location}";
}

public sealed class ScanResult
{
    public bool ChromeFound { get; set; }
    public List<DetectedItem> Items { get; } = new();
    public List<string> Notes { get; } = new();
    public int RemovableCount => Items.Count(x => x.IsRemovable);
    public bool HasFindings => Items.Count > 0;
}
