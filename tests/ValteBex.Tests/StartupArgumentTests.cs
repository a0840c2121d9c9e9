/*
 * Exercises the parsers that turn command-line arguments, environment values and the platform app
 * id into startup settings. These cover trailer capture options, demo-mode detection with its
 * content limits, and the choice of UI language from the system locale. The trailer parser picks
 * its own switches out of a mixed argument list. It returns null when no shot is named and throws
 * ArgumentException on bad values.
 */
using ValteBex.Demo;
using ValteBex.Localization;
using ValteBex.Scenarios;
using Xunit;

namespace ValteBex.Tests;

public class StartupArgumentTests
{
    [Fact]
    public void TrailerSwitches_AmongEngineArguments_GiveTheCaptureSettings()
    {
        // Switch names and the shot value match case-insensitively. A value may come as the next
        // argument or after '='. Unrelated engine arguments such as --path are skipped.
        var options = TrailerCaptureOptions.Parse(
        [
            "--path", ".", "--TRAILER-SHOT", "Bridge-Detail", "--trailer-duration=12.5", "--trailer-screenshot",
            "/tmp/Shot.png", "--trailer-screenshot-at=3", "--trailer-auto-quit", "--trailer-ui", "--trailer-language", "de"
        ]);

        Assert.NotNull(options);
        Assert.Equal(TrailerWorldShotKind.Bridge, options.Shot);
        Assert.Equal(12.5, options.DurationSeconds);
        Assert.Equal("/tmp/Shot.png", options.ScreenshotPath);
        Assert.Equal(3.0, options.ScreenshotAtSeconds);
        Assert.True(options.AutoQuit);
        // --trailer-ui makes CleanWorld false, and music is on even though no music switch was
        // passed.
        Assert.False(options.CleanWorld);
        Assert.True(options.PlayMusic);
        Assert.Equal("de", options.LanguageCode);
        Assert.Null(options.CurrencySymbol);
        // Without a shot the parser returns null, so other trailer switches on their own never
        // start capture mode.
        Assert.Null(TrailerCaptureOptions.Parse(["--path", ".", "--trailer-auto-quit"]));
    }

    [Fact]
    public void TrailerSwitches_RejectBadValuesAndKeepTheScreenshotInsideTheShot()
    {
        // A zero duration, a comma decimal such as 2,5, a screenshot switch with no path after it,
        // and an unknown shot name each throw.
        Assert.Throws<ArgumentException>(() => TrailerCaptureOptions.Parse(["--trailer-duration=0"]));
        Assert.Throws<ArgumentException>(() => TrailerCaptureOptions.Parse(["--trailer-duration", "2,5", "--trailer-shot=river"]));
        Assert.Throws<ArgumentException>(() => TrailerCaptureOptions.Parse(["--trailer-shot=river", "--trailer-screenshot"]));
        Assert.Throws<ArgumentException>(() => TrailerCaptureOptions.Parse(["--trailer-shot=moon"]));

        // When a switch repeats, the later value wins, so the shot is tunnel. With no screenshot
        // time given, ScreenshotAtSeconds comes out as 2, the same as the duration.
        var options = TrailerCaptureOptions.Parse(["--trailer-shot=river", "--trailer-duration", "2", "--trailer-shot", "tunnel"]);

        Assert.Equal(TrailerWorldShotKind.Tunnel, options!.Shot);
        Assert.Equal(2.0, options.ScreenshotAtSeconds);
    }

    [Fact]
    public void DemoMode_IsSwitchedOnByAnyOfItsSourcesAndLimitsWhatCanBePlayed()
    {
        // Any one source is enough: a --demo-mode switch in any case, an environment flag such as
        // YES, an executable whose file name ends in Demo, or a connected app id equal to the
        // configured demo id.
        Assert.True(DemoContentPolicy.IsEnabled(["--path", ".", "--Demo-Mode"]));
        Assert.True(DemoContentPolicy.IsEnabled([], environmentFlag: "YES"));
        Assert.True(DemoContentPolicy.IsEnabled([], executablePath: "/opt/games/ValteBexDemo.x86_64"));
        Assert.True(DemoContentPolicy.IsEnabled([], connectedAppId: 480, configuredDemoAppId: 480));
        // Near misses leave demo mode off: --demonstration, a flag of 0, both ids zero, and a path
        // where only the directory contains demos.
        Assert.False(DemoContentPolicy.IsEnabled(["--demonstration"], environmentFlag: "0", connectedAppId: 0,
            configuredDemoAppId: 0, executablePath: "/opt/demos/ValteBex.x86_64"));

        // Scenario ids compare case-insensitively. The tutorials flag selects which list is
        // checked, so the same scenario passes for normal play but not among tutorials.
        Assert.True(DemoContentPolicy.IsAllowedScenarioForSelection("Green-And-Pleasant", tutorials: false));
        Assert.False(DemoContentPolicy.IsAllowedScenarioForSelection("green-and-pleasant", tutorials: true));
        Assert.True(DemoContentPolicy.IsAllowedScenarioForSelection("first-rails-tutorial", tutorials: true));
        Assert.True(DemoContentPolicy.IsAllowedSaveScenario("The Industrial Web"));
        Assert.False(DemoContentPolicy.IsAllowedSaveScenario("Iron Road"));
        Assert.False(DemoContentPolicy.IsAllowedGameMode("Sandbox"));
    }

    [Fact]
    public void SystemLocale_PicksTheNearestOfferedLanguageOrEnglish()
    {
        // A regional code falls back to its base language and a Chinese variant maps to zh_CN. A
        // language that is not offered, or an empty string, gives en.
        Assert.Equal("de", GameLocalization.ResolveSystemLanguageCode("de-AT"));
        Assert.Equal("zh_CN", GameLocalization.ResolveSystemLanguageCode("zh_TW"));
        Assert.Equal("en", GameLocalization.ResolveSystemLanguageCode("pt_BR"));
        Assert.Equal("en", GameLocalization.ResolveSystemLanguageCode(""));
    }
}
