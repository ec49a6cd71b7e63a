// STAND-IN for the Windows registry (Microsoft.Win32.Registry / RegistryKey), compiled into the
// .NET projects that read the registry only when they are built off Windows, where the real API
// throws. It holds just the members Latch calls. The registry is a JSON file whose path the
// LATCH_REGISTRY environment variable gives: objects are keys, anything else is a value (a string
// is REG_SZ, a whole number REG_DWORD, an array of strings REG_MULTI_SZ), and the top level holds
// the hives, "HKEY_LOCAL_MACHINE" and "HKEY_CURRENT_USER". The file is read again every time a
// hive is opened, so an edit is seen by the next read. Names compare ignoring case, as in Windows.
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

internal static class Registry
{
    public const string PathVariable = "LATCH_REGISTRY";

    public static RegistryKey LocalMachine => RegistryKey.OpenHive("HKEY_LOCAL_MACHINE");

    public static RegistryKey CurrentUser => RegistryKey.OpenHive("HKEY_CURRENT_USER");
}

internal sealed class RegistryKey : IDisposable
{
    private readonly JsonObject _node;

    private RegistryKey(JsonObject node) => _node = node;

    internal static RegistryKey OpenHive(string hive)
    {
        var path = Environment.GetEnvironmentVariable(Registry.PathVariable);
        var root = !string.IsNullOrEmpty(path) && File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            : null;
        return new RegistryKey(Child(root, hive) ?? new JsonObject());
    }

    public RegistryKey? OpenSubKey(string name)
    {
        var node = _node;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Child(node, part) is not { } child)
                return null;
            node = child;
        }
        return new RegistryKey(node);
    }

    public object? GetValue(string name) => Member(name) switch
    {
        JsonValue v when v.TryGetValue(out string? text) => text,
        JsonValue v when v.TryGetValue(out int dword) => dword,
        JsonValue v when v.TryGetValue(out long qword) => qword,
        JsonArray list => list.Select(item => item?.ToString() ?? string.Empty).ToArray(),
        _ => null,
    };

    public string[] GetValueNames() => _node.Where(p => p.Value is not JsonObject).Select(p => p.Key).ToArray();

    public string[] GetSubKeyNames() => _node.Where(p => p.Value is JsonObject).Select(p => p.Key).ToArray();

    public void Dispose()
    {
    }

    private JsonNode? Member(string name) =>
        _node.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private static JsonObject? Child(JsonObject? node, string name) =>
        node?.FirstOrDefault(p => p.Value is JsonObject && string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
}
