// Stand-in for the Windows registry, which Linux lacks: an in-memory RegistryKey with only the members
// that the services call. Keys are kept apart by hive, view and path; key paths and value names are
// compared ignoring case, as on Windows. The tests compile it in place of the framework's class.
namespace Microsoft.Win32;

public sealed class RegistryKey : IDisposable
{
    private static readonly Dictionary<string, Dictionary<string, (object Value, RegistryValueKind Kind)>> Keys = new(StringComparer.OrdinalIgnoreCase);

    private readonly RegistryHive _hive;
    private readonly RegistryView _view;
    private readonly string _path;
    private readonly bool _writable;

    private RegistryKey(RegistryHive hive, RegistryView view, string path, bool writable)
    {
        _hive = hive;
        _view = view;
        _path = path;
        _writable = writable;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new(hKey, view, "", false);

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = new RegistryKey(_hive, _view, Combine(name), writable);
        lock (Keys) return Keys.ContainsKey(key.Id) ? key : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var key = new RegistryKey(_hive, _view, Combine(subkey), writable);
        lock (Keys) Keys.TryAdd(key.Id, new(StringComparer.OrdinalIgnoreCase));
        return key;
    }

    public string[] GetValueNames()
    {
        lock (Keys) return Values.Keys.ToArray();
    }

    public object? GetValue(string? name) => GetValue(name, null, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
    {
        lock (Keys)
        {
            if (!Values.TryGetValue(name ?? "", out var entry)) return defaultValue;
            // Like Windows, an ExpandString value has its %VARIABLES% expanded unless asked not to.
            return entry.Kind == RegistryValueKind.ExpandString && !options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames)
                ? Environment.ExpandEnvironmentVariables((string)entry.Value)
                : entry.Value;
        }
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        lock (Keys) return Values.TryGetValue(name ?? "", out var entry) ? entry.Kind : throw new IOException("The specified registry value does not exist.");
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Keys) Values[name ?? ""] = (value, valueKind);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Keys)
            if (!Values.Remove(name) && throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
    }

    public void Dispose() { }

    private string Id => $"{_hive}|{_view}|{_path}";

    private Dictionary<string, (object Value, RegistryValueKind Kind)> Values => Keys.TryGetValue(Id, out var values) ? values : throw new IOException("The registry key has been deleted.");

    private string Combine(string name) => _path.Length == 0 ? name : _path + "\\" + name;
}
