namespace ValteBex.UI;

/// <summary>Which trains ring their bell on the map; stored as its number in user://settings.cfg.</summary>
public enum TrainBellScope
{
    LocalPlayerOnly,
    AllTrains
}
