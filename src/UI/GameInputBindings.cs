/*
 * Keeps one keyboard binding per named action, loads it from the user settings file, mirrors it
 * into Godot's InputMap and checks key events against it. ConfigureInputMap reads the "controls"
 * section and falls back to each definition's default binding when a stored value is missing or
 * malformed. GetBinding calls ConfigureInputMap lazily while the cache is empty. TrySetBinding
 * refuses a binding that another action already holds; otherwise it updates the cache, the
 * InputMap and the file together. ResetDefaults erases the stored section and restores every
 * default. Each stored value has the form "keycode|mask", with Ctrl=1, Shift=2, Alt=4 and Meta=8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ValteBex.UI;

internal static class GameInputBindings
{
    public const string PanUpAction = "keyboard_pan_up";
    public const string PanDownAction = "keyboard_pan_down";
    public const string PanLeftAction = "keyboard_pan_left";
    public const string PanRightAction = "keyboard_pan_right";
    public const string ResetCameraAction = "keyboard_reset_camera";
    public const string TogglePauseAction = "keyboard_toggle_pause";
    public const string RotateLeftAction = "keyboard_rotate_left";
    public const string RotateRightAction = "keyboard_rotate_right";
    public const string TiltUpAction = "keyboard_tilt_up";
    public const string TiltDownAction = "keyboard_tilt_down";
    public const string TogglePresentationUiAction = "keyboard_toggle_presentation_ui";
    public const string ToggleMoneyMarkersAction = "keyboard_toggle_money_markers";
    public const string NextExhibitionTrainAction = "keyboard_next_exhibition_train";
    public const string ToggleShowcaseAction = "keyboard_toggle_showcase";
    public const string ToggleExhibitionAction = "keyboard_toggle_exhibition";

    private const string SettingsPath = "user://settings.cfg";
    private const string SettingsSection = "controls";
    /// <summary>
    /// Current bindings keyed by action name, compared ordinally. An empty dictionary means the
    /// bindings have not been loaded yet, and GetBinding relies on that.
    /// </summary>
    private static readonly Dictionary<string, GameKeyBinding> Bindings = new(StringComparer.Ordinal);
    private static IReadOnlyList<RebindableGameControl> _definitions;

    /// <summary>
    /// Built once on first access, so the macOS checks inside BuildDefinitions run only once per
    /// process.
    /// </summary>
    public static IReadOnlyList<RebindableGameControl> Definitions => _definitions ??= BuildDefinitions();

    public static void ConfigureInputMap()
    {
        Bindings.Clear();
        var config = new ConfigFile();
        // The result of Load is ignored, so a missing or unreadable file leaves the config empty
        // and every action gets its default binding.
        config.Load(SettingsPath);
        foreach (var definition in Definitions)
        {
            var binding = LoadBinding(config, definition);
            Bindings[definition.Action] = binding;
            ApplyToInputMap(definition.Action, binding);
        }
    }

    public static GameKeyBinding GetBinding(string action)
    {
        // An empty cache triggers a full load, which also writes every action into the InputMap.
        // An action that is not among the definitions then throws.
        if (Bindings.Count == 0)
        {
            ConfigureInputMap();
        }

        return Bindings.TryGetValue(action, out var binding)
            ? binding
            : throw new ArgumentException($"Unknown input action '{action}'.", nameof(action));
    }

    public static bool TrySetBinding(string action, GameKeyBinding binding, out RebindableGameControl conflict)
    {
        // Compares the whole binding, modifiers included, with == against every other action.
        // Setting an action to the binding it already holds is therefore never a conflict.
        conflict = Definitions.FirstOrDefault(definition =>
            !string.Equals(definition.Action, action, StringComparison.Ordinal)
            && GetBinding(definition.Action) == binding);
        if (conflict != null)
        {
            return false;
        }

        // The cache, the InputMap and the settings file are all updated, so the change takes
        // effect at once and is still there on the next ConfigureInputMap.
        Bindings[action] = binding;
        ApplyToInputMap(action, binding);
        SaveBinding(action, binding);
        return true;
    }

    public static void ResetDefaults()
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        // Only the controls section is erased; other sections in the same file are saved back
        // unchanged.
        config.EraseSection(SettingsSection);
        SaveConfig(config);
        Bindings.Clear();
        foreach (var definition in Definitions)
        {
            Bindings[definition.Action] = definition.DefaultBinding;
            ApplyToInputMap(definition.Action, definition.DefaultBinding);
        }
    }

    public static bool Matches(InputEvent inputEvent, string action)
    {
        // Only fresh presses count. Releases, auto-repeat echoes and non-key events return false.
        if (inputEvent is not InputEventKey eventKey || !eventKey.Pressed || eventKey.Echo)
        {
            return false;
        }

        var binding = GetBinding(action);
        // All four modifier flags must match exactly, so Shift+S does not trigger a plain S
        // binding, and plain S does not trigger a Shift+S binding.
        return ResolveKey(eventKey) == binding.Key
            && eventKey.CtrlPressed == binding.Ctrl
            && eventKey.ShiftPressed == binding.Shift
            && eventKey.AltPressed == binding.Alt
            && eventKey.MetaPressed == binding.Meta;
    }

    /// <summary>
    /// Uses the same key resolution as Matches, so a captured binding compares equal to later
    /// presses of the same key.
    /// </summary>
    public static GameKeyBinding FromInput(InputEventKey key)
        => new(ResolveKey(key), key.CtrlPressed, key.ShiftPressed, key.AltPressed, key.MetaPressed);

    public static bool IsModifierKey(Key key)
        => key is Key.Ctrl or Key.Shift or Key.Alt or Key.Meta;

    public static string Format(GameKeyBinding binding)
    {
        var names = new List<string>();
        if (binding.Ctrl)
        {
            // Modifiers are listed in the order Ctrl, Alt, Shift, Meta, using macOS names on
            // macOS. For example, Ctrl+Shift+S is shown as "Ctrl + Shift + S" on Windows.
            names.Add(IsMacOS ? "Control" : "Ctrl");
        }
        if (binding.Alt)
        {
            names.Add(IsMacOS ? "Option" : "Alt");
        }
        if (binding.Shift)
        {
            names.Add("Shift");
        }
        if (binding.Meta)
        {
            names.Add(IsMacOS ? "Command" : "Meta");
        }
        names.Add(FormatKey(binding.Key));
        return string.Join(" + ", names);
    }

    public static bool IsMacOS => string.Equals(OS.GetName(), "macOS", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<RebindableGameControl> BuildDefinitions()
    {
        // These flags feed the Ctrl and Meta slots of the showcase and exhibition defaults. Off
        // macOS, Key.S becomes Ctrl+Shift+S; on macOS it becomes Shift+Command+S.
        var macOption = !IsMacOS;
        var macCommand = IsMacOS;
        var pauseKey = IsMacOS ? Key.P : Key.Pause;
        return new[]
        {
            new RebindableGameControl(
                TogglePauseAction,
                "PAUSE",
                "CONTROLS_GROUP_MAP",
                new GameKeyBinding(pauseKey)),
            new RebindableGameControl(
                PanUpAction,
                "CONTROLS_PAN_UP",
                "CONTROLS_GROUP_MAP",
                new GameKeyBinding(Key.W)),
            new RebindableGameControl(
                PanDownAction,
                "CONTROLS_PAN_DOWN",
                "CONTROLS_GROUP_MAP",
                new GameKeyBinding(Key.S)),
            new RebindableGameControl(
                PanLeftAction,
                "CONTROLS_PAN_LEFT",
                "CONTROLS_GROUP_MAP",
                new GameKeyBinding(Key.A)),
            new RebindableGameControl(
                PanRightAction,
                "CONTROLS_PAN_RIGHT",
                "CONTROLS_GROUP_MAP",
                new GameKeyBinding(Key.D)),
            new RebindableGameControl(
                ResetCameraAction,
                "CONTROLS_RESET_VIEW",
                "CONTROLS_GROUP_MAP",
                new GameKeyBinding(Key.R)),
            new RebindableGameControl(
                RotateLeftAction,
                "CONTROLS_ROTATE_LEFT",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.Q)),
            new RebindableGameControl(
                RotateRightAction,
                "CONTROLS_ROTATE_RIGHT",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.E)),
            new RebindableGameControl(
                TiltUpAction,
                "CONTROLS_TILT_UP",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.Z)),
            new RebindableGameControl(
                TiltDownAction,
                "CONTROLS_TILT_DOWN",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.C)),
            new RebindableGameControl(
                TogglePresentationUiAction,
                "CONTROLS_TOGGLE_UI",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.H)),
            new RebindableGameControl(
                ToggleMoneyMarkersAction,
                "CONTROLS_TOGGLE_MONEY",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.M)),
            new RebindableGameControl(
                NextExhibitionTrainAction,
                "CONTROLS_NEXT_TRAIN",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.N)),
            new RebindableGameControl(
                ToggleShowcaseAction,
                "CONTROLS_SHOWCASE_MODE",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.S, macOption, true, false, macCommand)),
            new RebindableGameControl(
                ToggleExhibitionAction,
                "CONTROLS_EXHIBITION_MODE",
                "CONTROLS_GROUP_PRESENTATION",
                new GameKeyBinding(Key.E, macOption, true, false, macCommand))
        };
    }

    private static GameKeyBinding LoadBinding(ConfigFile config, RebindableGameControl definition)
    {
        // A missing entry reads as an empty string. Splitting it gives one part, so the
        // definition's default binding is returned.
        var raw = config.GetValue(SettingsSection, definition.Action, string.Empty).AsString();
        var parts = raw.Split('|');
        // Rejects values that do not have exactly two parts, values with non-numeric parts and
        // values with keycode 0. A value such as "keycode|3" passes and sets Ctrl and Shift.
        if (parts.Length != 2
            || !long.TryParse(parts[0], out var rawKey)
            || !int.TryParse(parts[1], out var modifiers)
            || rawKey == 0)
        {
            return definition.DefaultBinding;
        }

        var key = (Key)rawKey;
        if (definition.Action == TogglePauseAction && key == Key.Numlock)
        {
            // Previously saved Num Lock bindings for pausing are mapped to Pause.
            key = Key.Pause;
        }

        // Decodes the mask bits in the same order SaveBinding encodes them.
        return new GameKeyBinding(
            key,
            (modifiers & 1) != 0,
            (modifiers & 2) != 0,
            (modifiers & 4) != 0,
            (modifiers & 8) != 0);
    }

    private static void SaveBinding(string action, GameKeyBinding binding)
    {
        // For example, Ctrl+Shift gives 1|2 = 3, which is stored as "<keycode>|3".
        var modifiers = (binding.Ctrl ? 1 : 0)
            | (binding.Shift ? 2 : 0)
            | (binding.Alt ? 4 : 0)
            | (binding.Meta ? 8 : 0);
        var config = new ConfigFile();
        // Loads the existing file first, so other actions' bindings and other sections survive the
        // save.
        config.Load(SettingsPath);
        config.SetValue(SettingsSection, action, $"{(long)binding.Key}|{modifiers}");
        SaveConfig(config);
    }

    private static void SaveConfig(ConfigFile config)
    {
        // A failed save only logs a warning. The cache and InputMap keep the new binding, but it
        // will not survive a restart.
        var error = config.Save(SettingsPath);
        if (error != Error.Ok)
        {
            GD.PushWarning($"Could not save control bindings: {error}");
        }
    }

    private static void ApplyToInputMap(string action, GameKeyBinding binding)
    {
        if (!InputMap.HasAction(action))
        {
            // Creates the action with a 0.2 deadzone when the project does not already define it.
            InputMap.AddAction(action, 0.2f);
        }

        // Clears the existing events so the action holds exactly one key event after this call.
        InputMap.ActionEraseEvents(action);
        // The event is keyed by PhysicalKeycode, which in Godot names a key by its position on a
        // US QWERTY layout.
        InputMap.ActionAddEvent(action, new InputEventKey
        {
            PhysicalKeycode = binding.Key,
            CtrlPressed = binding.Ctrl,
            ShiftPressed = binding.Shift,
            AltPressed = binding.Alt,
            MetaPressed = binding.Meta
        });
    }

    /// <summary>
    /// Gives readable names to a few keys; all other keys use the enum name.
    /// </summary>
    private static string FormatKey(Key key)
        => key switch
        {
            Key.Pause => "Pause / Break",
            Key.Numlock => "Num Lock",
            Key.Enter => "Enter",
            Key.Space => "Space",
            Key.Backspace => "Backspace",
            Key.Escape => "Esc",
            _ => key.ToString()
        };

    private static Key ResolveKey(InputEventKey key)
    {
        // Pause is matched on the logical keycode before the physical one is checked. For other
        // keys the physical keycode is used, falling back to the logical keycode when the event
        // has no physical code.
        if (key.Keycode == Key.Pause)
        {
            return Key.Pause;
        }

        return key.PhysicalKeycode == Key.None ? key.Keycode : key.PhysicalKeycode;
    }
}
