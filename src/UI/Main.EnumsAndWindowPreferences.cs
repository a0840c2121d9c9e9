/*
 * Declares private enums used inside the Main control, plus a static class that stores player
 * preferences in one Godot ConfigFile split into display, graphics, audio, notification,
 * localisation and gameplay sections. Each loader opens a fresh ConfigFile and returns built-in
 * defaults when the file cannot be read. Each saver first loads the existing file so keys it does
 * not touch are written back, then sets its own keys, saves, and pushes a warning instead of
 * throwing when the save fails. Numeric settings are clamped to fixed ranges on both load and
 * save, and enum settings fall back to a default when the stored integer is not a defined member.
 */
using System;
using Godot;
using ValteBex.Rendering;

namespace ValteBex.UI;

public partial class Main : Control
{
    /// <summary>
    /// Private to Main, so these enums can only be used from Main's partial class files.
    /// </summary>
    private enum CapitalCelebrationKind
    {
        TradeBuyPublic,
        TradeBuyCompany,
        TradeSellPublic,
        TreasuryIssue,
        MarketIssue,
        MarketBuyback,
        ImproveOperations
    }
    private enum HexSelectionKind
    {
        Hex,
        City,
        Train,
        Headquarters,
        Warehouse,
        Factory,
        Station
    }
    private enum StartGameMode
    {
        Sandbox,
        Scenario,
        Tutorial,
        Campaign,
        IronRoad,
        GameOfTheDay,
        Multiplayer,
        Vista
    }
}

public static class MainWindowPreferences
{
    /// <summary>
    /// Serves as both the default window size and the reference resolution that
    /// GetRecommendedUiScale divides the screen size by.
    /// </summary>
    public static readonly Vector2I DefaultSize = new(1920, 1080);
    public const float DefaultUiScale = 1f;
    /// <summary>
    /// Every section below lives in this single file, so every load and save reads the whole file.
    /// </summary>
    private const string SettingsPath = "user://settings.cfg";
    private const string Section = "display";
    private const string GraphicsSection = "graphics";
    private const string AudioSection = "audio";
    private const string NotificationSection = "notifications";
    private const string LocalisationSection = "localisation";
    private const string GameplaySection = "gameplay";
    /// <summary>
    /// Autosave intervals are clamped to the 1–120 month range both when read and when written.
    /// </summary>
    public const int DefaultAutosaveIntervalMonths = 24;
    public const int MinimumAutosaveIntervalMonths = 1;
    public const int MaximumAutosaveIntervalMonths = 120;
    /// <summary>
    /// Stored window sizes smaller than this are raised to it on load, axis by axis.
    /// </summary>
    private static readonly Vector2I MinimumSize = new(1024, 720);

    /// <summary>
    /// The screen size argument only matters when no window settings exist yet. Otherwise the
    /// stored values are used and sanitised.
    /// </summary>
    public static MainWindowPreference Load(Vector2I? availableScreenSize = null)
    {
        var config = new ConfigFile();
        // Settings are treated as fresh when window_mode is absent, even if width or height keys
        // exist. That case falls through to the fullscreen default.
        if (config.Load(SettingsPath) != Error.Ok || !config.HasSectionKey(Section, "window_mode"))
        {
            // Fresh settings should start with a fullscreen window that monitor-sizes the UI.
            return new(DefaultSize, false, GetRecommendedUiScale(availableScreenSize ?? DefaultSize), null, MainWindowMode.Fullscreen);
        }

        int width = config.GetValue(Section, "window_width", DefaultSize.X).AsInt32();
        int height = config.GetValue(Section, "window_height", DefaultSize.Y).AsInt32();
        bool custom = config.GetValue(Section, "window_size_custom", false).AsBool();
        float uiScale = (float)config.GetValue(Section, "ui_scale", DefaultUiScale).AsDouble();
        int mode = config.GetValue(Section, "window_mode", (int)MainWindowMode.Fullscreen).AsInt32();
        // A stored integer that is not a MainWindowMode member falls back to Fullscreen instead of
        // being cast blindly.
        var persistedMode = Enum.IsDefined(typeof(MainWindowMode), mode)
            ? (MainWindowMode)mode : MainWindowMode.Fullscreen;
        // A position is restored only when both coordinates are present. A lone window_x or
        // window_y gives null.
        Vector2I? position = config.HasSectionKey(Section, "window_x") && config.HasSectionKey(Section, "window_y")
            ? new Vector2I(config.GetValue(Section, "window_x").AsInt32(), config.GetValue(Section, "window_y").AsInt32())
            : null;
        // Example: a stored 800x600 window with ui_scale 2.0 loads as 1024x720 with scale 1.75.
        // The 0.9–1.75 clamp matches the range GetRecommendedUiScale can return.
        return new(new(Mathf.Max(MinimumSize.X, width), Mathf.Max(MinimumSize.Y, height)), custom,
            Mathf.Clamp(uiScale, 0.9f, 1.75f), position, persistedMode);
    }

    /// <summary>
    /// Takes the smaller of the width and height ratios against 1920x1080, then snaps it to one of
    /// six fixed UI scales. For example, 2560x1440 gives a ratio of about 1.33 and a scale of 1.15.
    /// A 3840x2160 screen gives 2.0 and a scale of 1.5.
    /// </summary>
    public static float GetRecommendedUiScale(Vector2I availableScreenSize)
    {
        // A zero or negative size, such as an unknown screen, yields the neutral scale 1 and
        // avoids a meaningless ratio.
        if (availableScreenSize.X <= 0 || availableScreenSize.Y <= 0)
            return DefaultUiScale;

        float displayScale = Math.Min(
            availableScreenSize.X / (float)DefaultSize.X,
            availableScreenSize.Y / (float)DefaultSize.Y);
        // Bands are checked in order, so each arm covers the range from the previous bound up to
        // its own. A 1366x768 screen gives about 0.71, which falls in the first band and returns
        // 0.9.
        return displayScale switch
        {
            < 0.9f => 0.9f,
            < 1.15f => 1f,
            < 1.4f => 1.15f,
            < 1.75f => 1.3f,
            < 2.25f => 1.5f,
            _ => 1.75f
        };
    }

    /// <summary>
    /// Writes every display key. The load result is ignored, so when the file cannot be read only
    /// the keys set here and later are saved.
    /// </summary>
    public static void Save(MainWindowPreference preference)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(Section, "window_width", preference.Size.X);
        config.SetValue(Section, "window_height", preference.Size.Y);
        config.SetValue(Section, "window_size_custom", preference.IsCustom);
        config.SetValue(Section, "ui_scale", preference.UiScale);
        config.SetValue(Section, "window_mode", (int)preference.Mode);
        // With a null position the coordinate keys are left alone, so any window_x and window_y
        // already in the file stay and are restored by the next Load.
        if (preference.Position is Vector2I position)
        {
            config.SetValue(Section, "window_x", position.X);
            config.SetValue(Section, "window_y", position.Y);
        }
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save window settings: {error}");
    }

    /// <summary>
    /// Returns true when the file cannot be read or the key is missing. Popups are therefore on
    /// unless explicitly turned off.
    /// </summary>
    public static bool LoadAuctionResultNotificationsEnabled()
    {
        var config = new ConfigFile();
        return config.Load(SettingsPath) != Error.Ok ||
            config.GetValue(NotificationSection, "auction_result_popups", true).AsBool();
    }

    public static void SaveAuctionResultNotificationsEnabled(bool enabled)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(NotificationSection, "auction_result_popups", enabled);
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save notification settings: {error}");
    }

    /// <summary>
    /// An unreadable file yields autosave enabled every 24 months. A readable file missing either
    /// key uses the same defaults per key.
    /// </summary>
    public static AutosavePreference LoadAutosavePreference()
    {
        var config = new ConfigFile();
        if (config.Load(SettingsPath) != Error.Ok)
            return new AutosavePreference(true, DefaultAutosaveIntervalMonths);

        bool enabled = config.GetValue(GameplaySection, "autosave_enabled", true).AsBool();
        int interval = Mathf.Clamp(
            config.GetValue(GameplaySection, "autosave_interval_months", DefaultAutosaveIntervalMonths).AsInt32(),
            MinimumAutosaveIntervalMonths,
            MaximumAutosaveIntervalMonths);
        return new AutosavePreference(enabled, interval);
    }

    public static void SaveAutosavePreference(AutosavePreference preference)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(GameplaySection, "autosave_enabled", preference.Enabled);
        // Clamped before writing, so an out-of-range interval from the caller is never persisted.
        config.SetValue(GameplaySection, "autosave_interval_months",
            Mathf.Clamp(preference.IntervalMonths, MinimumAutosaveIntervalMonths, MaximumAutosaveIntervalMonths));
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save gameplay settings: {error}");
    }

    /// <summary>
    /// Follows the same default-on rule as the auction popup setting, under the same notifications
    /// section.
    /// </summary>
    public static bool LoadTrackWorksTipEnabled()
    {
        var config = new ConfigFile();
        return config.Load(SettingsPath) != Error.Ok ||
            config.GetValue(NotificationSection, "track_works_tip", true).AsBool();
    }

    public static void SaveTrackWorksTipEnabled(bool enabled)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(NotificationSection, "track_works_tip", enabled);
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save notification settings: {error}");
    }

    /// <summary>
    /// Music defaults to 0.45 and sound effects to 0.75 when no value is stored. Both go through
    /// the clamped audio helpers below.
    /// </summary>
    public static float LoadMusicVolume() => LoadVolume("music_volume", 0.45f);
    public static void SaveMusicVolume(float volume) => SaveVolume("music_volume", volume);
    public static float LoadSoundEffectsVolume() => LoadVolume("sound_effects_volume", 0.75f);
    public static void SaveSoundEffectsVolume(float volume) => SaveVolume("sound_effects_volume", volume);

    public static TrainBellScope LoadTrainBellScope()
    {
        var config = new ConfigFile();
        if (config.Load(SettingsPath) != Error.Ok)
            return TrainBellScope.LocalPlayerOnly;
        int scope = config.GetValue(AudioSection, "train_bell_scope", (int)TrainBellScope.LocalPlayerOnly).AsInt32();
        // Undefined stored integers fall back to LocalPlayerOnly, the same value used when the
        // file is unreadable.
        return Enum.IsDefined(typeof(TrainBellScope), scope)
            ? (TrainBellScope)scope : TrainBellScope.LocalPlayerOnly;
    }

    public static void SaveTrainBellScope(TrainBellScope scope)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(AudioSection, "train_bell_scope", (int)scope);
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save train bell settings: {error}");
    }

    /// <summary>
    /// Falls back to "en" both when the file is unreadable and when the language key is absent.
    /// </summary>
    public static string LoadLanguageCode()
    {
        var config = new ConfigFile();
        return config.Load(SettingsPath) != Error.Ok
            ? "en"
            : config.GetValue(LocalisationSection, "language", "en").AsString();
    }

    /// <summary>
    /// Lets callers tell a language the player actually saved apart from the "en" fallback that
    /// LoadLanguageCode returns.
    /// </summary>
    public static bool HasLanguageSelection()
    {
        var config = new ConfigFile();
        return config.Load(SettingsPath) == Error.Ok && config.HasSectionKey(LocalisationSection, "language");
    }

    public static void SaveLanguageCode(string languageCode) =>
        SaveLocalisationValue("language", languageCode);

    /// <summary>
    /// Falls back to "£" both when the file is unreadable and when the key is absent.
    /// </summary>
    public static string LoadCurrencySymbol()
    {
        var config = new ConfigFile();
        return config.Load(SettingsPath) != Error.Ok
            ? "£"
            : config.GetValue(LocalisationSection, "currency_symbol", "£").AsString();
    }

    public static void SaveCurrencySymbol(string symbol) =>
        SaveLocalisationValue("currency_symbol", symbol);

    /// <summary>
    /// Shared by the language and currency savers, so both write to the localisation section and
    /// report the same warning text.
    /// </summary>
    private static void SaveLocalisationValue(string key, string value)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(LocalisationSection, key, value);
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save localisation settings: {error}");
    }

    /// <summary>
    /// An unreadable file returns the fallback as passed. A stored value is clamped to 0–1.
    /// </summary>
    private static float LoadVolume(string key, float fallback)
    {
        var config = new ConfigFile();
        return config.Load(SettingsPath) != Error.Ok
            ? fallback
            : Mathf.Clamp((float)config.GetValue(AudioSection, key, fallback).AsDouble(), 0f, 1f);
    }

    /// <summary>
    /// Clamps before writing, so a saved volume is always within 0–1.
    /// </summary>
    private static void SaveVolume(string key, float volume)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(AudioSection, key, Mathf.Clamp(volume, 0f, 1f));
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save audio settings: {error}");
    }

    /// <summary>
    /// Returns 0.5 when the file is unreadable.
    /// </summary>
    public static float LoadDepthOfFieldStrength()
    {
        var config = new ConfigFile();
        if (config.Load(SettingsPath) != Error.Ok)
            return 0.5f;
        // The float strength key takes priority. Without it, a boolean depth_of_field key maps
        // true to 0.5 and false to 0, and a missing key counts as true.
        if (config.HasSectionKey(GraphicsSection, "depth_of_field_strength"))
            return Mathf.Clamp((float)config.GetValue(GraphicsSection, "depth_of_field_strength", 0.5).AsDouble(), 0f, 1f);
        return config.GetValue(GraphicsSection, "depth_of_field", true).AsBool() ? 0.5f : 0f;
    }

    public static void SaveDepthOfFieldStrength(float strength)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        // Only the float key is written, so after the first save the boolean key is no longer
        // consulted.
        config.SetValue(GraphicsSection, "depth_of_field_strength", Mathf.Clamp(strength, 0f, 1f));
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save graphics settings: {error}");
    }

    public static MapSurroundingsMode LoadMapSurroundingsMode()
    {
        var config = new ConfigFile();
        if (config.Load(SettingsPath) != Error.Ok)
            return MapSurroundingsMode.WoodenTable;
        int mode = config.GetValue(GraphicsSection, "map_surroundings", (int)MapSurroundingsMode.WoodenTable).AsInt32();
        var loaded = Enum.IsDefined(typeof(MapSurroundingsMode), mode) ? (MapSurroundingsMode)mode : MapSurroundingsMode.WoodenTable;
        // Simple is never returned. It is read back as WoodenTable, even though
        // SaveMapSurroundingsMode will still store it.
        return loaded == MapSurroundingsMode.Simple ? MapSurroundingsMode.WoodenTable : loaded;
    }

    public static void SaveMapSurroundingsMode(MapSurroundingsMode mode)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(GraphicsSection, "map_surroundings", (int)mode);
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save graphics settings: {error}");
    }

    public static float LoadRollingLandscape()
    {
        var config = new ConfigFile();
        if (config.Load(SettingsPath) != Error.Ok)
            return 1f;
        // Defaults to full strength 1 when the key is absent, and clamps any stored value to 0–1.
        return Mathf.Clamp(config.GetValue(GraphicsSection, "rolling_landscape", 1f).AsSingle(), 0f, 1f);
    }

    public static void SaveRollingLandscape(float strength)
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        // Clamped to 0–1 before writing, matching the range LoadRollingLandscape enforces.
        config.SetValue(GraphicsSection, "rolling_landscape", Mathf.Clamp(strength, 0f, 1f));
        Error error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save rolling landscape setting: {error}");
    }
}
