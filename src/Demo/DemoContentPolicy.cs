/*
 * Decides whether demo mode is on and what a demo may open. IsEnabled tries a build flag,
 * command-line switches, an environment flag, the executable's file name and an app id match in
 * that order, and the first match wins. The scenario checks compare ids against the one full
 * scenario and a fixed set of tutorial ids. Saved games are checked by scenario display name
 * instead. All string comparisons ignore case.
 */
namespace ValteBex.Demo;

public static class DemoContentPolicy
{
    public const string FullScenarioId = "green-and-pleasant";
    public const string FullScenarioName = "Green and Pleasant";

    /// <summary>
    /// Ignores case, so "First-Rails-Tutorial" matches as well.
    /// </summary>
    private static readonly HashSet<string> TutorialScenarioIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "first-rails-tutorial",
        "shares-and-control-tutorial",
        "industrial-web-tutorial"
    };

    private static readonly HashSet<string> TutorialScenarioNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "First Rails",
        "Shares and Control",
        "The Industrial Web"
    };

    /// <summary>
    /// Only the arguments are required, so a caller can pass just those and leave every other check
    /// off.
    /// </summary>
    public static bool IsEnabled(
        IEnumerable<string> commandLineArguments,
        string? environmentFlag = null,
        uint connectedAppId = 0,
        uint configuredDemoAppId = 0,
        string? executablePath = null,
        bool isDemoBuild = false)
    {
        if (isDemoBuild)
        {
            return true;
        }

        // Only whole arguments match, so "--demo=1" or "-demo" does not turn on demo mode.
        if (commandLineArguments.Any(argument =>
                string.Equals(argument, "--demo", StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, "--demo-mode", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Accepts "1", "true" or "yes" in any case. Any other value, such as "0" or an empty
        // string, falls through to the next check.
        if (environmentFlag is not null &&
            (environmentFlag.Equals("1", StringComparison.OrdinalIgnoreCase)
             || environmentFlag.Equals("true", StringComparison.OrdinalIgnoreCase)
             || environmentFlag.Equals("yes", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Only the file name is checked, not its folder. For example, "ValteBexDemo.exe"
        // enables demo mode.
        if (!string.IsNullOrWhiteSpace(executablePath) &&
            Path.GetFileNameWithoutExtension(executablePath).Contains("demo", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A configured id of zero turns this check off. For example, if both ids are 0 the result
        // is false.
        return configuredDemoAppId != 0 && connectedAppId == configuredDemoAppId;
    }

    /// <summary>
    /// Null or blank ids return false before the set is searched.
    /// </summary>
    public static bool IsTutorialScenario(string? scenarioId) =>
        !string.IsNullOrWhiteSpace(scenarioId) && TutorialScenarioIds.Contains(scenarioId);

    public static bool IsFullScenario(string? scenarioId) =>
        string.Equals(scenarioId, FullScenarioId, StringComparison.OrdinalIgnoreCase);

    public static bool IsAllowedScenario(string? scenarioId) =>
        IsFullScenario(scenarioId) || IsTutorialScenario(scenarioId);

    /// <summary>
    /// When tutorials is true, only the three tutorial ids pass. Otherwise only the full scenario
    /// passes, so each selection list refuses the other kind.
    /// </summary>
    public static bool IsAllowedScenarioForSelection(string? scenarioId, bool tutorials) =>
        tutorials ? IsTutorialScenario(scenarioId) : IsFullScenario(scenarioId);

    /// <summary>
    /// Only "Scenario" or "Tutorial" pass, in any case. Null returns false.
    /// </summary>
    public static bool IsAllowedGameMode(string? gameMode) =>
        string.Equals(gameMode, "Scenario", StringComparison.OrdinalIgnoreCase)
        || string.Equals(gameMode, "Tutorial", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares display names, not ids. For example, "the industrial web" passes but
    /// "industrial-web-tutorial" does not.
    /// </summary>
    public static bool IsAllowedSaveScenario(string? scenarioName) =>
        string.Equals(scenarioName, FullScenarioName, StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(scenarioName) && TutorialScenarioNames.Contains(scenarioName));
}
