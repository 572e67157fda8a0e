using System.Diagnostics;

namespace LorveRo.Tests;

/// <summary>Short test files: 16-bit stereo WAV (silence then a tone) and videos made with ffmpeg.</summary>
static class Wav
{
    public const int Rate = 48000;

    /// <summary>Writes <paramref name="silenceS"/> of silence then <paramref name="toneS"/> of a 997 Hz sine at amplitude <paramref name="amp"/>.</summary>
    public static string Write(string path, double toneS, double silenceS = 0, double amp = 0.5)
    {
        int head = (int)(silenceS * Rate), n = head + (int)(toneS * Rate);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + n * 4); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(Rate); w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(n * 4);
        for (int i = 0; i < n; i++)
        {
            short s = i < head ? (short)0 : (short)Math.Round(amp * 32767 * Math.Sin(2 * Math.PI * 997 * (i - head) / Rate));
            w.Write(s); w.Write(s);
        }
        return path;
    }

    /// <summary>A one-second video; with <paramref name="sound"/> it carries a sine track.</summary>
    public static string Video(string path, bool sound) => Ffmpeg(path, "-f lavfi -i color=c=blue:s=64x64:d=1 "
        + (sound ? "-f lavfi -i sine=frequency=440:duration=1 -c:a aac -shortest " : "") + "-c:v libx264 -pix_fmt yuv420p");

    /// <summary>Runs ffmpeg with <paramref name="args"/> (split at spaces), then <paramref name="more"/> as they are, then the output <paramref name="path"/>.</summary>
    public static string Ffmpeg(string path, string args, params string[] more)
    {
        var si = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in $"-v error -y {args}".Split(' ').Concat(more).Append(path)) si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }
}
