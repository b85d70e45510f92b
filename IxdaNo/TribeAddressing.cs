/*
 * Interprets the list of names a command addresses. Blank entries are dropped. A null or empty
 * list selects the whole tribe, as does any entry equal to "tribe" or "everyone" regardless of
 * case. Matches tests one member against such a list, and DisplayNames renders the list as
 * readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdaNo
{
    public static class TribeAddressing
    {
        public const string WholeTribe = "tribe";
        public const string Everyone = "everyone";

        public static string[] Normalize(IEnumerable<string> names)
        {
            // A null sequence gives an empty array, which SelectsWholeTribe then treats as the
            // whole tribe.
            return names?.Where(name => !string.IsNullOrWhiteSpace(name)).ToArray() ?? Array.Empty<string>();
        }

        public static bool SelectsWholeTribe(IReadOnlyCollection<string> names)
        {
            return names == null || names.Count == 0 || names.Any(IsWholeTribeAlias);
        }

        public static bool Matches(IReadOnlyCollection<string> requestedNames, string memberName)
        {
            // Names are compared ignoring case, and a null member name is compared as an empty
            // string. The list is not normalized here, so a list of only blank entries has a
            // nonzero count and does not select the whole tribe.
            return SelectsWholeTribe(requestedNames) ||
                   requestedNames.Any(name => string.Equals(name, memberName ?? "", StringComparison.OrdinalIgnoreCase));
        }

        public static string DisplayNames(IEnumerable<string> names)
        {
            string[] normalized = Normalize(names);
            // An alias anywhere in the list turns the whole text into "Tribe", even when other
            // names are listed with it.
            if (SelectsWholeTribe(normalized))
            {
                return "Tribe";
            }
            if (normalized.Length == 1)
            {
                return normalized[0];
            }
            if (normalized.Length == 2)
            {
                return normalized[0] + " and " + normalized[1];
            }
            // Example: [a, b, c] gives "a, b and c".
            return string.Join(", ", normalized.Take(normalized.Length - 1)) + " and " + normalized[normalized.Length - 1];
        }

        static bool IsWholeTribeAlias(string name)
        {
            return string.Equals(name, WholeTribe, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, Everyone, StringComparison.OrdinalIgnoreCase);
        }
    }
}
