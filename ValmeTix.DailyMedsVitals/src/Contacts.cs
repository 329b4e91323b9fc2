using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals {
    /// <summary>
    /// One contact kept in settings["contacts"]. Role is "My information", "Clinician" or "ICE".
    /// </summary>
    internal sealed class ContactCard {
        public static readonly string[] Roles = { "My information", "Clinician", "ICE" };
        public readonly Dictionary<string, object> Data;
        public ContactCard(string role) { Data = new Dictionary<string, object> { { "Id", Guid.NewGuid().ToString("N") }, { "Role", role } }; }
        /// <summary>
        /// Copies the values, so an edit that is cancelled leaves the stored card as it was.
        /// </summary>
        public ContactCard(Dictionary<string, object> data) { Data = new Dictionary<string, object>(data); }
        public string Get(string key) { return Store.Text(Data, key); }
        public string Id { get { return Get("Id"); } }
        public string Role { get { return Get("Role"); } }
        public string DisplayName { get { return Get("Name") == "" ? Role : Get("Name"); } }
        /// <summary>
        /// Name and practice, as the clinician pickers list them: "Dr. Lee — Valley Clinic".
        /// </summary>
        public string Label { get { return Get("Practice") == "" ? DisplayName : DisplayName + " — " + Get("Practice"); } }
        public void Update(IDictionary<string, string> values) { foreach (var pair in values) Data[pair.Key] = pair.Value ?? ""; }
        /// <summary>
        /// Structural checks only: the form's own rules (required names, priorities) stay in the form.
        /// </summary>
        public void Validate() {
            if (Id == "") throw new InvalidDataException("A contact has no ID.");
            if (!Roles.Contains(Role)) throw new InvalidDataException("A contact has an unknown role: " + Role);
            if (Get("Photo") == "") return;
            byte[] photo;
            try { photo = Convert.FromBase64String(Get("Photo")); } catch (FormatException) { throw new InvalidDataException("The photo of " + DisplayName + " could not be read."); }
            if (photo.Length > ContactPhoto.MaximumBytes) throw new InvalidDataException("Choose an image smaller than 350 KB.");
        }
    }

    internal static class ContactBook {
        public static List<ContactCard> Read(Dictionary<string, object> settings) {
            object value; settings.TryGetValue("contacts", out value);
            return Store.ArrayOf(value).OfType<Dictionary<string, object>>().Select(data => new ContactCard(data)).ToList();
        }
        /// <summary>
        /// The clinician with this Id; a medication saved before contacts existed names its
        /// prescriber only, so a clinician of that name is the fallback.
        /// </summary>
        public static ContactCard Clinician(IEnumerable<ContactCard> cards, string id, string name) {
            var clinicians = cards.Where(c => c.Role == "Clinician").ToList();
            if (!string.IsNullOrWhiteSpace(id)) { var byId = clinicians.FirstOrDefault(c => c.Id == id); if (byId != null) return byId; }
            return string.IsNullOrWhiteSpace(name) ? null : clinicians.FirstOrDefault(c => string.Equals(c.Get("Name").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        public static void Validate(List<ContactCard> cards) {
            foreach (var card in cards) card.Validate();
            if (cards.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != cards.Count) throw new InvalidDataException("Two contacts share one ID.");
            if (cards.Count(c => c.Role == "My information") > 1) throw new InvalidDataException("My information already exists. Edit that record instead.");
        }
    }

    internal static class ContactFormatting {
        public static readonly string[] States = { "AL", "AK", "AS", "AZ", "AR", "CA", "CO", "CT", "DE", "DC", "FL", "GA", "GU", "HI", "ID", "IL", "IN", "IA", "KS", "KY", "LA", "ME", "MD", "MA", "MI", "MN", "MS", "MO", "MT", "NE", "NV", "NH", "NJ", "NM", "NY", "NC", "ND", "MP", "OH", "OK", "OR", "PA", "PR", "RI", "SC", "SD", "TN", "TX", "UT", "VT", "VI", "VA", "WA", "WV", "WI", "WY" };
        /// <summary>
        /// Ten digits, or eleven after a leading 1, become "(555) 123-4567"; anything else is kept
        /// as typed (trimmed), so a second pass changes nothing and it never throws.
        /// </summary>
        public static string Phone(string text) {
            text = (text ?? "").Trim();
            string digits = Regex.Replace(text, @"\D", "");
            if (digits.Length == 11 && digits[0] == '1') digits = digits.Substring(1);
            if (digits.Length != 10 || Regex.IsMatch(text, @"[A-Za-z]")) return text;
            return "(" + digits.Substring(0, 3) + ") " + digits.Substring(3, 3) + "-" + digits.Substring(6);
        }
        /// <summary>
        /// "" stays ""; "3/7/1950", "1950-03-07" and "03071950" all become "03/07/1950".
        /// </summary>
        public static string BirthDate(string text) {
            text = (text ?? "").Trim();
            if (text == "") return "";
            DateTime date;
            if (!DateTime.TryParseExact(text, new[] { "M/d/yyyy", "M-d-yyyy", "M.d.yyyy", "yyyy-M-d", "MMddyyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                throw new ArgumentException("Enter the date of birth as MM/DD/YYYY.");
            if (date > DateTime.Today) throw new ArgumentException("The date of birth cannot be in the future.");
            return date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Trims every text value, folds inner runs of spaces and writes a state code in capitals.
        /// </summary>
        public static void Normalize(ContactCard card) {
            foreach (var key in card.Data.Keys.ToList()) { var text = card.Data[key] as string; if (text != null && key != "Notes" && key != "Photo") card.Data[key] = Regex.Replace(text.Trim(), @"[ \t]+", " "); }
            if (card.Data.ContainsKey("State")) card.Data["State"] = card.Get("State").ToUpperInvariant();
        }
    }

    internal static class ContactPhoto {
        public const int MaximumBytes = 350000;
        public static string Import(string path) {
            if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Choose an image smaller than 350 KB.");
            return Convert.ToBase64String(File.ReadAllBytes(path));
        }
        /// <summary>
        /// Turns the image a quarter turn and encodes it again in its own format (PNG when that
        /// format has no encoder).
        /// </summary>
        public static string Rotate(string base64, bool clockwise) {
            using (var input = new MemoryStream(Convert.FromBase64String(base64)))
            using (var image = Image.FromStream(input))
            using (var output = new MemoryStream()) {
                var format = ImageCodecInfo.GetImageEncoders().Any(codec => codec.FormatID == image.RawFormat.Guid) ? image.RawFormat : ImageFormat.Png;
                image.RotateFlip(clockwise ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone);
                image.Save(output, format);
                if (output.Length > MaximumBytes) throw new InvalidDataException("Choose an image smaller than 350 KB.");
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }

    internal static class ContactAddressLayout {
        /// <summary>
        /// Moves the three inputs, with their captions, out of their EntryFields wrappers into one
        /// Town | State | ZIP row; the inputs stay the same controls.
        /// </summary>
        public static TableLayoutPanel Create(TextBox town, ComboBox state, TextBox zip) {
            var row = new TableLayoutPanel { ColumnCount = 3, RowCount = 2, Margin = new Padding(0, 0, 12, 12) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var inputs = new Control[] { town, state, zip };
            for (int column = 0; column < inputs.Length; column++) {
                var wrapper = inputs[column].Parent; var caption = wrapper.Controls.OfType<Label>().First();
                row.Controls.Add(caption, column, 0); row.Controls.Add(inputs[column], column, 1);
                inputs[column].Anchor = AnchorStyles.Left | AnchorStyles.Right;
                wrapper.Parent.Controls.Remove(wrapper); wrapper.Dispose();
            }
            row.Height = town.Height + row.Font.Height + 20;
            return row;
        }
    }
}
