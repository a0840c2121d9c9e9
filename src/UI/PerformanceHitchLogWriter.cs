/*
 * Writes performance hitch samples to a CSV file. The constructor creates the directory if needed,
 * overwrites the file with a header row and starts a one-second timer. Record formats each sample
 * into a quoted row on the caller's thread and queues it. The timer callback drains the queue and
 * appends the rows under a lock, ignoring any I/O failure. Dispose stops the timer and flushes
 * once more so rows already queued reach the file.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ValteBex.Diagnostics;

namespace ValteBex.UI;

internal sealed class PerformanceHitchLogWriter : IDisposable
{
    /// <summary>
    /// Both the header and each row walk this array in the same order, so editing it changes both
    /// column layouts together; phases not listed here go into the final other_phases column.
    /// </summary>
    private static readonly string[] PhaseColumns =
    [
        "Simulation.Update",
        "Simulation.Trains",
        "Simulation.Factories",
        "Simulation.PassengerPools",
        "Simulation.Construction",
        "Simulation.Contracts",
        "AI.ApplyCompletedPlans",
        "AI.RunTurns",
        "AI.TakeTurn",
        "AI.PlayerFinance",
        "AI.FoundCompany",
        "AI.ManageCompanies",
        "AI.Invest",
        "AI.Survey",
        "AI.CompanyRecovery",
        "AI.CompanyFinance",
        "AI.CompanyNetwork",
        "AI.CompanyFleet",
        "AI.CompanyServices",
        "AI.CompanyStations",
        "AI.CompanyDoubleTrack",
        "AI.CompanyDividend",
        "AI.CreateSnapshot",
        "AI.ApplyTrackPlan",
        "Track.FindRoute",
        "UI.Refresh",
        "UI.RefreshWorld",
        "UI.RefreshCompanies",
        "UI.RefreshPanels",
        "UI.World.Signatures",
        "UI.World.Terrain",
        "UI.World.Cities",
        "UI.World.Decorations",
        "UI.World.Bridges",
        "UI.World.Tunnels",
        "UI.World.TrackGlow",
        "UI.World.CompletedTrack",
        "UI.World.ConstructionTrack",
        "UI.World.Structures",
        "UI.World.Dynamic",
    ];

    private readonly string _path;
    private readonly Timer _flushTimer;
    /// <summary>
    /// Record only enqueues here, so callers never wait on the write lock or on file I/O.
    /// </summary>
    private readonly ConcurrentQueue<string> _pending = [];
    /// <summary>
    /// A timer callback already running can overlap the final Flush from Dispose, so file appends
    /// are serialized.
    /// </summary>
    private readonly object _writeLock = new();
    private bool _disposed;

    public PerformanceHitchLogWriter(string path)
    {
        _path = path;

        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, CreateHeader() + Environment.NewLine, Encoding.UTF8);
        // The first flush runs after one second and then every second on thread-pool threads.
        _flushTimer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Record(PerformanceHitchSample sample) => _pending.Enqueue(CreateRow(sample));

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _flushTimer.Dispose();
        // Writes rows queued since the last tick; rows recorded after this call are not written by
        // this writer.
        Flush();
    }

    private void Flush()
    {
        if (_pending.IsEmpty)
        {
            return;
        }

        List<string> lines = [];
        while (_pending.TryDequeue(out string? line))
        {
            lines.Add(line);
        }

        // Another flush may have drained the queue between the IsEmpty check and the loop, so the
        // batch can still be empty here.
        if (lines.Count == 0)
        {
            return;
        }

        try
        {
            lock (_writeLock)
            {
                File.AppendAllLines(_path, lines, Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics must never affect simulation or UI presentation.
        }
    }

    private static string CreateHeader()
    {
        List<string> columns =
        [
            "utc",
            "scenario",
            "year",
            "month",
            "game_speed",
            "observed_frame_ms",
            "process_ms",
            "allocated_kb",
            "gen0_gc",
            "gen1_gc",
            "gen2_gc",
            "companies",
            "trains",
            "services",
            "edges",
            "active_ai_plans",
            "activity",
        ];
        // Each phase gets an _ms suffix, so "AI.Survey" becomes "AI.Survey_ms".
        columns.AddRange(PhaseColumns.Select(column => column + "_ms"));
        columns.Add("other_phases");
        return string.Join(',', columns.Select(Escape));
    }

    private static string CreateRow(PerformanceHitchSample sample)
    {
        PerformanceFrameContext context = sample.Context;
        List<string> values =
        [
            sample.RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            context.Scenario,
            context.Year.ToString(CultureInfo.InvariantCulture),
            context.Month.ToString(CultureInfo.InvariantCulture),
            context.GameSpeed.ToString("0.##", CultureInfo.InvariantCulture),
            context.ObservedFrameMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
            sample.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
            (sample.AllocatedBytes / 1024d).ToString("0.###", CultureInfo.InvariantCulture),
            sample.Gen0Collections.ToString(CultureInfo.InvariantCulture),
            sample.Gen1Collections.ToString(CultureInfo.InvariantCulture),
            sample.Gen2Collections.ToString(CultureInfo.InvariantCulture),
            context.Companies.ToString(CultureInfo.InvariantCulture),
            context.Trains.ToString(CultureInfo.InvariantCulture),
            context.Services.ToString(CultureInfo.InvariantCulture),
            context.Edges.ToString(CultureInfo.InvariantCulture),
            context.ActiveAiPlanningTasks.ToString(CultureInfo.InvariantCulture),
            sample.Activity,
        ];
        // A listed phase that is missing from the sample writes 0.
        values.AddRange(PhaseColumns.Select(column =>
            sample.PhaseMilliseconds.GetValueOrDefault(column).ToString("0.###", CultureInfo.InvariantCulture)));

        // Phases not in PhaseColumns, matched by exact ordinal name, are joined into one cell,
        // slowest first, for example "X=2.5ms; Y=0.125ms".
        HashSet<string> known = PhaseColumns.ToHashSet(StringComparer.Ordinal);
        values.Add(string.Join(
            "; ",
            sample.PhaseMilliseconds
                .Where(pair => !known.Contains(pair.Key))
                .OrderByDescending(pair => pair.Value)
                .Select(pair => $"{pair.Key}={pair.Value:0.###}ms")));

        return string.Join(',', values.Select(Escape));
    }

    /// <summary>
    /// Every field is wrapped in double quotes and inner quotes are doubled, so a"b becomes "a""b"
    /// and commas inside values stay in one field.
    /// </summary>
    private static string Escape(string value) =>
        "\"" + value.Replace("\"", "\"\"") + "\"";
}
