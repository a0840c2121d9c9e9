namespace ValteBex.Commands;

/// <summary>
/// Marks a game command that Simulation.Apply carries out.
/// </summary>
public interface ICommand;
