/*
 * Immutable records describing company money at hex locations and fees paid at another company's
 * station.
 */
using System.Security.Cryptography;

namespace ValteBex.World;

public sealed record MoneyMarker(Guid CompanyId, HexCoordinate Location, decimal Amount, MoneyMarkerKind Kind);

public sealed record StationFeePayment(Guid StationId, HexCoordinate Location, Guid OwnerCompanyId, Guid VisitingCompanyId, decimal Amount);
