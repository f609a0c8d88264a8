/*
 * Turns typed text into a TimeSpan and milliseconds back into clock text. TryParse trims the input
 * and treats a comma as a decimal point. Text containing any letter goes to the unit parser; other
 * text is read as colon groups. Both routes end in TryFromSeconds, which rejects non-finite,
 * negative or over-large totals.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SELVEZO.MediaStudio.Services
{
    /// <summary>
    /// Parses intuitive time input so the user never has to know a
    /// particular syntax. Accepted forms:
    /// <list type="bullet">
    ///   <item>62 — 62 seconds (a plain number is always seconds)</item>
    ///   <item>1:30 — minutes:seconds</item>
    ///   <item>1:30:05 — hours:minutes:seconds</item>
    ///   <item>2m, 90s, 1h — with explicit units</item>
    /// </list>
    /// </summary>
    public static class TimeInputParser
    {
        public static bool TryParse(string? text, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // "1,5" reads as 1.5 seconds.
            var s = text.Trim().Replace(',', '.');

            if (s.Any(char.IsLetter))
                return TryParseUnits(s.ToLowerInvariant(), out value);

            var parts = s.Split(':');
            // Split always yields at least one part, so only four or more groups fail here. An
            // empty group such as "1:" fails the number parse below.
            if (parts.Length is < 1 or > 3) return false;

            double seconds = 0;
            for (var i = 0; i < parts.Length; i++)
            {
                var isLast = i == parts.Length - 1;
                if (!double.TryParse(parts[i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var number) || number < 0)
                    return false;
                // Only the trailing group may be fractional (30.5 seconds).
                if (!isLast && number != Math.Floor(number)) return false;
                // Interior groups are pure base-60.
                if (i > 0 && number >= 60) return false;
                // Each group shifts the total by 60: "1:30:05" gives (1*60+30)*60+5 = 5405 s. The
                // first group has no cap, so "90:00" is 5400 s.
                seconds = seconds * 60 + number;
            }
            return TryFromSeconds(seconds, out value);
        }

        private static bool TryParseUnits(string s, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            double seconds = 0;
            var number = string.Empty;
            var matchedUnit = false;

            foreach (var ch in s)
            {
                // Digits and dots build the pending number. Spaces are skipped, so "1 h 30 m"
                // parses.
                if (char.IsDigit(ch) || ch == '.')
                {
                    number += ch;
                    continue;
                }
                if (char.IsWhiteSpace(ch)) continue;

                if (number.Length == 0 || !double.TryParse(number,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    return false;

                // Any other character closes the number as its unit: "1h30m" is 3600 + 1800 = 5400
                // s. An unknown unit yields NaN, which fails the check below.
                seconds += ch switch
                {
                    'h' => n * 3600,
                    'm' => n * 60,
                    's' => n,
                    _ => double.NaN
                };
                if (double.IsNaN(seconds)) return false;
                number = string.Empty;
                matchedUnit = true;
            }

            // A number with no unit after it, as in "1h30", fails here.
            if (number.Length > 0 || !matchedUnit) return false;
            return TryFromSeconds(seconds, out value);
        }

        private static bool TryFromSeconds(double seconds, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) ||
                seconds < 0 || seconds > 1_000_000_000) return false;
            value = TimeSpan.FromSeconds(seconds);
            return true;
        }

        public static string Format(long milliseconds)
        {
            if (milliseconds < 0) milliseconds = 0;
            var t = TimeSpan.FromMilliseconds(milliseconds);
            // Hours appear only from one hour on and do not wrap at 24. 3,725,000 ms gives
            // "1:02:05", 65,000 ms gives "01:05", and negative input shows "00:00".
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes:00}:{t.Seconds:00}";
        }
    }
}
