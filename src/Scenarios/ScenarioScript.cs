/*
 * Data types for a scripted scenario, plus the record of its progress while it runs. A definition
 * holds start events and an ordered list of stages, and each stage carries objectives, tasks, and
 * events for entering and completing. Events can carry auction lot definitions and a private
 * contract definition. The definition types use init-only properties, so they are fixed once
 * constructed, while ScenarioScriptProgress uses settable properties for its changing state. No
 * behaviour lives here; these classes only hold values.
 */
using ValteBex.Auctions;
using ValteBex.Map;
using ValteBex.Trains;
using ValteBex.World;

namespace ValteBex.Scenarios;

public sealed class ScenarioScriptDefinition
{
    /// <summary>
    /// This default applies whenever a definition omits a title.
    /// </summary>
    public string Title { get; init; } = "Scenario objectives";
    public string CompletionText { get; init; } = "";
    public bool RequireDismissalBeforeVictory { get; init; }
    public List<ScenarioScriptEvent> OnStart { get; init; } = new();
    public List<ScenarioScriptStage> Stages { get; init; } = new();
}

public sealed class ScenarioScriptStage
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string Context { get; init; } = "";
    public List<ScenarioScriptCondition> Objectives { get; init; } = new();
    public List<ScenarioScriptTask> Tasks { get; init; } = new();
    public List<ScenarioScriptEvent> OnEnter { get; init; } = new();
    public List<ScenarioScriptEvent> OnComplete { get; init; } = new();
}

public sealed class ScenarioScriptTask
{
    public required string Text { get; init; }
    /// <summary>
    /// A task may have no completion condition, since this is nullable.
    /// </summary>
    public ScenarioScriptCondition? CompleteWhen { get; init; }
    public string Explanation { get; init; } = "";
    public List<ScenarioGuidanceTarget> Guidance { get; init; } = new();
}

public sealed class ScenarioGuidanceTarget
{
    public required string Target { get; init; }
    public string Subject { get; init; } = "";
}

/// <summary>
/// The All and Any lists hold child conditions of the same type, so a single condition can be the
/// root of a nested tree.
/// </summary>
public sealed class ScenarioScriptCondition
{
    public ScenarioConditionType Type { get; init; }
    public string Subject { get; init; } = "";
    public string Value { get; init; } = "";
    public string Other { get; init; } = "";
    /// <summary>
    /// The defaults for Resource, CarriageKind and TrackStructure apply whenever a condition leaves
    /// them unset.
    /// </summary>
    public ResourceType Resource { get; init; } = ResourceType.Passengers;
    public decimal Amount { get; init; }
    public int Count { get; init; }
    public CarriageKind CarriageKind { get; init; } = CarriageKind.Passenger;
    public TrackStructureType TrackStructure { get; init; } = TrackStructureType.None;
    public List<ScenarioScriptCondition> All { get; init; } = new();
    public List<ScenarioScriptCondition> Any { get; init; } = new();
}

/// <summary>
/// One flat record carries every parameter an event might use. Fields left unset keep defaults such
/// as the "blue" Color and the Default panel position.
/// </summary>
public sealed class ScenarioScriptEvent
{
    public ScenarioEventType Type { get; init; }
    public string Subject { get; init; } = "";
    public string Other { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "blue";
    public string City { get; init; } = "";
    public string Message { get; init; } = "";
    public TutorialPanelPosition Position { get; init; } = TutorialPanelPosition.Default;
    public ResourceType Resource { get; init; } = ResourceType.Passengers;
    public decimal Amount { get; init; }
    public int Count { get; init; }
    public bool PreserveCameraZoom { get; init; }
    public List<ScenarioAuctionLotDefinition> AuctionLots { get; init; } = new();
    public ScenarioPrivateContractDefinition? Contract { get; init; }
}

public sealed class ScenarioAuctionLotDefinition
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public AuctionLotKind Kind { get; init; }
    public string BaseTrainTypeId { get; init; } = "";
    public float SpeedMultiplier { get; init; } = 1f;
    public decimal MaintenanceMultiplier { get; init; } = 1m;
    /// <summary>
    /// Because CargoResource is nullable, a lot with no cargo resource differs from one set to a
    /// specific resource. BuyNowPrice is nullable in the same way.
    /// </summary>
    public ResourceType? CargoResource { get; init; }
    public int CargoQuantity { get; init; }
    public decimal OpeningBid { get; init; }
    public decimal? BuyNowPrice { get; init; }
    public string RequiredWinner { get; init; } = "";
    public int PassengerCapacityBonus { get; init; }
    public int CargoCapacityBonus { get; init; }
    public int BlueprintBuildAllowance { get; init; }
    public decimal BlueprintBuildCost { get; init; }
}

public sealed class ScenarioPrivateContractDefinition
{
    /// <summary>
    /// Name and DestinationCity are required, so a contract cannot be constructed without them.
    /// </summary>
    public required string Name { get; init; }
    public required string DestinationCity { get; init; }
    public ResourceType Resource { get; init; }
    public int Quantity { get; init; }
    public decimal SecuringCost { get; init; }
    public decimal CompanyRevenue { get; init; }
    public decimal PresidentBonus { get; init; }
    public decimal SharePricePercent { get; init; }
}

/// <summary>
/// StageIndex is a plain integer position for the current stage.
/// </summary>
public sealed class ScenarioScriptProgress
{
    public bool IsEnabled { get; set; }
    public int StageIndex { get; set; }
    public bool Started { get; set; }
    public bool IsComplete { get; set; }
    public bool IsDismissed { get; set; }
    /// <summary>
    /// Every set and dictionary here compares keys without regard to case, so ids and signal names
    /// match however they are capitalised.
    /// </summary>
    public HashSet<string> Signals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps names to entity Guids for later lookup.
    /// </summary>
    public Dictionary<string, Guid> Entities { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> EnteredStages { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> EnteredStageYears { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> CompletedTasks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string PendingCameraFocus { get; set; } = "";
    public bool PendingCameraSelect { get; set; }
    public bool PendingCameraPreserveZoom { get; set; }
    public bool ForceGamePaused { get; set; }
    public bool PendingGameResume { get; set; }
    /// <summary>
    /// Nullable, so a null value means no panel position is pending.
    /// </summary>
    public TutorialPanelPosition? PendingTutorialPanelPosition { get; set; }
}
