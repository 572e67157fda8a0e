using LorveRo.Audio;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo.Tests;

/// <summary>The live engine as the window opens it: device list, output, and playback on its own clock.</summary>
public sealed class EngineTests : IDisposable
{
    readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public void The_live_engine_opens_its_default_device_and_plays_on_its_own_clock()
    {
        using var e = AudioEngine.Create();
        var (name, isDefault) = Assert.Single(e.ListDevices());
        Assert.True(isDefault);
        Assert.NotEqual(0, e.OpenOutput("Loa không có", false));
        Assert.Equal(0, e.OpenOutput(name, false));
        Assert.Equal((OutputState.Running, name), (e.Status.State, e.OutputName));

        var c = new PlayerController(e);
        string path = Wav.Write(_dir.File("a.wav"), 3);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        c.PlayItem(new Track { FilePath = path, FileName = "a.wav", Name = "a" });
        Thread.Sleep(300);
        c.Tick();
        var p = Assert.Single(c.Players);
        Assert.InRange(p.Pos, 0.15, sw.Elapsed.TotalSeconds + 0.05);   // real time moved it
        c.SeekTo(p, 2.6, false);   // clamped to half a second before the end
        Assert.Equal(2.5, p.Pos);
        Thread.Sleep(800);
        c.Tick();
        Assert.Empty(c.Players);   // and it ended by itself
        c.Shutdown();
    }
}
