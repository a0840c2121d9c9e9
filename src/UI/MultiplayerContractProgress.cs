
/*
 * Records one contract's progress per company and nullable completion details.
 */
namespace ValteBex.UI;

/// <summary>
/// Equality compares the dictionary by reference, and with-copies share that same mutable
/// dictionary.
/// </summary>
public sealed record MultiplayerContractProgress(
    System.Guid ContractId,
    System.Collections.Generic.Dictionary<System.Guid, int> ProgressByCompanyId,
    System.Guid? CompletedCompanyId,
    System.Guid? CompletedPlayerId,
    int? CompletedYear);
