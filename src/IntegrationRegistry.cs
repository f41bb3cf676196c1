/*
 * Reads, writes and deletes values and keys under the current user's registry hive, describing
 * each value as an IntegrationValue record of existence, kind and data. Every IntegrationRegistry
 * method opens its own key and disposes it before returning. A missing key gives an empty or
 * absent result instead of an exception, so callers can compare a read directly with
 * IntegrationValue.Absent.
 */
namespace BrariVo;

using Microsoft.Win32;

internal sealed record IntegrationValue(bool Exists, RegistryValueKind Kind, object? Data)
{
    internal static readonly IntegrationValue Absent = new(false, RegistryValueKind.None, null);
    internal static IntegrationValue String(string value) => new(true, RegistryValueKind.String, value);
    internal static IntegrationValue Dword(int value) => new(true, RegistryValueKind.DWord, value);
    /// <summary>
    /// Compares byte[] and string[] data element by element, because default equality would compare
    /// array references. Two separate reads of the same binary or multi-string value therefore
    /// compare equal.
    /// </summary>
    public bool Equals(IntegrationValue? other) => other is not null && Exists == other.Exists && Kind == other.Kind
        && (Data is byte[] left && other.Data is byte[] right ? left.SequenceEqual(right)
        : Data is string[] leftNames && other.Data is string[] rightNames ? leftNames.SequenceEqual(rightNames)
        : Equals(Data, other.Data));
    public override int GetHashCode() => HashCode.Combine(Exists, Kind, Data);
}

internal sealed class IntegrationRegistry : IIntegrationRegistry
{
    public bool Exists(string key)
    {
        using RegistryKey? item = Registry.CurrentUser.OpenSubKey(key);
        return item is not null;
    }
    public IntegrationValue Read(string key, string name)
    {
        using RegistryKey? item = Registry.CurrentUser.OpenSubKey(key);
        // Value names are matched case-insensitively. A missing key or missing value both return
        // Absent.
        if (item is null || !item.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)) return IntegrationValue.Absent;
        // DoNotExpandEnvironmentNames keeps %VAR% text in ExpandString data, so writing a read
        // value back stores it unchanged.
        return new IntegrationValue(true, item.GetValueKind(name), item.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
    }
    public string[] Names(string key) { using RegistryKey? item = Registry.CurrentUser.OpenSubKey(key); return item?.GetValueNames() ?? []; }
    public string[] Children(string key) { using RegistryKey? item = Registry.CurrentUser.OpenSubKey(key); return item?.GetSubKeyNames() ?? []; }
    /// <summary>
    /// CreateSubKey creates any missing parent keys. Data must be non-null, so Absent cannot be
    /// written.
    /// </summary>
    public void Write(string key, string name, IntegrationValue value) { using RegistryKey item = Registry.CurrentUser.CreateSubKey(key); item.SetValue(name, value.Data!, value.Kind); }
    public void DeleteValue(string key, string name) { using RegistryKey? item = Registry.CurrentUser.OpenSubKey(key, true); item?.DeleteValue(name, false); }
    public void DeleteEmptyKey(string key)
    {
        // Deletes only when the key has no subkeys and no values. The read handle is closed before
        // the delete.
        using (RegistryKey? item = Registry.CurrentUser.OpenSubKey(key)) if (item is null || item.SubKeyCount != 0 || item.ValueCount != 0) return;
        Registry.CurrentUser.DeleteSubKey(key, false);
    }
    public void Flush()
    {
        // Flush pushes pending writes to disk for the classes tree and the application's own key.
        using (RegistryKey? classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes")) classes?.Flush();
        using RegistryKey? item = Registry.CurrentUser.OpenSubKey(@"Software\BrariVo"); item?.Flush();
    }
}
