/*
 * Tests menu-side helpers: turning sandbox settings into a victory condition, normalising portrait
 * choices, and deriving labels for map files.
 */
using ValteBex.Scenarios;
using ValteBex.UI;
using ValteBex.World;
using Xunit;

namespace ValteBex.Tests;

public class MenuChoiceTests
{
    [Fact]
    public void SandboxGoal_CarriesOnlyTheTargetsOfTheChosenVictory()
    {
        // The with expression copies Default and replaces only the victory type, resource, target
        // and end year.
        var cargo = SandboxAdvancedConfiguration.Default with
        {
            VictoryType = ScenarioVictoryConditionType.DeliverCargoByYear, Resource = ResourceType.Coal, TargetAmount = 900m, EndYear = 1870
        };

        var victory = cargo.CreateVictoryCondition();
        // Default yields a victory condition with no target amount, target year or resource.
        var netWorth = SandboxAdvancedConfiguration.Default.CreateVictoryCondition();

        Assert.Equal(ScenarioVictoryConditionType.DeliverCargoByYear, victory.Type);
        Assert.Equal(ResourceType.Coal, victory.Resource);
        Assert.Equal(900m, victory.TargetAmount);
        Assert.Equal(1870, victory.TargetYear);
        // A cargo victory carries no treasury threshold, and its description mentions the end
        // year.
        Assert.Null(victory.MinimumCompanyTreasury);
        Assert.Contains("1870", victory.Description);
        Assert.Null(netWorth.TargetAmount);
        Assert.Null(netWorth.TargetYear);
        Assert.Null(netWorth.Resource);
    }

    [Fact]
    public void PortraitChoice_FallsBackToTheDefaultForRivalsAndUnknownIds()
    {
        // Input is trimmed and matched without regard to case. "ada-signal" exists in the catalog,
        // since Get finds it, but as a player choice it falls back to the default, the same as an
        // unknown id.
        Assert.Equal("chief-engineer", PlayerPortraitCatalog.NormalizePlayerChoice(" CHIEF-ENGINEER "));
        Assert.Equal(PlayerPortraitCatalog.DefaultPlayerPortraitId, PlayerPortraitCatalog.NormalizePlayerChoice("ada-signal"));
        Assert.Equal(PlayerPortraitCatalog.DefaultPlayerPortraitId, PlayerPortraitCatalog.NormalizePlayerChoice("nobody"));
        Assert.Equal("Ada Signal", PlayerPortraitCatalog.Get("ada-signal").DisplayName);
    }

    [Fact]
    public void MapList_LabelsMapsByTheirNameOrElseByTheirFileName()
    {
        // The temporary folder is deleted recursively in finally, even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var named = Path.Combine(folder.FullName, "small-britain.json");
            var unnamed = Path.Combine(folder.FullName, "iron_road valley.json");
            // The stored name is trimmed. A name of only whitespace falls back to the file name
            // without its extension.
            File.WriteAllText(named, """{ "name": "  Little Britain ", "hexes": [] }""");
            File.WriteAllText(unnamed, """{ "name": "   " }""");

            Assert.Equal("Little Britain", GameContent.LoadMapName(named));
            Assert.Equal("iron_road valley", GameContent.LoadMapName(unnamed));
            // The path and extension are dropped, then "iron_road valley" becomes "Iron Road
            // Valley".
            Assert.Equal("Iron Road Valley", GameContent.ToDisplayName("res://Maps/iron_road valley.json"));
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
