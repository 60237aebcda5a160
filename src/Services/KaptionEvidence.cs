/*
 * Case-insensitive substring tests. Both scanners use ContainsStrong, which ignores bare
 * "kaption". Shorten caps text at 160 characters, so a 200-character value becomes 157 characters
 * plus "...".
 */
namespace KaptionCleaner.Services;

internal static class KaptionEvidence
{
    private static readonly string[] Markers = { "kaption.ai", "kaption ai", "kaption" };
    private static readonly string[] StrongMarkers = { "kaption.ai", "kaption ai" };
    public static bool Contains(string? value) => !string.IsNullOrWhiteSpace(value) && Markers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase));
    public static bool ContainsStrong(string? value) => !string.IsNullOrWhiteSpace(value) && StrongMarkers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase));
    public static string Shorten(string text) => text.Length > 160 ? text[..157] + "..." : text;
}
