using System.Runtime.CompilerServices;
using LorveRo.Licensing;

namespace LorveRo.Tests;

/// <summary>
/// AppPaths.Root reads RALBETIX_DATA once per process, so the variable is set once, before any
/// test runs, to a fresh folder; each test class then works in its own folder from <see cref="TempDir"/>.
/// </summary>
static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lorvero-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("RALBETIX_DATA", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }
}

/// <summary>A fresh folder per test class, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(TestData.Root, Guid.NewGuid().ToString("N")[..8])).FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>An in-memory licence slot.</summary>
sealed class MemSlot(string value = "") : IStoreSlot
{
    public string Value = value;
    public int Writes;
    public string Read() => Value;
    public void Write(string value) { Value = value; Writes++; }
}
