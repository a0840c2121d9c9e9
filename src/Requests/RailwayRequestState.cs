namespace ValteBex.Requests;

/// <summary>
/// The saved request state of a game: every request so far, the VIP travellers, and the
/// per-company offer schedule.
/// </summary>
public sealed class RailwayRequestState
{
    public List<RailwayRequest> Items { get; set; } = [];
    public List<VipTraveller> VipTravellers { get; set; } = [];
    // Month index before which a company receives no new offer.
    public Dictionary<Guid, int> NextOfferMonthByCompany { get; set; } = [];
    // Companies whose requests have been unlocked.
    public HashSet<Guid> UnlockedCompanyIds { get; set; } = [];
    /// <summary>
    /// Month index of the last generation pass; -1 before the first pass.
    /// </summary>
    public int LastGenerationMonth { get; set; } = -1;
    // Arrival sequence given to the latest request; the next one gets this plus 1.
    public long LastArrivalSequence { get; set; }
}
