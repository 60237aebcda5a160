/*
 * Accumulates timestamped log lines in memory for the report and raises EntryAdded with each
 * formatted line.
 */
using System;
using System.Text;

namespace KaptionCleaner.Services;

public sealed class AppLogger
{
    private readonly StringBuilder _entries = new();
    public event Action<string>? EntryAdded;
    public void Log(string message)
    {
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        _entries.AppendLine(entry);
        EntryAdded?.Invoke(entry);
    }

    public string Report => _entries.ToString();
}
