/*
 * Turns command-line arguments into trailer capture settings. Parse walks the list once. Value
 * options are accepted either as name=value in one argument or as the name followed by a separate
 * argument, and flags are given as bare names. All names match case-insensitively, and arguments
 * not recognised are skipped. Numbers are parsed with the invariant culture and range-checked, and
 * malformed input throws ArgumentException. When no shot was given the result is null, which is
 * how a caller learns that trailer capture was not requested.
 */
using System;
using System.Collections.Generic;

namespace ValteBex.Scenarios;

internal sealed record TrailerCaptureOptions
{
    public required TrailerWorldShotKind Shot { get; init; }
    /// <summary>
    /// These defaults equal the locals in Parse, so an instance built directly starts from the same
    /// 8-second clip with a screenshot at 4 seconds.
    /// </summary>
    public double DurationSeconds { get; init; } = 8.0;
    public double ScreenshotAtSeconds { get; init; } = 4.0;
    public string? ScreenshotPath { get; init; }
    public bool AutoQuit { get; init; }
    /// <summary>
    /// Only --trailer-ui clears this; no argument sets it back to true.
    /// </summary>
    public bool CleanWorld { get; init; } = true;
    public bool PlayMusic { get; init; } = true;
    public bool OpenNavigationBlind { get; init; }
    public string? LanguageCode { get; init; }
    public string? CurrencySymbol { get; init; }

    /// <summary>
    /// A later occurrence of an option overwrites an earlier one, so "--trailer-duration 5
    /// --trailer-duration 9" yields 9.
    /// </summary>
    public static TrailerCaptureOptions? Parse(IReadOnlyList<string> arguments)
    {
        string? shot = null;
        string? screenshotPath = null;
        double durationSeconds = 8.0;
        double screenshotAtSeconds = 4.0;
        bool autoQuit = false;
        bool cleanWorld = true;
        bool playMusic = true;
        bool openNavigationBlind = false;
        string? languageCode = null;
        string? currencySymbol = null;

        for (int index = 0; index < arguments.Count; index += 1)
        {
            string argument = arguments[index];
            // Each option tries the name=value form before the bare name, so one argument is
            // consumed per match and the loop moves on.
            if (TryReadInlineValue(argument, "--trailer-shot", out string inlineShot))
            {
                shot = inlineShot;
                continue;
            }

            if (Matches(argument, "--trailer-shot"))
            {
                // The following argument is taken as the value whatever it looks like, so
                // "--trailer-shot --trailer-ui" sets the shot to "--trailer-ui" and the flag is
                // never applied.
                shot = ReadNext(arguments, ref index, argument);
                continue;
            }

            if (TryReadInlineValue(argument, "--trailer-duration", out string inlineDuration))
            {
                durationSeconds = ParsePositiveDouble(inlineDuration, argument);
                continue;
            }

            if (Matches(argument, "--trailer-duration"))
            {
                durationSeconds = ParsePositiveDouble(ReadNext(arguments, ref index, argument), argument);
                continue;
            }

            // Because the tested prefix includes the equals sign, "--trailer-screenshot-at=3" does
            // not match here and reaches its own branch below.
            if (TryReadInlineValue(argument, "--trailer-screenshot", out string inlineScreenshotPath))
            {
                screenshotPath = inlineScreenshotPath;
                continue;
            }

            if (Matches(argument, "--trailer-screenshot"))
            {
                screenshotPath = ReadNext(arguments, ref index, argument);
                continue;
            }

            if (TryReadInlineValue(argument, "--trailer-screenshot-at", out string inlineScreenshotAt))
            {
                screenshotAtSeconds = ParseNonNegativeDouble(inlineScreenshotAt, argument);
                continue;
            }

            if (Matches(argument, "--trailer-screenshot-at"))
            {
                screenshotAtSeconds = ParseNonNegativeDouble(
                    ReadNext(arguments, ref index, argument),
                    argument);
                continue;
            }

            if (TryReadInlineValue(argument, "--trailer-language", out string inlineLanguage))
            {
                languageCode = inlineLanguage;
                continue;
            }

            if (Matches(argument, "--trailer-language"))
            {
                languageCode = ReadNext(arguments, ref index, argument);
                continue;
            }

            if (TryReadInlineValue(argument, "--trailer-currency", out string inlineCurrency))
            {
                currencySymbol = inlineCurrency;
                continue;
            }

            if (Matches(argument, "--trailer-currency"))
            {
                currencySymbol = ReadNext(arguments, ref index, argument);
                continue;
            }

            if (Matches(argument, "--trailer-auto-quit"))
            {
                autoQuit = true;
                continue;
            }

            if (Matches(argument, "--trailer-ui"))
            {
                cleanWorld = false;
                continue;
            }

            if (Matches(argument, "--trailer-no-music"))
            {
                playMusic = false;
                continue;
            }

            if (Matches(argument, "--trailer-navigation-blind"))
            {
                openNavigationBlind = true;
            }
        }

        // Without a shot every other option read above is discarded.
        if (string.IsNullOrWhiteSpace(shot))
        {
            return null;
        }

        // The screenshot time is clamped to the duration, so duration 6 with screenshot-at 10
        // gives 6. Whitespace-only path, language or currency supplied as a separate argument
        // become null here, whereas the inline form would already have thrown.
        return new TrailerCaptureOptions
        {
            Shot = TrailerModeBuilder.ParseShot(shot),
            DurationSeconds = durationSeconds,
            ScreenshotAtSeconds = Math.Min(screenshotAtSeconds, durationSeconds),
            ScreenshotPath = string.IsNullOrWhiteSpace(screenshotPath) ? null : screenshotPath,
            AutoQuit = autoQuit,
            CleanWorld = cleanWorld,
            PlayMusic = playMusic,
            OpenNavigationBlind = openNavigationBlind,
            LanguageCode = string.IsNullOrWhiteSpace(languageCode) ? null : languageCode,
            CurrencySymbol = string.IsNullOrWhiteSpace(currencySymbol) ? null : currencySymbol
        };
    }

    private static bool Matches(string argument, string name)
    {
        return string.Equals(argument, name, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryReadInlineValue(
        string argument,
        string name,
        out string value)
    {
        string prefix = name + "=";
        if (!argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = "";
            return false;
        }

        // Everything after the first equals sign is kept, so "--trailer-shot=a=b" gives "a=b".
        value = argument[prefix.Length..];
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} requires a value.");
        }

        return true;
    }

    private static string ReadNext(IReadOnlyList<string> arguments, ref int index, string argument)
    {
        // A value option that is the last argument has nothing to read, so it fails rather than
        // returning an empty value.
        if (index + 1 >= arguments.Count)
        {
            throw new ArgumentException($"{argument} requires a value.");
        }

        // Advancing the caller's index through ref makes the loop skip the consumed value instead
        // of treating it as an option.
        index += 1;
        return arguments[index];
    }

    private static double ParsePositiveDouble(string value, string argument)
    {
        // Invariant culture fixes the period as the decimal separator whatever the system locale,
        // so "2.5" parses and "2,5" fails; Float also accepts an exponent such as "1e1". Zero is
        // rejected here, so a clip always has some length.
        if (!double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed)
            || parsed <= 0.0)
        {
            throw new ArgumentException($"{argument} must be a positive number.");
        }

        return parsed;
    }

    private static double ParseNonNegativeDouble(string value, string argument)
    {
        // Unlike the duration, zero is accepted, allowing a screenshot at the very start of the
        // clip.
        if (!double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed)
            || parsed < 0.0)
        {
            throw new ArgumentException($"{argument} must be zero or a positive number.");
        }

        return parsed;
    }
}
