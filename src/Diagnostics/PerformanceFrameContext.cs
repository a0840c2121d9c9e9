/*
 * Immutable value snapshot of game date, speed, frame time, scenario and simulation entity counts.
 */
namespace ValteBex.Diagnostics;

public readonly record struct PerformanceFrameContext(
    int Year,
    int Month,
    double GameSpeed,
    double ObservedFrameMilliseconds,
    string Scenario,
    int Companies,
    int Trains,
    int Services,
    int Edges,
    int ActiveAiPlanningTasks);
