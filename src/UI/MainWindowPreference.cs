using Godot;

namespace ValteBex.UI;

/// <summary>Résolution finale d'une préférence lors du boot du jeu.</summary>
public readonly record struct MainWindowPreference(
    Vector2I Size,
    bool IsCustom,
    float UiScale,
    Vector2I? Position,
    MainWindowMode Mode);
