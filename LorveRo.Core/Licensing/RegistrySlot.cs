using Microsoft.Win32;
using System.Security;

namespace LorveRo.Licensing;

/// <summary>
/// Slot trong Registry: giá trị <c>name</c> dưới HKCU\Software\CalreTo. Ngoài Windows, hoặc khi bị
/// chặn, đọc ra chuỗi rỗng và ghi bỏ qua — như slot chưa có gì.
/// </summary>
public sealed class RegistrySlot : IStoreSlot
{
    private const string KeyPath = @"Software\CalreTo";
    private readonly string _name;
    public RegistrySlot(string name) { _name = name; }

    public string Read()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key?.GetValue(_name) as string ?? "";
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return ""; }
    }

    public void Write(string value)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(_name, value);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
