using Latch.Core.Configuration;
using Microsoft.Win32;

namespace Latch.Windows;

/// <summary>
/// Administrator policy from <c>HKLM\SOFTWARE\Policies\Latch</c>: every value directly under the
/// key, and every subkey as a list of its values.
/// </summary>
public sealed class RegistryPolicySource : IPolicySource
{
    private const string KeyPath = @"SOFTWARE\Policies\Latch";

    /// <summary>The policy key as it stands, or null when the machine has none.</summary>
    public PolicySnapshot? Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
        if (key is null)
        {
            return null;
        }

        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            if (key.GetValue(name) is { } value)
                values[name] = value;
        }

        var lists = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var subName in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(subName);
            if (sub is null)
                continue;
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in sub.GetValueNames())
            {
                if (sub.GetValue(name) is { } value)
                    entries[name] = value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
            lists[subName] = entries;
        }

        return new PolicySnapshot(values, lists);
    }
}
