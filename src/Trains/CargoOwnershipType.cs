/*
 * Declares whether cargo is company-owned or carried under a contract.
 */
using ValteBex.Economy;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Trains;

public enum CargoOwnershipType
{
    CompanyOwned,
    Contract
}
