namespace ValteBex.Requests;

/// <summary>
/// A named traveller who can be carried by VIP express requests. The traveller waits in one city
/// and is tied to at most one request at a time.
/// </summary>
public sealed class VipTraveller
{
    public string Name { get; init; } = "";
    public Guid CurrentCityId { get; set; }
    // Null while the traveller is free for a new request.
    public Guid? ActiveRequestId { get; set; }
}
