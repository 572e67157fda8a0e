/*
 * Plain mutable data holders: a Playlist owns an ordered list of PlaylistItem entries, an optional
 * group and optional effects, and PlaylistException carries playlist errors.
 */
using System.Text.RegularExpressions;

namespace LorveRo.Library;

public sealed class PlaylistItem {
	public string Name = "";
	public string File = "";
	public string Hash = "";
	public string? Entry;
	public string? ResolvedPath;
	public double Dur;
	public double InP;
	public double FadeIn, FadeOut;
	public double Vol;
	/// <summary>
	/// Unlike InP, OutP is nullable, so an unset value stays distinct from zero.
	/// </summary>
	public double? OutP;
	public int Warn = 10;
	public string Note = "";
	public double? Lufs;
	public bool AutoTrim;
	public bool Loud = true, Plain;
}
public sealed class PlaylistFx { public string Key = ""; public string Name = ""; public string? Entry; public double Dur; public string Color = "green"; }
public sealed record PlaylistGroup(string Name, string Color);
public sealed class Playlist {
	public string Name = "";
	public PlaylistGroup? Group;
	public string SourcePath = "";
	public bool IsPackage;
	public DateTime? Exported;
	public List<PlaylistItem> Items = new();
	/// <summary>
	/// Effects starts as null rather than an empty list, so callers must null-check it.
	/// </summary>
	public List<PlaylistFx>? Effects;
}
public sealed class PlaylistException : Exception {
	public PlaylistException(string message) : base(message) { }
}
