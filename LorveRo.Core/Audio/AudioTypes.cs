namespace LorveRo.Audio;

/// <summary>Kết quả phân tích file.</summary>
public struct AnalysisResult
{
  /// <summary>
  /// Filled by gs_analyze_file, so field order and types must stay in step with the native layout.
  /// </summary>
  public double DurationS;
  public double Lufs;
  public double TruePeakDb;
  public double SilenceHeadS;
  public int SampleRate;
  public int Channels;
}

/// <summary>Lý do voice kết thúc.</summary>
public enum EndReason { None, Natural, Fade, Stop }

/// <summary>Đường cong fade.</summary>
public enum FadeCurve { Db, Power, Linear }

/// <summary>Trạng thái output.</summary>
public enum OutputState { Closed, Running, Lost }

/// <summary>Thông tin output.</summary>
public struct OutputStatus
{
  /// <summary>
  /// Enum fields travel as native ints, so enum member order sets the values exchanged.
  /// </summary>
  public OutputState State;
  public int Exclusive;
  public int ExclusiveFailed;
  public int SampleRate;
  public int DeviceEvents;
  public int Underruns;
}

/// <summary>Thông tin voice.</summary>
public struct VoiceInfo
{
  public double PosS;
  public double DurS;
  public double Gain;
  public double FadeRemainS;
  public VoiceState State;
  public EndReason End;
  public int FadingDown;
  public int FollowFired;
  public int Loop;
  public int Error;
}

/// <summary>Tham số tạo voice.</summary>
public struct VoiceParams
{
  /// <summary>
  /// Handed to gs_voice_create as is. Loop is an int flag, as SetLoop sends it: 1 or 0.
  /// </summary>
  public double InS;
  public double OutS;
  public double FadeInS;
  public double FadeOutS;
  public double GainDb;
  public double StartS;
  public int Bus;
  public int Loop;
}

/// <summary>Trạng thái voice.</summary>
public enum VoiceState { Invalid, Loading, Ready, Playing, Paused, Ended, Error }
