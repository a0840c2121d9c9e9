/*
 * Maps provider keys, ignoring case, to world factory methods and runs the matching one on
 * request.
 */
using ValteBex.World;

namespace ValteBex.Scenarios;

public static class ScenarioWorldProvider
{
    private static readonly IReadOnlyDictionary<string, Func<World.World>> Providers = new Dictionary<string, Func<World.World>>(StringComparer.OrdinalIgnoreCase)
    {
        ["first-rails"] = FirstRailsWorldProvider.CreateWorld,
        ["industrial-web"] = IndustrialWebWorldProvider.CreateWorld,
        ["first-charter"] = FirstCharterWorldProvider.CreateWorld,
    };

    public static World.World Create(string provider)
    {
        // An unknown key throws instead of returning null.
        if (!Providers.TryGetValue(provider, out var create)) throw new InvalidOperationException($"Unknown scenario world provider '{provider}'.");
        return create();
    }
}
