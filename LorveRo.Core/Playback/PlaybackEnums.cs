/*
 * Declares three enums for playback fade reasons, end reasons and toast kinds.
 */
using LorveRo.Audio;

namespace LorveRo.Playback;

public enum FadeReason { None, User, Replace }
public enum EndWhy { End, Stop, Panic, Replace, Faded, Error }
public enum ToastKind { Normal, Ok, Warn }
