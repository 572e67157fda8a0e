/*
 * Drives PlayerController against an offline AudioEngine that produces sound only when the test
 * calls Render, using generated WAV tones in a temporary folder. Every test depends on Run: render
 * 20 ms, move the clock forward 20 ms, call Tick, and record the peak sample. Positions and fades
 * therefore advance only as far as the test has rendered. The controller reads time only through
 * the clock delegate, so a test gets past the one-second GO lock by adding 1000 ms. Toasts raised
 * by the controller are collected so their messages can be checked.
 */
using LorveRo.Audio;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo.Tests;

/// <summary>
/// PlayerController on an offline stand-in engine: the test renders the mix in 20 ms blocks and
/// ticks the controller between them, as the window's timer does, on a clock it moves itself.
/// </summary>
public sealed class PlaybackTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly AudioEngine _engine = AudioEngine.CreateOffline(Wav.Rate);
    readonly PlayerController C;
    /// <summary>
    /// Milliseconds passed to the controller through its clock delegate; only Run and the tests
    /// change it.
    /// </summary>
    double _clock = 10_000;   // ms
    readonly List<(string Msg, ToastKind Kind)> _toasts = [];

    public PlaybackTests()
    {
        C = new PlayerController(_engine, () => _clock);
        C.Toast += (m, k) => _toasts.Add((m, k));
    }

    public void Dispose()
    {
        C.Shutdown();
        // FX samples loaded through the engine by LoadFx are freed before the engine itself is
        // disposed.
        foreach (var f in C.Fx) if (f.Sample != 0) _engine.FreeSample(f.Sample);
        _engine.Dispose();
        _dir.Dispose();
    }

    /// <summary>Renders <paramref name="seconds"/> of the mix, ticking after each block; returns the output's peak.</summary>
    float Run(double seconds)
    {
        // Wav.Rate / 50 frames is 20 ms; the buffer holds two floats per frame.
        const int block = Wav.Rate / 50;
        var buf = new float[block * 2];
        float peak = 0;
        // Block count is seconds times 50, rounded: 0.5 s gives 25 blocks and moves the clock 500
        // ms.
        for (int n = (int)Math.Round(seconds * 50); n > 0; n--)
        {
            _engine.Render(buf, block);
            _clock += 20;
            C.Tick();
            // The peak is the largest absolute sample across the whole buffer, so a 0.5-amplitude
            // tone at unity gain reads close to 0.5.
            foreach (var s in buf) peak = Math.Max(peak, Math.Abs(s));
        }
        return peak;
    }

    Track Tone(string name, double seconds, double amp = 0.5)
    {
        string path = Wav.Write(_dir.File(name + ".wav"), seconds, amp: amp);
        return new Track { FilePath = path, FileName = name + ".wav", Name = name };
    }

    [Fact]
    public void Go_plays_the_next_queued_track_and_moves_the_marker()
    {
        Track a = Tone("a", 3), b = Tone("b", 3);
        C.ReplaceQueue([a, b]);
        int denied = 0;
        C.GoDenied += () => denied++;

        C.Go();
        Assert.Same(a, Assert.Single(C.Players).Item);
        Assert.Same(a, C.QueueAt);
        // At unity gain the peak equals the tone's 0.5 amplitude, and the position equals the time
        // rendered.
        Assert.InRange(Run(0.5), 0.48f, 0.52f);
        Assert.InRange(C.Players[0].Pos, 0.48, 0.52);

        C.Go();   // inside the one-second lock
        Assert.Equal(1, denied);
        // Moving the clock past the lock lets the next Go through.
        _clock += 1000;
        C.Go();
        Assert.Same(b, C.QueueAt);
        Assert.Same(a, C.LastCut!.Item);   // the hard cut left the undo on a
        Run(0.1);
        Assert.Same(b, Assert.Single(C.Players).Item);
        Assert.Equal([a, b], C.History);
    }

    [Fact]
    public void A_crossfade_follow_hands_over_to_the_next_track_at_the_out_point()
    {
        Track a = Tone("a", 4), b = Tone("b", 3);
        // With an out point of 2.5 and a 1 s crossfade, b should start at 1.5 s.
        a.OutP = 2.5;
        C.Xfade = 1;
        C.ReplaceQueue([a, b]);
        C.Go();

        Run(1.4);
        Assert.Single(C.Players);
        Run(0.2);   // b came in at 2.5 - 1
        Assert.Equal(2, C.Players.Count);
        // The outgoing player is still present but is fading because it was replaced.
        Assert.Equal(FadeReason.Replace, C.Players[0].Fade);
        var nb = C.ActiveP()!;
        Assert.Same(b, nb.Item);
        // After 1.6 s in total, b has played about 0.1 s since the handover at 1.5.
        Assert.InRange(nb.Pos, 0.06, 0.14);
        Assert.Same(b, C.QueueAt);
        Assert.Equal([a, b], C.History);
        Run(1.0);   // a has faded out by its out point
        Assert.Same(b, Assert.Single(C.Players).Item);
    }

    [Fact]
    public void A_crossfade_longer_than_half_the_track_is_capped_and_ends_by_the_out_point()
    {
        Track a = Tone("a", 3), b = Tone("b", 3);
        // A 3 s track with a 2 s crossfade: the cross is capped at half the track, 1.5 s.
        a.Dur = 3;
        C.Xfade = 2;
        C.ReplaceQueue([a, b]);
        C.Go();

        Run(2.96);   // cross 1.5: b came in at 1.5 and both fades end at 3
        Assert.Equal(2, C.Players.Count);
        // At 2.96 s, 0.04 s before both fades end, a must be nearly silent and b nearly at full
        // gain.
        Assert.True(C.Players[0].Gain < 0.05, $"a still at {C.Players[0].Gain}");
        Assert.True(C.ActiveP()!.Gain > 0.95, $"b only at {C.ActiveP()!.Gain}");
    }

    [Fact]
    public void Looping_holds_the_track_and_turning_it_off_lets_the_follow_take_the_next()
    {
        Track a = Tone("a", 1), b = Tone("b", 3);
        C.ReplaceQueue([a, b]);
        C.Go();
        Run(0.1);   // the follow into b is armed
        C.ToggleLoop();
        Assert.True(C.ActiveP()!.LoopOn);

        Run(2.4);
        var p = Assert.Single(C.Players);
        Assert.InRange(p.Pos, 0.45, 0.55);   // 2.5 s into a 1 s loop

        // With the loop off, the armed follow fires at the end of a within the next second.
        C.ToggleLoop();
        Run(1.0);
        Assert.Same(b, C.ActiveP()!.Item);
        Assert.DoesNotContain(C.Players, x => ReferenceEquals(x.Item, a));
    }

    [Fact]
    public void Without_loop_GO_stops_after_the_last_track_and_remove_played_sends_played_tracks_to_the_back()
    {
        Track a = Tone("a", 1), b = Tone("b", 1);
        // Without queue looping, nothing follows b, and a later Go reports that the queue has run
        // out.
        C.LoopQueue = false;
        C.ReplaceQueue([a, b]);
        C.Go();
        Run(2.2);   // a, b on the follow, then nothing
        Assert.Empty(C.Players);
        Assert.Equal([a, b], C.History);
        _clock += 1000;
        C.Go();
        Assert.Empty(C.Players);
        Assert.StartsWith("Đã phát hết hàng chờ", _toasts[^1].Msg);

        // Looping with remove-played on: the walked tracks and each played one go to the back.
        C.LoopQueue = true;
        C.SetRemovePlayed(true);
        _clock += 1000;
        C.Go();
        Assert.Same(a, C.ActiveP()!.Item);
        // a was played again and moved to the back, behind b.
        Assert.Equal([b, a], C.Queue);
    }

    [Fact]
    public void Fade_out_ends_the_voice_and_ResumeCut_brings_it_back_from_where_it_stopped()
    {
        var a = Tone("a", 5);
        C.FadeLen = 0.5;
        C.ReplaceQueue([a]);
        C.Go();
        Run(1.0);

        C.FadeOutCurrent();
        Assert.Equal(FadeReason.User, C.Players[0].Fade);
        // The undo records where the fade began, about 1.0 s into the track.
        Assert.InRange(C.LastCut!.Pos, 0.98, 1.02);
        // 0.7 s is longer than the 0.5 s fade, so the voice has ended.
        Run(0.7);
        Assert.Empty(C.Players);
        Assert.Equal(0, Run(0.1));

        C.ResumeCut();
        var p = Assert.Single(C.Players);
        Assert.Null(C.LastCut);
        Run(0.5);
        // Playback resumed at 1.0 s and then advanced 0.5 s.
        Assert.InRange(p.Pos, 1.48, 1.52);
        Assert.True(p.Gain is > 0 and < 1);   // still coming up over its 1 s fade-in
    }

    [Fact]
    public void Cancelling_a_user_fade_brings_the_track_back_up()
    {
        C.FadeLen = 1;
        C.PlayItem(Tone("a", 5));
        Run(0.5);
        C.FadeOutCurrent();
        Run(0.4);
        // Cancelled 0.4 s into a 1 s fade; the next 1.5 s is enough for the gain to recover, and a
        // peak near 0.5 shows it is back at unity.
        C.CancelUserFade();
        Run(1.5);
        var p = Assert.Single(C.Players);
        Assert.False(p.Fading);
        Assert.InRange(Run(0.2), 0.48f, 0.52f);
    }

    [Fact]
    public void StopNow_and_Panic_silence_everything_and_keep_the_undo_on_what_was_playing()
    {
        Track a = Tone("a", 5), b = Tone("b", 5);
        C.ReplaceQueue([a, b]);
        C.Go();
        Run(0.5);
        // The voice handle is kept so the test can check, after StopNow, that the engine released
        // it.
        int cut = C.Players[0].Voice;
        C.StopNow();
        Assert.Empty(C.Players);
        Assert.Same(a, C.LastCut!.Item);
        Assert.InRange(C.LastCut.Pos, 0.48, 0.52);
        Assert.Equal(0, Run(0.1));
        Assert.Equal(VoiceState.Invalid, _engine.GetInfo(cut).State);   // drained, then released

        _clock += 1000;
        C.Go();
        LoadFx(0, 2);
        C.PlayFx(0);
        C.ToggleDuck();
        // The output is clearly not silent before Panic, so the silence afterwards shows that
        // Panic stopped the track, the pad and the duck.
        Assert.True(Run(0.3) > 0.3f);
        C.Panic();
        Assert.Empty(C.Players);
        Assert.Equal(0, C.Fx[0].Voice);
        Assert.False(C.DuckOn);
        // After the earlier Go, b was the track playing, so Panic leaves the undo on b.
        Assert.Same(b, C.LastCut!.Item);
        Assert.Equal(0, Run(0.1));
    }

    [Fact]
    public void SeekTo_stops_half_a_second_before_the_end_and_plays_on_from_there()
    {
        C.PlayItem(Tone("a", 3));
        Run(0.1);
        var p = Assert.Single(C.Players);
        // A seek to 2.6 s in a 3 s track stops at 2.5, half a second before the end.
        C.SeekTo(p, 2.6, false);
        Assert.Equal(2.5, p.Pos);
        Run(0.6);
        Assert.Empty(C.Players);   // it ended by itself
    }

    [Fact]
    public void TogglePause_holds_the_position_in_silence_and_resumes_from_it()
    {
        C.PlayItem(Tone("a", 3));
        Run(0.5);
        C.TogglePause();
        var p = Assert.Single(C.Players);
        Assert.True(p.Paused);
        // The first 0.1 s after pausing is not measured; the following 0.4 s must be completely
        // silent.
        Run(0.1);
        Assert.Equal(0, Run(0.4));
        Assert.InRange(p.Pos, 0.45, 0.55);

        C.TogglePause();
        Assert.False(p.Paused);
        Run(0.5);
        Assert.InRange(p.Pos, 0.95, 1.05);
    }

    [Fact]
    public void ToggleDuck_lowers_the_mix_by_12_dB_and_back()
    {
        C.PlayItem(Tone("a", 3));
        Run(0.2);
        float full = Run(0.2);
        C.ToggleDuck();
        Assert.True(C.DuckOn);
        Run(0.5);
        // 20·log10 of the peak ratio gives the change in dB, which must be 12 ± 0.5 down; a 0.5
        // peak drops to about 0.126.
        Assert.InRange(20 * Math.Log10(Run(0.2) / full), -12.5, -11.5);
        C.ToggleDuck();
        Run(0.5);
        Assert.InRange(Run(0.2), full * 0.97f, full * 1.03f);
    }

    [Fact]
    public async Task LoudGain_lifts_an_analysed_quiet_track_toward_minus_16_LUFS()
    {
        AppPaths.Ensure();
        using var store = LibraryStore.Open(_dir.File("kho.db"));
        using var lib = new MusicLibrary(store, null);
        // Imports a quiet tone at amplitude 0.1; Added must hold exactly that one track.
        var t = Assert.Single((await lib.ImportAsync([Wav.Write(_dir.File("nho.wav"), 3, amp: 0.1)])).Added);
        await ImportTests.Analysed(lib);

        double g = C.LoudGain(t);
        Assert.Equal(4, g, 0.5);   // -20 LUFS lifted to -16
        C.PlayItem(t);
        Run(0.2);
        // The played peak is 0.1 raised by g dB: 4 dB gives 0.1 × 1.585 ≈ 0.158.
        Assert.Equal(0.1 * Math.Pow(10, g / 20), Run(0.2), 0.005);
        // With auto loudness off, the peak falls back to the raw 0.1.
        C.SetAutoLoud(false);
        Run(0.1);
        Assert.Equal(0.1, Run(0.2), 0.005);
    }

    void LoadFx(int i, double seconds)
    {
        var f = C.Fx[i];
        f.FilePath = Wav.Write(_dir.File($"fx{i}.wav"), seconds, amp: 0.3);
        f.Name = "fx" + i;
        // The duration reported by the engine is stored on the pad and checked against the
        // requested length.
        f.Sample = _engine.LoadSample(f.FilePath, 600, out double dur);
        f.Dur = dur;
        Assert.Equal(seconds, dur, 0.01);
    }

    [Fact]
    public void An_FX_pad_plays_its_sample_until_stopped_or_its_end_and_another_pad_cuts_it()
    {
        LoadFx(0, 0.5);
        LoadFx(1, 2);
        var f = C.Fx[0];

        C.PlayFx(0);
        Assert.NotEqual(0, f.Voice);
        // The pad's 0.3 amplitude shows up directly as the output peak.
        Assert.InRange(Run(0.2), 0.28f, 0.32f);
        Assert.InRange(f.Pos, 0.18, 0.22);
        Run(0.4);   // past its end
        // The pad's voice ends by itself after its 0.5 s, which sets Voice back to 0.
        Assert.Equal(0, f.Voice);

        C.PlayFx(0);
        C.PlayFx(1);   // FxFade 0: the other pad stops at once
        Assert.Equal(0, f.Voice);
        Assert.NotEqual(0, C.Fx[1].Voice);
        C.StopFx(C.Fx[1]);
        Assert.Equal(0, C.Fx[1].Voice);
        Assert.Equal(0, Run(0.1));
    }

    [Fact]
    public void A_file_the_engine_cannot_decode_is_marked_missing_when_prepared_and_ends_its_player_when_played()
    {
        var a = Tone("a", 3);
        // 8,500 bytes of text with a .wav name, which the engine cannot decode.
        File.WriteAllText(_dir.File("hong.wav"), string.Concat(Enumerable.Repeat("not a sound file ", 500)));
        var bad = new Track { FilePath = _dir.File("hong.wav"), FileName = "hong.wav", Name = "hong" };
        C.ReplaceQueue([a, bad]);
        C.Go();
        Run(0.1);
        Assert.True(bad.Missing);   // the voice prepared for it reported the error

        // Cleared so the play path can be checked on its own.
        bad.Missing = false;
        C.PlayItem(bad);
        Run(0.1);
        Assert.Empty(C.Players);
        Assert.False(bad.Missing);   // the file is there, so it stays playable
        Assert.Contains(("Không phát được “hong”", ToastKind.Warn), _toasts);
    }
}
