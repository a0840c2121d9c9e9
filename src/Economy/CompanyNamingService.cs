/*
 * Picks a default railway company name that stays the same for a given seed, player and city, and
 * does not clash with any existing name. A stable hash chooses a starting template, the templates
 * are tried in a ring from there, and the first name not already taken wins. Names are compared
 * case-insensitively. If every template is taken, it falls back to numbered "{city} Railway #n"
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteBex.Economy
{
    public static class CompanyNamingService
    {
        /// <summary>
        /// Each template takes (player, city); the list order matters because the hashed offset
        /// indexes into it.
        /// </summary>
        private static readonly Func<string, string, string>[] NameTemplates =
        {
            (_, city) => $"{city} Railway Company",
            (_, city) => $"{city} & District Railway",
            (_, city) => $"{city} Junction Railway",
            (_, city) => $"{city} Union Railway",
            (_, city) => $"{city} Lines",
            (player, _) => $"{player} Railways",
            (player, city) => $"{player} & {city} Railway",
            (_, city) => $"The {city} Railway",
            (_, city) => $"{city} & Western Railway",
            (_, city) => $"{city} & Northern Railway"
        };

        public static string CreateDefaultName(
            string playerName,
            string cityName,
            int seed,
            IEnumerable<string> existingNames)
        {
            var existing = existingNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: if the hash modulo 10 is 7, the loop below tries templates 7, 8, 9, 0, … 6
            // in turn.
            var offset = (int)(StableHash($"{seed}:{playerName}:{cityName}") % (uint)NameTemplates.Length);
            for (var i = 0; i < NameTemplates.Length; i++)
            {
                var candidate = NameTemplates[(offset + i) % NameTemplates.Length](playerName, cityName);
                if (!existing.Contains(candidate)) return candidate;
            }
            var baseName = $"{cityName} Railway";
            // This loop has no upper bound; it ends because the set of existing names is finite,
            // starting at "#2".
            for (var uniqueSuffix = 2;; uniqueSuffix++)
            {
                var candidate = $"{baseName} #{uniqueSuffix}";
                if (!existing.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// FNV-1a over the string's UTF-16 chars; unchecked lets the multiply wrap modulo 2^32, and
        /// unlike string.GetHashCode the result is the same on every run.
        /// </summary>
        private static uint StableHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (var character in value) { hash ^= character; hash *= 16777619; }
                return hash;
            }
        }
    }
}
