/*
 * Declares small immutable records nested in Main: a pending capital celebration holding
 * before-values of cash, treasury, holdings, units, price, operations and president, a pending
 * company founding, a dated dispatch log line, a hex selection entry and a train departure with
 * company name and colour.
 */
using System;
using Godot;
using ValteBex.Trains;

namespace ValteBex.UI;

public partial class Main : Control
{
    private sealed partial record PendingCapitalCelebration
    {
        /// <summary>
        /// Lets callers write var (kind, companyId, ...) = pending; the out order is the contract,
        /// so swapping two same-typed parameters, such as the int unit counts, silently mixes
        /// values at call sites.
        /// </summary>
        public void Deconstruct(
            out CapitalCelebrationKind Kind,
            out Guid CompanyId,
            out Guid? PlayerId,
            out int Units,
            out decimal PlayerCashBefore,
            out decimal CompanyTreasuryBefore,
            out int PlayerHoldingBefore,
            out int PublicUnitsBefore,
            out int TreasuryUnitsBefore,
            out decimal UnitPriceBefore,
            out int OperationsBefore,
            out Guid? PresidentBefore)
        {
            Kind = this.Kind;
            CompanyId = this.CompanyId;
            PlayerId = this.PlayerId;
            Units = this.Units;
            PlayerCashBefore = this.PlayerCashBefore;
            CompanyTreasuryBefore = this.CompanyTreasuryBefore;
            PlayerHoldingBefore = this.PlayerHoldingBefore;
            PublicUnitsBefore = this.PublicUnitsBefore;
            TreasuryUnitsBefore = this.TreasuryUnitsBefore;
            UnitPriceBefore = this.UnitPriceBefore;
            OperationsBefore = this.OperationsBefore;
            PresidentBefore = this.PresidentBefore;
        }
    }

    private sealed record PendingCompanyFoundingCelebration(
        Guid FounderId,
        string CompanyName,
        Guid HeadquartersCityId);

    private sealed record DispatchLogEntry(
        int MonthIndex,
        int Year,
        string Message)
    {
        /// <summary>
        /// Set once per instance to a fresh Guid in N format, 32 hex digits without hyphens; as a
        /// record field it makes entries with equal month, year and message compare unequal, while
        /// a with-copy keeps the same id.
        /// </summary>
        public string TelemetryId { get; } = Guid.NewGuid().ToString("N");
    }

    private sealed record HexSelectionItem(
        HexSelectionKind Kind,
        Guid? EntityId,
        string Label);

    private sealed record TrainDeparture(
        CompanyTrain Train,
        TrainEra Era,
        string TrainName,
        string CompanyName,
        Color CompanyColour,
        bool SoldToMarket);
}
