/*
 * Normalizes typed text into a join code of at most four digits and checks whether a string is
 * already a complete code. Sanitize keeps the first four characters from '0' to '9' in order and
 * drops the rest, so "a1-2 34 5" gives "1234".
 */
using System.Text;
using UnityEngine;

namespace Lanmera.Networking
{
    public static class JoinCodeInput
    {
        public const int RequiredDigits = 4;

        public static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(RequiredDigits);
            for (var i = 0; i < value.Length; i++)
            {
                var character = value[i];
                // The char comparison passes only ASCII digits; other Unicode digits are dropped.
                if (character < '0' || character > '9')
                {
                    continue;
                }
                builder.Append(character);
                if (builder.Length == RequiredDigits)
                {
                    break;
                }
            }
            return builder.ToString();
        }

        public static bool IsComplete(string value)
        {
            // A four-character string passes only if Sanitize returns it unchanged, so "12a4"
            // fails.
            return value != null &&
                   value.Length == RequiredDigits &&
                   Sanitize(value) == value;
        }
    }
}
