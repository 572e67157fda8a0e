/*
 * Declares source-generated P/Invoke entry points into the native "gsaudio" library for engine and
 * output control, per-voice playback, a sample bank, and file analysis. Engine-level calls take
 * the nint handle returned by gs_engine_create or gs_engine_create_offline. Voices are addressed
 * by the int that gs_voice_create returns, and samples by the handle from gs_sample_load, which
 * gs_sample_free releases. Paths and names cross as byte arrays, and text comes back through
 * caller-supplied buffers sized by a cap argument.
 */
using System.Runtime.InteropServices;

namespace LorveRo.Audio;

/// Raw P/Invoke into the native audio library. All audio state lives in the native object.
internal static partial class Native
{
    /// <summary>
    /// The runtime resolves this bare name with the platform's usual library prefix and extension
    /// on the first call.
    /// </summary>
    private const string Dll = "gsaudio";

    [LibraryImport(Dll)] public static partial int gs_version();

    // --- engine & output (gs_api.h) ---
    [LibraryImport(Dll)] public static partial nint gs_engine_create();
    /// <summary>
    /// An offline engine is given its sample rate directly and is driven by gs_engine_render
    /// instead of an output device.
    /// </summary>
    [LibraryImport(Dll)] public static partial nint gs_engine_create_offline(int sampleRate);
    /// <summary>
    /// Ends the lifetime of a handle from either create function; the handle must not be passed to
    /// any other call afterwards.
    /// </summary>
    [LibraryImport(Dll)] public static partial void gs_engine_destroy(nint e);
    /// <summary>
    /// [Out] makes the native writes visible in the managed array after the call; frames is a frame
    /// count, not an array length.
    /// </summary>
    [LibraryImport(Dll)] public static partial void gs_engine_render(nint e, [Out] float[] output, int frames);
    [LibraryImport(Dll)] public static partial int gs_devices_refresh(nint e);
    /// <summary>
    /// Writes at most cap bytes into buf; the meaning of the int result is set by the native side.
    /// </summary>
    [LibraryImport(Dll)] public static partial int gs_device_name(nint e, int index, [Out] byte[] buf, int cap);
    [LibraryImport(Dll)] public static partial int gs_device_is_default(nint e, int index);
    /// <summary>
    /// Flags such as exclusive, on and the device-default result travel as int (0 or nonzero)
    /// because LibraryImport needs explicit marshalling for bool; a null name is allowed.
    /// </summary>
    [LibraryImport(Dll)] public static partial int gs_output_open(nint e, byte[]? name, int exclusive);
    [LibraryImport(Dll)] public static partial void gs_output_close(nint e);
    /// <summary>
    /// The native side fills the whole struct in place.
    /// </summary>
    [LibraryImport(Dll)] public static partial void gs_output_get_status(nint e, out OutputStatus s);
    [LibraryImport(Dll)] public static partial int gs_output_name(nint e, [Out] byte[] buf, int cap);
    [LibraryImport(Dll)] public static partial void gs_set_master_db(nint e, double db);
    [LibraryImport(Dll)] public static partial void gs_set_duck(nint e, int on);
    [LibraryImport(Dll)] public static partial void gs_get_meters(nint e, out float l, out float r);

    // --- voices ---
    [LibraryImport(Dll)] public static partial int gs_voice_create(nint e, byte[] path, in VoiceParams p);
    [LibraryImport(Dll)] public static partial void gs_voice_play(nint e, int v, double fadeIn);
    [LibraryImport(Dll)] public static partial void gs_voice_pause(nint e, int v);
    [LibraryImport(Dll)] public static partial void gs_voice_resume(nint e, int v, double fadeIn);
    [LibraryImport(Dll)] public static partial void gs_voice_fade_out(nint e, int v, double seconds, int curve);
    [LibraryImport(Dll)] public static partial void gs_voice_cancel_fade(nint e, int v, double seconds);
    [LibraryImport(Dll)] public static partial void gs_voice_stop(nint e, int v);
    [LibraryImport(Dll)] public static partial void gs_voice_release(nint e, int v);
    [LibraryImport(Dll)] public static partial void gs_voice_seek(nint e, int v, double seconds);
    [LibraryImport(Dll)] public static partial void gs_voice_set_loop(nint e, int v, int on);
    [LibraryImport(Dll)] public static partial void gs_voice_set_region(nint e, int v, double inS, double outS);
    [LibraryImport(Dll)] public static partial void gs_voice_set_fades(nint e, int v, double fadeIn, double fadeOut);
    [LibraryImport(Dll)] public static partial void gs_voice_set_gain_db(nint e, int v, double db);
    [LibraryImport(Dll)] public static partial void gs_voice_get_info(nint e, int v, out VoiceInfo info);
    [LibraryImport(Dll)] public static partial void gs_voice_follow(nint e, int v, int next, double atS, double xfadeS);
    [LibraryImport(Dll)] public static partial void gs_voice_unfollow(nint e, int v);

    // --- samples (SFX bank) ---
    [LibraryImport(Dll)] public static partial nint gs_sample_load(nint e, byte[] path, double maxSeconds, out double durationS);
    [LibraryImport(Dll)] public static partial void gs_sample_free(nint s);
    [LibraryImport(Dll)] public static partial int gs_sample_play(nint e, nint s, double gainDb);

    // --- analysis / tags / extract (gs_analysis.h, gs_tags.h, gs_extract.h, gs_project.h) ---
    [LibraryImport(Dll)] public static partial int gs_analyze_file(byte[] path, out AnalysisResult r, [Out] float[]? wave, int points, nint cancel);
    [LibraryImport(Dll)] public static partial int gs_read_title(byte[] path, [Out] byte[] buf, int cap);
    [LibraryImport(Dll)] public static partial int gs_extract_audio(byte[] src, byte[] dst);
}
