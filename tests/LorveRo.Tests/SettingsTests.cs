using LorveRo.Library;

namespace LorveRo.Tests;

public class SettingsTests
{
    // Exclusive output counts only once the user has chosen it; a stored true alone is reset.
    [Theory]
    [InlineData("""{"Exclusive":true}""", false)]
    [InlineData("""{"Exclusive":true,"ExclusiveChosen":true}""", true)]
    [InlineData("null", false)]
    public void FromJson_keeps_Exclusive_only_when_chosen(string json, bool exclusive)
        => Assert.Equal(exclusive, Settings.FromJson(json).Exclusive);
}
