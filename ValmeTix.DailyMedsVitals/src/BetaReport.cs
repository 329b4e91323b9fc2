/*
 * Builds the text of a beta issue report and packages it for sending. Debug and Text produce
 * CRLF-separated text. Package zips the report with optional diagnostics and a PNG screenshot.
 * EmailDraft wraps a report and a package as a multipart .eml string, and Write saves bytes to
 * disk through a temporary file. BetaProfile stamps a settings dictionary with its creation time.
 * None of the methods keep state, and Package's output is the byte array EmailDraft attaches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ValmeTix.DailyMedsVitals
{
    /// <summary>The profile this installation's settings were started with.</summary>
    internal static class BetaProfile
    {
        /// <summary>Stamps a new (or older) settings object once, before it is first written.</summary>
        public static void Initialize(Dictionary<string, object> settings)
        {
            // The key is set only when it is missing, so later calls keep the first timestamp. The
            // value is written in the round-trip "o" format from UTC time.
            if (!settings.ContainsKey("profileCreatedUtc")) settings["profileCreatedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Formatting and packaging for the beta issue report.</summary>
    internal static class BetaReport
    {
        /// <summary>
        /// This is 10 MiB, or 10,485,760 bytes, the upper bound Package applies to a screenshot.
        /// </summary>
        public const int MaxImageBytes = 10 * 1024 * 1024;

        /// <summary>
        /// Size, DPI and font default to 0 when not supplied. The font is written with the
        /// invariant culture, so its decimal separator is always a dot.
        /// </summary>
        public static string Debug(string windows, string runtime, int history, int medications, int audits, int width = 0, int height = 0, int dpi = 0, float font = 0)
        {
            return "Daily Meds & Vitals Beta 0.1.76 sanitized debug dump\r\nWindows: " + windows + "\r\n.NET runtime: " + runtime + "\r\nLocal history record count: " + history + "\r\nMedication count: " + medications + "\r\nHistory audit action count: " + audits + "\r\nWindow client size: " + width + " x " + height + "\r\nDPI: " + dpi + "\r\nApp font points: " + font.ToString(CultureInfo.InvariantCulture) + "\r\nCloud sync: unavailable in beta\r\nNo record contents, medication/contact names, data-folder paths or account credentials included.";
        }

        public static string Text(string title, string page, string expected, string actual, string steps, DateTime utc)
        {
            // Title and what happened are required. Expected result and steps are trimmed without
            // a null check, so they must not be null, and page is inserted untrimmed.
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(actual)) throw new ArgumentException("Enter an issue title and what happened.");
            // The timestamp is converted to UTC and cut to whole seconds, and ToUniversalTime
            // treats an Unspecified-kind value as local time.
            return "Daily Meds & Vitals Beta 0.1.76 issue report\r\nCreated UTC: " + utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\r\nPage: " + page
                + "\r\n\r\nTitle: " + title.Trim() + "\r\n\r\nWhat happened:\r\n" + actual.Trim()
                + "\r\n\r\nExpected result:\r\n" + expected.Trim() + "\r\n\r\nSteps to reproduce:\r\n" + steps.Trim() + "\r\n";
        }

        public static byte[] Package(string report, string debug, byte[] png)
        {
            // These limits count UTF-16 characters, not bytes. The report is mandatory, while
            // diagnostics and screenshot may be null and are then left out of the zip.
            if (report == null || report.Length > 200000) throw new ArgumentException("Issue report is too large.");
            if (debug != null && debug.Length > 200000) throw new ArgumentException("Diagnostics are too large.");
            // An empty screenshot array is rejected as well as one above MaxImageBytes, so a
            // present image is 1 byte to 10 MiB.
            if (png != null && (png.Length <= 0 || png.Length > MaxImageBytes)) throw new ArgumentException("Screenshot must be smaller than 10 MB.");
            using (MemoryStream buffer = new MemoryStream())
            {
                // The archive leaves the buffer open, and its central directory is written only
                // when the archive is disposed. So the buffer must be copied after this inner
                // block ends.
                using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    Add(zip, "report.txt", Encoding.UTF8.GetBytes(report));
                    if (debug != null) Add(zip, "diagnostics.txt", Encoding.UTF8.GetBytes(debug));
                    if (png != null) Add(zip, "program-screenshot.png", png);
                }
                return buffer.ToArray();
            }
        }

        private static void Add(ZipArchive zip, string name, byte[] bytes)
        {
            // Each entry is opened, fully written and closed before the next is created, as Create
            // mode allows only one open entry at a time.
            using (Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) stream.Write(bytes, 0, bytes.Length);
        }

        private static string Base64Lines(byte[] bytes)
        {
            string value = Convert.ToBase64String(bytes);
            StringBuilder output = new StringBuilder();
            // The base64 text is split into 76-character lines, each ending in CRLF. For example,
            // 100 bytes give 136 characters, which become lines of 76 and 60. Empty input yields
            // an empty string.
            for (int offset = 0; offset < value.Length; offset += 76) output.Append(value.Substring(offset, Math.Min(76, value.Length - offset))).Append("\r\n");
            return output.ToString();
        }

        /// <summary>RFC 2047-encode a header as UTF-8 chunks of at most 45 bytes, never splitting a character.</summary>
        private static string HeaderWords(string value)
        {
            List<string> chunks = new List<string>();
            int offset = 0;
            while (offset < value.Length)
            {
                // Fifteen UTF-16 units encode to at most 45 UTF-8 bytes. A 20-character ASCII
                // subject gives chunks of 15 and 5. If the 15th unit is a high surrogate with more
                // text after it, only 14 are taken, so the pair moves to the next chunk.
                int take = Math.Min(15, value.Length - offset);
                if (offset + take < value.Length && char.IsHighSurrogate(value[offset + take - 1])) take -= 1;
                chunks.Add("=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value.Substring(offset, take))) + "?=");
                offset += take;
            }
            return string.Join("\r\n ", chunks);
        }

        /// <summary>Create an unsent .eml with the report and the already-sanitized package as base64 parts.</summary>
        public static string EmailDraft(string title, string report, byte[] package)
        {
            // Line breaks in the title become spaces, so it cannot start new header lines. A null
            // title leaves only the fixed prefix.
            string subject = "Daily Meds & Vitals Beta 0.1.76 — " + (title ?? "").Replace("\r", " ").Replace("\n", " ");
            // A fresh hyphen-free GUID gives each draft its own boundary string.
            string boundary = "DMVBeta" + Guid.NewGuid().ToString("N");
            // The body has two parts, the report as UTF-8 text and the package as a zip
            // attachment. Both are base64 in 76-character lines, and the boundary followed by two
            // hyphens closes the message.
            return "To: beta.reports@mail.example\r\nSubject: " + HeaderWords(subject) +
                "\r\nX-Unsent: 1\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n--" + boundary +
                "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Base64Lines(Encoding.UTF8.GetBytes(report)) + "--" + boundary +
                "\r\nContent-Type: application/zip; name=\"beta-issue-report.zip\"\r\nContent-Disposition: attachment; filename=\"beta-issue-report.zip\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Base64Lines(package) + "--" + boundary + "--\r\n";
        }

        public static void Write(string path, byte[] bytes)
        {
            // The temporary file sits beside the target, so the replace or move stays in the same
            // folder. The random suffix keeps concurrent writes to one path apart.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // If writing or swapping throws, the finally block removes the leftover temporary
            // file. After a successful swap that file no longer exists, so nothing is deleted.
            try
            {
                File.WriteAllBytes(temp, bytes);
                // An existing file is swapped with File.Replace and no backup is kept; otherwise
                // the temporary file is renamed into place.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
