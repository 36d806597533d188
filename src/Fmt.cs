/*
 * Formats dates and byte sizes for display with the invariant culture, and produces the UTC ISO
 * timestamp text that Date can read back.
 */
using System;
using System.Globalization;

namespace SBGModLauncher
{
    static class Fmt
    {
        public static string Date(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            DateTimeOffset t;
            // Text with no offset is taken as UTC before conversion to local time, and text that
            // does not parse is returned unchanged.
            if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out t))
                return iso;
            return t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        public static string NowIso()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static string Size(long bytes)
        {
            if (bytes < 1024L) return bytes + " Б";
            // The "0.#" format drops a trailing zero: 1536 bytes gives "1.5 КБ" and 1024 gives "1
            // КБ".
            if (bytes < 1024L * 1024L) return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " КБ";
            return (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " МБ";
        }
    }
}
