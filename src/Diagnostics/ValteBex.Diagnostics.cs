/*
 * Measures per-thread frames and named phases inside them, and reports a PerformanceHitchSample to
 * HitchDetected subscribers when a frame runs long. BeginFrame resets the calling thread's
 * FrameState and returns a FrameScope. Measure returns PhaseScopes whose disposal adds elapsed
 * time to the frame's phase totals. Disposing the FrameScope ends the frame. Each scope carries
 * the frame's generation, so a scope left over from an earlier frame, or a default scope, changes
 * nothing.
 */
namespace ValteBex.Diagnostics;

using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Lightweight hot-path performance accounting with opt-in hitch capture.
///
/// All diagnostics work occurs outside the measured phases; if measurement is disabled
/// nothing is allocated and no records are retained.
/// </summary>
public static class PerformanceDiagnostics
{
    public const double DefaultHitchThresholdMilliseconds = 50.0;

    /// <summary>
    /// Thread-static, so frames on different threads never share state, and a scope disposed on
    /// another thread finds that thread's state instead.
    /// </summary>
    [ThreadStatic] private static FrameState? _frame;

    public static double HitchThresholdMilliseconds { get; set; } = DefaultHitchThresholdMilliseconds;

    /// <summary>
    /// Raised only once for a completed frame exceeding the threshold.
    /// </summary>
    public static event Action<PerformanceHitchSample>? HitchDetected;

    public readonly struct FrameScope : IDisposable
    {
        private readonly long _generation;
        internal FrameScope(long generation) => _generation = generation;

        public void Dispose()
        {
            // Generation zero only comes from a default scope returned when measuring is off,
            // because BeginFrame increments before handing out a generation.
            if (_generation != 0) PerformanceDiagnostics.EndFrame(_generation);
        }
    }

    public readonly struct PhaseScope : IDisposable
    {
        private readonly long _generation;
        private readonly string? _phase;
        private readonly long _startedAt;

        internal PhaseScope(long generation, string phase, long startedAt)
        {
            _generation = generation;
            _phase = phase;
            _startedAt = startedAt;
        }

        public void Dispose()
        {
            if (_generation != 0 && _phase is not null)
                PerformanceDiagnostics.EndPhase(_generation, _phase, _startedAt);
        }
    }

    public static FrameScope BeginFrame(PerformanceFrameContext context, bool enabled = true)
    {
        // Returning the default scope skips all state work, so the later Dispose is a no-op.
        if (!enabled) return default;

        // Created once per thread and then reused, so the Phases dictionary is cleared rather than
        // reallocated each frame.
        FrameState state = _frame ??= new FrameState();
        // A new generation invalidates scopes from any frame begun earlier, even one still active.
        state.Generation++;
        state.Active = true;
        state.Context = context;
        state.StartTimestamp = Stopwatch.GetTimestamp();
        state.AllocatedBytesBefore = GC.GetAllocatedBytesForCurrentThread();
        state.Gen0Before = GC.CollectionCount(0);
        state.Gen1Before = GC.CollectionCount(1);
        state.Gen2Before = GC.CollectionCount(2);
        state.Activity = "";
        state.Phases.Clear();
        return new FrameScope(state.Generation);
    }

    public static PhaseScope Measure(string phase)
    {
        FrameState? state = _frame;
        // Outside an active frame the default scope is returned, and its Dispose records nothing.
        return state is { Active: true }
            ? new PhaseScope(state.Generation, phase, Stopwatch.GetTimestamp())
            : default;
    }

    public static void SetActivity(string activity)
    {
        FrameState? state = _frame;
        if (state is { Active: true }) state.Activity = activity;
    }

    private static void EndFrame(long generation)
    {
        FrameState? state = _frame;
        // A stale or repeated Dispose is ignored because the frame is inactive or the generation
        // differs.
        if (state is not { Active: true } || state.Generation != generation) return;

        double elapsedMilliseconds = ToMilliseconds(Stopwatch.GetTimestamp() - state.StartTimestamp);
        state.Active = false;

        // A frame counts as a hitch if either measured time reaches the threshold. With a
        // threshold of 50, an elapsed time of 30 and an observed time of 60 still produce a
        // sample.
        if (elapsedMilliseconds < HitchThresholdMilliseconds &&
            state.Context.ObservedFrameMilliseconds < HitchThresholdMilliseconds)
        {
            return;
        }

        // Phases are copied because the next BeginFrame clears the shared dictionary.
        PerformanceHitchSample sample = new(
            DateTime.UtcNow,
            state.Context,
            elapsedMilliseconds,
            Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - state.AllocatedBytesBefore),
            Math.Max(0, GC.CollectionCount(0) - state.Gen0Before),
            Math.Max(0, GC.CollectionCount(1) - state.Gen1Before),
            Math.Max(0, GC.CollectionCount(2) - state.Gen2Before),
            state.Activity,
            new Dictionary<string, double>(state.Phases));

        try { HitchDetected?.Invoke(sample); }
        catch
        {
            // Never let an observer failure escape the frame.
        }
    }

    private static void EndPhase(long generation, string phase, long startedAt)
    {
        FrameState? state = _frame;
        if (state is not { Active: true } || state.Generation != generation) return;
        double milliseconds = ToMilliseconds(Stopwatch.GetTimestamp() - startedAt);
        // Repeated phases add up. Measures of 2 ms and 3 ms under one name give 5 ms.
        state.Phases[phase] = state.Phases.GetValueOrDefault(phase) + milliseconds;
    }

    /// <summary>
    /// With a Frequency of 10,000,000, 500,000 ticks give 50 ms.
    /// </summary>
    private static double ToMilliseconds(long ticks)
        => ticks * 1_000.0 / Stopwatch.Frequency;

    private sealed class FrameState
    {
        public long Generation;
        public bool Active;
        public PerformanceFrameContext Context;
        public long StartTimestamp;
        public long AllocatedBytesBefore;
        public int Gen0Before;
        public int Gen1Before;
        public int Gen2Before;
        public string Activity = "";
        public Dictionary<string, double> Phases { get; } = new(StringComparer.Ordinal);
    }
}
