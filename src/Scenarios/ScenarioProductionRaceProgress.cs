/*
 * Immutable value record holding one company's production race counts, revenue and completion
 * flags; PresidentId may be null.
 */
using System;

namespace ValteBex.Scenarios;

public sealed record ScenarioProductionRaceProgress(Guid CompanyId, string CompanyName, Guid? PresidentId, int Produced, int Exported, int CitiesServed, decimal Revenue, bool PassengerRunning, bool Complete);
