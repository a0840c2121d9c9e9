/*
 * Carries one message about a factory investment, with optional prospectus figures, recipe
 * resources, ownership lines and service capacity lines. The constructor sets only the kind,
 * factory, title and message. The nullable fields stay null unless they are assigned in an object
 * initialiser. The two lists start empty when not assigned.
 */
using System.Collections.Generic;
using ValteBex.World;

namespace ValteBex.Economy;

/// <summary>
/// Notice about a factory investment, with its prospectus, ownership and service details.
/// </summary>
public sealed class FactoryInvestmentNotice
{
    /// <summary>
    /// Each instance gets a new Guid unless an initialiser supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public FactoryInvestmentNoticeKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public Guid FactoryId { get; init; }

    public int ReceivedYear { get; init; }
    /// <summary>
    /// The month defaults to 1, while ReceivedYear defaults to 0.
    /// </summary>
    public int ReceivedMonth { get; init; } = 1;
    public bool OwnershipIsFinal { get; init; }
    public ResourceType? ProducerResource { get; init; }
    public int? AnnualSupplyRate { get; init; }
    public int? ProspectusShareCount { get; init; }
    public decimal? ProspectusSharePrice { get; init; }
    public int? SubscriptionDeadlineYear { get; init; }
    public int? SubscriptionDeadlineMonth { get; init; }
    public decimal? MonthlyProductionRate { get; init; }
    public string? ClosestAlternativeName { get; init; }
    public decimal? ClosestAlternativeMonthlyProductionRate { get; init; }
    /// <summary>
    /// The lists are created empty, so readers can enumerate them when no initialiser assigns them.
    /// </summary>
    public List<FactoryInvestmentOwnershipLine> Ownership { get; init; } = new();
    public List<FactoryServiceCapacityLine> ServiceCapacities { get; init; } = new();
    public decimal? InitialUnitPrice { get; init; }
    public decimal? ProfitShareRate { get; init; }
    public decimal? MinimumServiceInvestment { get; init; }
    public ResourceType? RecipePrimaryInput { get; init; }
    public ResourceType? RecipeSecondaryInput { get; init; }
    public ResourceType? RecipeOutput { get; init; }

    /// <summary>
    /// Leaves every property at its default, for use with object initialisers.
    /// </summary>
    public FactoryInvestmentNotice() { }

    /// <summary>
    /// Only these four values are set here; every other property needs an initialiser.
    /// </summary>
    public FactoryInvestmentNotice(FactoryInvestmentNoticeKind kind, Guid factoryId, string title, string message)
    {
        Kind = kind;
        FactoryId = factoryId;
        Title = title;
        Message = message;
    }
}
