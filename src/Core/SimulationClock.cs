/*
 * Tracks simulated time by counting ticks and running a repeating 60-second revenue countdown;
 * Advance reports whether that countdown expired, and Reset restores the starting state.
 */
namespace ValteBex.Core;

public class SimulationClock
{
    public double ElapsedSeconds { get; set; }
    public int TickCount { get; set; }

    public void Reset()
    {
        ElapsedSeconds = 0d;
        TickCount = 0;
        SecondsUntilRevenue = 60d;
    }

    public bool Advance(double deltaSeconds)
    {
        if (deltaSeconds <= 0d) return false;

        ElapsedSeconds += deltaSeconds;
        SecondsUntilRevenue -= deltaSeconds;

        var revenueTriggered = false;
        // With 60 seconds left, a delta of 130 gives -70, then -10, then 50, so several intervals
        // crossed in one call still return true only once.
        while (SecondsUntilRevenue <= 0d)
        {
            revenueTriggered = true;
            SecondsUntilRevenue += 60d;
        }

        TickCount++;
        return revenueTriggered;
    }

    public double SecondsUntilRevenue { get; set; } = 60d;
}
