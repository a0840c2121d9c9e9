/*
 * Pairs a company Guid with a train type identifier in a value-equality record.
 */
using System;

namespace ValteBex.Trains;

public sealed record CompanyTrainDesignUnlock(
    Guid CompanyId,
    string TrainTypeId);
