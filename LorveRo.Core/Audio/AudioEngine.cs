using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace LorveRo.Audio;

/// <summary>
/// Engine âm thanh cho app — 1 object (Create) chạy phát + output; offline cho bounce.
/// </summary>
public sealed class AudioEngine : IDisposable
{
  /// <summary>
  /// Native engine handle. Zero means none or already disposed. Every wrapper passes it straight to
  /// the native call.
  /// </summary>
  private IntPtr _h;

  /// <summary>Mã lỗi: video không có tiếng, chỉ có hình (-9).</summary>
  public const int ErrNoAudio = -9;

  /// <summary>
  /// Private, so instances come only from Create or CreateOffline, and both of those reject a zero
  /// handle.
  /// </summary>
  private AudioEngine(IntPtr h)
  {
    _h = h;
  }

  /// <summary>Engine với output thiết bị.</summary>
  public static AudioEngine Create()
  {
    var h = Native.gs_engine_create();
    // The native side reports failure with a zero handle. Throwing here stops callers from holding
    // an engine that cannot play.
    if (h == 0)
      throw new InvalidOperationException("Không khởi tạo được âm thanh");
    return new AudioEngine(h);
  }

  /// <summary>Engine offline (bounce) — render file bằng gs_engine_render.</summary>
  public static AudioEngine CreateOffline(int sampleRate)
  {
    // No device output here; samples come only from Render at this rate.
    var h = Native.gs_engine_create_offline(sampleRate);
    if (h == 0)
      throw new InvalidOperationException("Không khởi tạo được âm thanh");
    return new AudioEngine(h);
  }

  /// <summary>Render <paramref name="frames"/> frames offline (interleaved stereo).</summary>
  public void Render(float[] output, int frames) => Native.gs_engine_render(_h, output, frames);

  /// <summary>Danh sách thiết bị phát (tên, mặc định).</summary>
  public IReadOnlyList<(string Name, bool Default)> ListDevices()
  {
    // Refresh first, because the count it returns is the bound for the indices queried below.
    var n = Native.gs_devices_refresh(_h);
    var list = new List<(string, bool)>(n);
    // One buffer is reused for every name, and each decode reads only its own prefix.
    var nameBuf = new byte[512];
    for (int i = 0; i < n; i++)
    {
      var len = Native.gs_device_name(_h, i, nameBuf, nameBuf.Length);
      // The reported length may exceed the buffer, so at most 511 bytes are decoded. For example,
      // a length of 600 decodes 511 bytes.
      list.Add((Encoding.UTF8.GetString(nameBuf, 0, Math.Min(len, nameBuf.Length - 1)), Native.gs_device_is_default(_h, i) != 0));
    }
    return list;
  }

  /// <summary>Mở output theo tên thiết bị; exclusive = thử chế độ exclusive.</summary>
  public int OpenOutput(string? deviceName, bool exclusive) => Native.gs_output_open(_h, ToNativeUtf8(deviceName), exclusive ? 1 : 0);

  /// <summary>Đóng output.</summary>
  public void CloseOutput() => Native.gs_output_close(_h);

  /// <summary>Trạng thái output.</summary>
  public OutputStatus Status
  {
    // The native call fills the struct, so OutputStatus field order must match its layout.
    get { Native.gs_output_get_status(_h, out var s); return s; }
  }

  /// <summary>Tên thiết bị đang mở.</summary>
  public string OutputName
  {
    get
    {
      var buf = new byte[512];
      // Same clamp as ListDevices: at most 511 bytes are decoded.
      var len = Native.gs_output_name(_h, buf, buf.Length);
      return Encoding.UTF8.GetString(buf, 0, Math.Min(len, buf.Length - 1));
    }
  }

  /// <summary>Gain chủ (dB).</summary>
  public void SetMasterDb(double db) => Native.gs_set_master_db(_h, db);

  /// <summary>Bật/tắt ducking.</summary>
  public void SetDuck(bool on) => Native.gs_set_duck(_h, on ? 1 : 0);

  /// <summary>(peakL, peakR).</summary>
  public (float, float) ReadMeters()
  {
    Native.gs_get_meters(_h, out var pl, out var pr);
    return (pl, pr);
  }

  /// <summary>Tạo voice từ file với tham số cho trước.</summary>
  public int CreateVoice(string path, in VoiceParams p) => Native.gs_voice_create(_h, ToNativeUtf8(path), p);

  /// <summary>Phát voice với fade-in (giây).</summary>
  public void Play(int v, double fadeIn) => Native.gs_voice_play(_h, v, fadeIn);

  /// <summary>Tạm dừng voice.</summary>
  public void Pause(int v) => Native.gs_voice_pause(_h, v);

  /// <summary>Tiếp tục voice với fade-in (giây).</summary>
  public void Resume(int v, double fadeIn) => Native.gs_voice_resume(_h, v, fadeIn);

  /// <summary>Fade-out voice trong <paramref name="seconds"/> giây theo đường cong.</summary>
  public void FadeOut(int v, double seconds, FadeCurve curve) => Native.gs_voice_fade_out(_h, v, seconds, (int)curve);

  /// <summary>Hủy fade-out của voice, lên lại <paramref name="seconds"/> giây.</summary>
  public void CancelFade(int v, double seconds) => Native.gs_voice_cancel_fade(_h, v, seconds);

  /// <summary>Dừng voice ngay.</summary>
  public void Stop(int v) => Native.gs_voice_stop(_h, v);

  /// <summary>Giải phóng voice.</summary>
  public void Release(int v) => Native.gs_voice_release(_h, v);

  /// <summary>Seek voice tới vị trí (giây).</summary>
  public void Seek(int v, double seconds) => Native.gs_voice_seek(_h, v, seconds);

  /// <summary>Bật/tắt loop của voice.</summary>
  public void SetLoop(int v, bool on) => Native.gs_voice_set_loop(_h, v, on ? 1 : 0);

  /// <summary>Đặt region phát của voice (giây).</summary>
  public void SetRegion(int v, double inS, double outS) => Native.gs_voice_set_region(_h, v, inS, outS);

  /// <summary>Đặt thời gian fade-in/out của voice.</summary>
  public void SetFades(int v, double fadeIn, double fadeOut) => Native.gs_voice_set_fades(_h, v, fadeIn, fadeOut);

  /// <summary>Đặt hệ số gain (dB) của voice.</summary>
  public void SetGainDb(int v, double db) => Native.gs_voice_set_gain_db(_h, v, db);

  /// <summary>Trả về trạng thái của voice (vị trí, độ dài, gain, fade còn lại, trạng thái, lỗi).</summary>
  public VoiceInfo GetInfo(int v)
  {
    // The native call fills VoiceInfo, so its field order must match the native layout.
    Native.gs_voice_get_info(_h, v, out var info);
    return info;
  }

  /// <summary>Nối next vào voice tại atS với crossfade xfadeS (giây).</summary>
  public void Follow(int v, int next, double atS, double xfadeS) => Native.gs_voice_follow(_h, v, next, atS, xfadeS);

  /// <summary>Huỷ nối next của voice.</summary>
  public void Unfollow(int v) => Native.gs_voice_unfollow(_h, v);

  /// <summary>Decode file thành sample trong bộ nhớ để SFX dùng lại.</summary>
  public IntPtr LoadSample(string path, double maxSeconds, out double duration) => Native.gs_sample_load(_h, ToNativeUtf8(path), maxSeconds, out duration);

  /// <summary>Giải phóng sample đã load.</summary>
  public void FreeSample(IntPtr s) => Native.gs_sample_free(s);

  /// <summary>Phát sample (SFX).</summary>
  public int PlaySample(IntPtr s, double gainDb) => Native.gs_sample_play(_h, s, gainDb);

  /// <summary>Phân tích file không tạo engine. Trả gs_err; wave = null nếu không cần.</summary>
  public static int Analyze(string path, out AnalysisResult r, float[]? wave)
    => Native.gs_analyze_file(ToNativeUtf8(path), out r, wave, wave?.Length ?? 0, 0);

  /// <summary>Tách tiếng video ra m4a. Trả gs_err.</summary>
  public static int ExtractAudio(string videoPath, string m4aPath) => Native.gs_extract_audio(ToNativeUtf8(videoPath), ToNativeUtf8(m4aPath));

  /// <summary>Đọc tag title của file; "" nếu không có/không đọc được.</summary>
  public static string ReadTitle(string path)
  {
    // A 1024-byte buffer caps the title at 1023 decoded bytes. A cut multi-byte character decodes
    // as a replacement character.
    var buf = new byte[1024];
    var len = Native.gs_read_title(ToNativeUtf8(path), buf, buf.Length);
    // A zero or negative length means no title or an error. Both return an empty string before any
    // decode.
    if (len <= 0)
      return "";
    return Encoding.UTF8.GetString(buf, 0, Math.Min(len, buf.Length - 1)).Trim();
  }

  /// <summary>Chuỗi cho native: UTF-8 có NUL kết thúc; null giữ null.</summary>
  [return: NotNullIfNotNull(nameof(s))]
  private static byte[]? ToNativeUtf8(string? s) => s is null ? null : Encoding.UTF8.GetBytes(s + "\0");

  /// <summary>Giải phóng engine.</summary>
  public void Dispose()
  {
    // Zeroing the handle makes a second Dispose a no-op instead of destroying the engine twice.
    if (_h != 0)
    {
      Native.gs_engine_destroy(_h);
      _h = 0;
    }
  }
}
