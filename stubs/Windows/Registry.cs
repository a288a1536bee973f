// Stand-in for Microsoft.Win32.Registry and RegistryKey, for the tests on Linux only (never
// compiled into Squeeze). On Linux the real registry answers nothing, so this keeps an
// in-memory tree for the life of the test run, with only the members Squeeze calls.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new();
    public static readonly RegistryKey LocalMachine = new();
}

public sealed class RegistryKey : IDisposable
{
    // Key and value names are not case-sensitive, as on Windows.
    readonly Dictionary<string, RegistryKey> _keys = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string name)
    {
        var key = this;
        lock (Registry.CurrentUser)
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                if (!key._keys.TryGetValue(part, out key!)) return null;
        return key;
    }

    public RegistryKey CreateSubKey(string name)
    {
        var key = this;
        lock (Registry.CurrentUser)
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key._keys.TryGetValue(part, out var next)) key._keys[part] = next = new RegistryKey();
                key = next;
            }
        return key;
    }

    // Only the tests call this, to start a trial afresh.
    public void DeleteSubKeyTree(string name)
    {
        var parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var parent = parts.Length == 1 ? this : OpenSubKey(string.Join('\\', parts[..^1]));
        lock (Registry.CurrentUser) parent?._keys.Remove(parts[^1]);
    }

    public string[] GetSubKeyNames() { lock (Registry.CurrentUser) return [.. _keys.Keys]; }

    public object? GetValue(string name) { lock (Registry.CurrentUser) return _values.GetValueOrDefault(name); }

    public void SetValue(string name, object value) { lock (Registry.CurrentUser) _values[name] = value; }

    public void Dispose() { }
}
