namespace ValteBex.Requests;

/// <summary>
/// One reward choice of a request. Amount is money for cash rewards and pounds added to the unit
/// share price for SharePrice.
/// </summary>
public sealed class RequestReward
{
    public RequestRewardKind Kind { get; init; }
    public decimal Amount { get; init; }
    public string Label { get; init; } = "";
}
