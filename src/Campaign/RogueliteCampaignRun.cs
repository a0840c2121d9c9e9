using ValteBex.Scenarios;
using ValteBex.World;

namespace ValteBex.Campaign;

/// <summary>
/// Mutable roguelite session state. The map itself is immutable; this object records progress,
/// banked company value, shop purchases, and failure state.
/// </summary>
public sealed class RogueliteCampaignRun
{
    /// <summary>
    /// Stage 10 is the final boss; completing a node of this stage completes the campaign.
    /// </summary>
    public const int FinalStage = 10;

    public int Seed { get; }
    public List<RogueliteCampaignNode> Nodes { get; }
    public HashSet<string> CompletedNodeIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? CurrentNodeId { get; private set; }
    public decimal BankedFunds { get; private set; }

    /// <summary>Permanent non-monetary company power accumulated from roguelite shop purchases.</summary>
    public LegacyCompanyProfile Profile { get; } = new();
    public HashSet<string> PurchasedShopItemIds { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Number of legacy rerolls spent during this run.
    /// </summary>
    public int LegacyRerollsSpent { get; private set; }
    /// <summary>
    /// Every new run starts with one spare reroll before any purchase.
    /// </summary>
    public int LegacyRerolls { get; private set; } = 1;
    public bool IsGuided { get; private set; }
    /// <summary>
    /// A developer test run; its results are kept out of the score history.
    /// </summary>
    public bool IsDebugRun { get; }
    public bool IsFailed { get; private set; }

    // Any completed node at FinalStage → campaign complete. Deriving it from the completed
    // nodes keeps restored runs consistent without storing a separate flag.
    public bool IsComplete =>
        CompletedNodeIds.Any(id => Nodes.Single(node => node.Id == id).Stage == FinalStage);
    public RogueliteCampaignNode? CurrentNode => CurrentNodeId is null
        ? null
        : Nodes.Single(node => node.Id == CurrentNodeId);

    public RogueliteCampaignRun(int seed, IEnumerable<GameScenario> scenarioTemplates, bool isGuided = false, bool isDebugRun = false)
    {
        // A zero or negative seed is mapped to 1, so the map is generated from a positive seed and
        // a checkpoint stores the adjusted value.
        Seed = seed <= 0 ? 1 : seed;
        IsGuided = isGuided;
        IsDebugRun = isDebugRun;
        var templates = scenarioTemplates.ToList();
        if (templates.Count == 0) throw new InvalidOperationException("A roguelite campaign needs at least one scenario template.");
        Nodes = RogueliteCampaignGenerator.Generate(Seed, templates);
    }

    private RogueliteCampaignRun(int seed)
    {
        Seed = seed;
        Nodes = [];
    }

    /// <summary>
    /// A run not charted yet: it has a fresh seed but no nodes, so it offers nothing and is
    /// neither complete nor failed until a run built from scenario templates takes its place.
    /// </summary>
    public static RogueliteCampaignRun CreateNew() => new(WorldRandomGenerator.CreateSeed());

    public IReadOnlyList<RogueliteCampaignNode> GetAvailableNodes()
    {
        // While a node is selected, failed or complete, nothing is offered; SelectNode and
        // Purchase both rely on this empty list to reject calls.
        if (IsFailed || IsComplete || CurrentNodeId is not null) return Array.Empty<RogueliteCampaignNode>();
        if (CompletedNodeIds.Count == 0) return Nodes.Where(node => node.Stage == 1).ToList();
        // Only nodes of the highest completed stage feed the next choices, so a branch is never
        // picked up from an earlier stage. Max never sees an empty sequence here because the set
        // was checked non-empty, provided every completed id is a node id.
        var latestStage = Nodes.Where(node => CompletedNodeIds.Contains(node.Id)).Max(node => node.Stage);
        var nextIds = Nodes.Where(node => node.Stage == latestStage && CompletedNodeIds.Contains(node.Id))
            .SelectMany(node => node.NextNodeIds).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var availableNodes = Nodes.Where(node => nextIds.Contains(node.Id) && !CompletedNodeIds.Contains(node.Id))
            .ToList();

        // Once a purchase has been made at one of the offered shops, only that shop
        // remains available.
        var selectedShop = availableNodes.FirstOrDefault(node =>
            node.Type == RogueliteNodeType.Shop &&
            PurchasedShopItemIds.Any(key => key.StartsWith(node.Id + ":", StringComparison.OrdinalIgnoreCase)));
        // Purchase keys have the form "nodeId:itemId", so a matching prefix marks the shop already
        // chosen; the other offered nodes of the stage stay hidden until it is completed.
        if (selectedShop is not null) return new List<RogueliteCampaignNode> { selectedShop };

        return availableNodes;
    }

    public RogueliteCampaignNode SelectNode(string nodeId)
    {
        var node = GetAvailableNodes().SingleOrDefault(candidate => candidate.Id == nodeId) ??
            throw new InvalidOperationException("That campaign node is not currently available.");
        CurrentNodeId = node.Id;
        return node;
    }

    /// <summary>Awards rake as banked funds. A loss returns zero and fails this forward-only run.</summary>
    public decimal CompleteCurrentNode(bool won, decimal playerNetWorth)
    {
        var node = CurrentNode ?? throw new InvalidOperationException("No campaign node is active.");
        if (!won)
        {
            IsFailed = true;
            return 0;
        }
        var multiplier = node.Type switch
        {
            RogueliteNodeType.MiniBoss => 0.02m,
            RogueliteNodeType.FinalBoss => 0.03m,
            _ => 0.01m
        };
        if (IsGuided) multiplier *= 0.5m;
        // A negative net worth yields zero rather than taking funds away. Example: net worth
        // 250,000 at a MiniBoss in guided mode gives 0.02 × 0.5 = 0.01, so 2,500 banked.
        var reward = Math.Floor(Math.Max(0, playerNetWorth) * multiplier);
        BankedFunds += reward;
        CompletedNodeIds.Add(node.Id);

        // The selected branch is complete; reopen the map for the next stage.
        CurrentNodeId = null;
        return reward;
    }

    public void Purchase(string nodeId, string itemId)
    {
        var node = Nodes.Single(candidate => candidate.Id == nodeId);
        // Buying only works while the shop is offered, which means no node is currently selected;
        // it does not require selecting the shop first.
        if (node.Type != RogueliteNodeType.Shop || !GetAvailableNodes().Any(available => available.Id == nodeId))
            throw new InvalidOperationException("This shop is not currently available.");

        var item = node.ShopItems.Single(candidate => candidate.Id == itemId);
        var purchaseKey = nodeId + ":" + itemId;
        if (PurchasedShopItemIds.Contains(purchaseKey)) throw new InvalidOperationException("That shop item has already been purchased.");
        if (BankedFunds < item.Cost) throw new InvalidOperationException("Not enough banked funds.");

        BankedFunds -= item.Cost;
        PurchasedShopItemIds.Add(purchaseKey);
        // Rerolls take priority over a modifier. An item granting neither is rejected only after
        // the cost and key are recorded, so the funds are already spent when this throws.
        if (item.RerollsGranted > 0) LegacyRerolls += item.RerollsGranted;
        else if (item.ModifierKind is { } kind) Profile.AddModifier(kind, item.Percent, item.Name);
        else
            throw new InvalidOperationException("That shop item has no effect.");
    }

    /// <summary>Single-shot recovery action kept separate from normal company power.</summary>
    public bool TrySpendLegacyReroll()
    {
        if (LegacyRerolls <= 0) return false;
        LegacyRerolls--;
        LegacyRerollsSpent++;
        return true;
    }

    /// <summary>
    /// Only name and colour are copied into a fresh profile, and modifiers are appended afterwards.
    /// The checkpoint shares the modifier objects and does not share the list.
    /// </summary>
    public RogueliteCampaignCheckpoint CreateCheckpoint(string playerName) => new RogueliteCampaignCheckpoint
    {
        Seed = Seed,
        PlayerName = playerName,
        CompletedNodeIds = CompletedNodeIds.ToList(),
        PurchasedShopItemIds = PurchasedShopItemIds.ToList(),
        BankedFunds = BankedFunds,
        IsGuided = IsGuided,
        LegacyRerolls = LegacyRerolls,
        LegacyRerollsSpent = LegacyRerollsSpent,
        Profile = new() { CompanyName = Profile.CompanyName, CompanyColor = Profile.CompanyColor }
    }.WithModifiers(Profile.Modifiers);

    /// <summary>
    /// Restores the full session while preserving the original deterministic map.
    /// </summary>
    public void RestoreCheckpoint(RogueliteCampaignCheckpoint checkpoint)
    {
        // The map is kept, not regenerated from the checkpoint seed, so a checkpoint restores
        // correctly only into a run built with the same seed and templates.
        CompletedNodeIds.Clear();
        CompletedNodeIds.UnionWith(checkpoint.CompletedNodeIds);
        PurchasedShopItemIds.Clear();
        PurchasedShopItemIds.UnionWith(checkpoint.PurchasedShopItemIds);
        // Negative stored values are clamped to zero; ids unknown to this map are copied as they
        // are and make the Single lookups throw.
        BankedFunds = Math.Max(0, checkpoint.BankedFunds);
        IsGuided = checkpoint.IsGuided;
        LegacyRerolls = Math.Max(0, checkpoint.LegacyRerolls);
        LegacyRerollsSpent = Math.Max(0, checkpoint.LegacyRerollsSpent);
        Profile.CompanyName = checkpoint.Profile.CompanyName;
        Profile.CompanyColor = checkpoint.Profile.CompanyColor;
        Profile.Modifiers.Clear();
        Profile.Modifiers.AddRange(checkpoint.Profile.Modifiers);
        // A restored run always resumes between nodes and never failed, so a loss can be undone by
        // restoring an earlier checkpoint.
        CurrentNodeId = null;
        IsFailed = false;
    }
}

public sealed class RogueliteCampaignCheckpoint
{
    public int SchemaVersion { get; init; } = 1;
    public int Seed { get; init; }
    public string PlayerName { get; init; } = "Dave";
    public List<string> CompletedNodeIds { get; init; } = new();
    public List<string> PurchasedShopItemIds { get; init; } = new();
    public decimal BankedFunds { get; init; }
    public bool IsGuided { get; init; }
    public int LegacyRerolls { get; init; } = 1;
    public int LegacyRerollsSpent { get; init; }
    public LegacyCompanyProfile Profile { get; init; } = new();

    public RogueliteCampaignCheckpoint WithModifiers(IEnumerable<LegacyCompanyModifier> modifiers)
    {
        // This appends rather than replaces, so calling it twice duplicates the modifiers.
        Profile.Modifiers.AddRange(modifiers);
        return this;
    }
}
