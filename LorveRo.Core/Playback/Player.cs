/*
 * Holds one track's mutable playback state and fade settings, plus an immutable record capturing a
 * track, position and loop setting.
 */
using LorveRo.Model;

namespace LorveRo.Playback;

public sealed class Player
{
	public required Track Item;
	public string Name = "";
	public int Voice;
	public double Gain = 1.0, Pos, InPoint, OutP, FadeIn, FadeOut;
	public int Warn;
	public bool Paused, JackPaused;
	public FadeReason Fade;
	public double FadeRemain;
	public bool? Loop;
	public bool AutoFired;
	public double StartedAt;

	public bool Fading => Fade != FadeReason.None;
	/// <summary>
	/// Loop is tri-state; null counts as off here, same as false.
	/// </summary>
	public bool LoopOn => Loop == true;
}

public sealed record CutInfo(Track Item, double Pos, bool? Loop);
