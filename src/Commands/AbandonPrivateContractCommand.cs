
/*
 * Immutable command naming which company abandons which private contract.
 */
namespace ValteBex.Commands;

public sealed record AbandonPrivateContractCommand(Guid CompanyId, Guid ContractId) : ICommand;
