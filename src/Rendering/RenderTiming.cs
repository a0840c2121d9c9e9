using System.Diagnostics;

namespace ValteBex.Rendering;

// Lightweight stopwatch accumulator exposed as a static class so nothing
// in the dependency-injection surface has to change. Disabled by default.
internal static class RenderTiming
{
    internal static bool Enabled;
    internal static readonly Dictionary<string, (long Ticks, int Count)> Totals = new();

    internal readonly struct Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start;

        internal Scope(string name)
        {
            _name = name;
            _start = Enabled ? Stopwatch.GetTimestamp() : 0;
        }

        public void Dispose()
        {
            // A zero start marks a scope begun while disabled. Turning Enabled on before Dispose
            // still records nothing.
            if (_start == 0)
            {
                return;
            }

            (long ticks, int count) = Totals.GetValueOrDefault(_name);
            // Ticks are Stopwatch timestamp units, not TimeSpan ticks, so divide by
            // Stopwatch.Frequency for seconds.
            Totals[_name] = (ticks + (Stopwatch.GetTimestamp() - _start), count + 1);
        }
    }

    internal static Scope Measure(string name) => new(name);
}
