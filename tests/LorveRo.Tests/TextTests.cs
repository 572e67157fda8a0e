using LorveRo.Model;

namespace LorveRo.Tests;

public class TextTests
{
    // File name -> (song name, unusable): list numbers, dangling dashes and runs of spaces go
    // (Normalization/Regexes.cs); a name with no letter or a long digit run is flagged.
    [Theory]
    [InlineData("01 - Ca sĩ - Bài hát.mp3", "Ca sĩ - Bài hát", false)]
    [InlineData("12)Không cách.mp3", "12)Không cách", false)]
    [InlineData("1999 - Tình ca.mp3", "1999 - Tình ca", false)]
    [InlineData("- Bài hát.mp3", "Bài hát", false)]
    [InlineData("Ca sĩ -.mp3", "Ca sĩ", false)]
    [InlineData("Ca sĩ  -\t\tBài  hát.wav", "Ca sĩ - Bài hát", false)]
    [InlineData("AUD-230101-WA0003.m4a", "AUD-230101-WA0003", true)]
    [InlineData("0042.mp3", "0042", true)]
    public void CleanName_tidies_file_names_and_flags_unreadable_ones(string file, string name, bool unusable)
        => Assert.Equal((name, unusable), Text.CleanName(file));
}
