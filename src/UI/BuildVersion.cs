/*
 * Reads the build's version once, from the assembly's informational version attribute, and falls
 * back to "development" when it is missing or blank. Release cuts that down to its core, and
 * Display adds a "v" prefix. The initialisers run in textual order, so Current must come before
 * Release and Release before Display.
 */
using System.Reflection;

namespace ValteBex.UI;

public static class BuildVersion
{
    public static string Current { get; } = Resolve();
    public static string Release { get; } = ResolveRelease(Current);
    public static string Display { get; } = $"v{Release}";

    private static string Resolve()
    {
        var informationalVersion = typeof(BuildVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
            return informationalVersion!;
        return "development";
    }

    private static string ResolveRelease(string informationalVersion)
    {
        // The fallback passes through unchanged, so Display becomes "vdevelopment".
        if (informationalVersion == "development")
            return informationalVersion;

        // Cuts at the first '-' or '+', so "1.4.0-beta+abc" and "1.4.0+abc" both give "1.4.0".
        var metadataIndex = informationalVersion.IndexOfAny(['-', '+']);
        return metadataIndex >= 0
            ? informationalVersion[..metadataIndex]
            : informationalVersion;
    }
}
