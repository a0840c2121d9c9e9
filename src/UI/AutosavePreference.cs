namespace ValteBex.UI;

/// <summary>Configuration de l'autosauvegarde résolue depuis les préférences.</summary>
public readonly record struct AutosavePreference(bool Enabled, int IntervalMonths);
