/*
 * Command record naming a player and the territory coordinates they want surveyed.
 */
using ValteBex.Commands;
using System;

namespace ValteBex.Commands;

public sealed record SurveyTerritoryCommand(
    Guid PlayerId,
    int TerritoryX,
    int TerritoryY) : ICommand;
