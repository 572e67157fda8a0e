using LorveRo.Model;
using System.Collections.Generic;
namespace LorveRo.Library;
/// <summary>
/// Outcome of an import run.
/// </summary>
public sealed record ImportResult(
    List<Track> Added,
    int Duplicates,
    int Bad,
    List<string> NoAudio);
