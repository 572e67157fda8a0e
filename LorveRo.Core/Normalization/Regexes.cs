using System.Text.RegularExpressions;

namespace LorveRo.Normalization;

/// <summary>
/// Regexes compiled at build time by the regex source generator.
/// </summary>
static partial class Regexes
{
    // Dash left dangling at the end of a title, e.g. `Artist -`.
    [GeneratedRegex(@"\s+-\s*$")] public static partial Regex TrailingDashRegex();

    // Dash left dangling at the start of a title, e.g. `- Title`.
    [GeneratedRegex(@"^\s*-\s+")] public static partial Regex LeadingDashRegex();

    /// <summary>
    /// Runs of two or more whitespace characters, tabs and newlines included, as in `A  -  B`; a
    /// single space or tab is left unmatched.
    /// </summary>
    [GeneratedRegex(@"\s{2,}")] public static partial Regex MultiSpaceRegex();

    // Leading list/track number such as `01 - `, `3. ` or `12) `.
    [GeneratedRegex(@"^\d{1,3}\s*[-.)]?\s+")] public static partial Regex ListNumberRegex();
}
