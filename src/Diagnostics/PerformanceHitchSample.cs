/*
 * Immutable reference record pairing a frame context with its measured time, allocated bytes,
 * per-generation GC counts, activity label and per-phase milliseconds.
 */
using System;
using System.Collections.Generic;

namespace ValteBex.Diagnostics;

public sealed record PerformanceHitchSample(
    DateTime RecordedAtUtc,
    PerformanceFrameContext Context,
    double TotalMilliseconds,
    long AllocatedBytes,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections,
    string Activity,
    IReadOnlyDictionary<string, double> PhaseMilliseconds);
