/*
 * Checks the contact helpers: phone and birth date normalising, clinician lookup, validation of
 * cards and of the whole book, and photo import with rotation. Cards are built in memory, and
 * their Data dictionaries go under a contacts key in a plain settings dictionary, which is the
 * shape ContactBook.Read takes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ValmeTix.DailyMedsVitals;
using Xunit;

namespace DailyMedsVitals.Tests
{
    public class ContactTests
    {
        [Fact]
        public void PhoneAndBirthDateFormatting()
        {
            // A leading 1 country code, dashes and outer spaces are dropped, and formatting an
            // already formatted number gives the same text. Short numbers such as 911 and empty
            // input pass through unchanged.
            Assert.Equal("(555) 123-4567", ContactFormatting.Phone(" 1-555-123-4567 "));
            Assert.Equal("(555) 123-4567", ContactFormatting.Phone(ContactFormatting.Phone("5551234567")));
            Assert.Equal("911", ContactFormatting.Phone("911"));
            Assert.Equal("", ContactFormatting.Phone(""));
            // Month and day are zero-padded, and an impossible day such as February 30 throws.
            Assert.Equal("03/07/1950", ContactFormatting.BirthDate("3/7/1950"));
            Assert.Throws<ArgumentException>(() => ContactFormatting.BirthDate("02/30/1950"));
        }

        [Fact]
        public void ClinicianIsFoundByIdThenByLegacyName()
        {
            var lee = new ContactCard("Clinician"); lee.Update(new Dictionary<string, string> { { "Name", "Dr. Lee" }, { "Practice", "Valley Clinic" } });
            var friend = new ContactCard("ICE"); friend.Update(new Dictionary<string, string> { { "Name", "Dr. Lee" } });
            var settings = new Dictionary<string, object> { { "contacts", new object[] { friend.Data, lee.Data } } };
            var cards = ContactBook.Read(settings);
            // Lookup by id wins, and an id that belongs to a non-clinician card gives null rather
            // than that card. The name match ignores case and outer spaces and skips the ICE card
            // of the same name, even though that card comes first.
            Assert.Equal(lee.Id, ContactBook.Clinician(cards, lee.Id, "").Id);
            Assert.Equal(lee.Id, ContactBook.Clinician(cards, "", " dr. lee ").Id);
            Assert.Null(ContactBook.Clinician(cards, friend.Id, ""));
            Assert.Empty(ContactBook.Read(new Dictionary<string, object>()));
        }

        [Fact]
        public void BookRefusesDuplicateIdsASecondOwnerCardAndABadPhoto()
        {
            var me = new ContactCard("My information");
            ContactBook.Validate(new List<ContactCard> { me, new ContactCard("ICE") });
            // new ContactCard(me.Data) carries the same id, so the list holds one id twice.
            Assert.Throws<InvalidDataException>(() => ContactBook.Validate(new List<ContactCard> { me, new ContactCard(me.Data) }));
            Assert.Throws<InvalidDataException>(() => ContactBook.Validate(new List<ContactCard> { me, new ContactCard("My information") }));
            var odd = new ContactCard("Neighbour");
            // A card kind outside the known set fails its own validation.
            Assert.Throws<InvalidDataException>(() => odd.Validate());
            me.Data["Photo"] = "not base64!";
            Assert.Throws<InvalidDataException>(() => me.Validate());
        }

        [Fact]
        public void PhotoIsImportedAndRotatedAQuarterTurn()
        {
            using (var folder = new TempFolder())
            {
                string path = Path.Combine(folder.Path, "face.png");
                using (var bitmap = new Bitmap(40, 20)) { bitmap.SetPixel(0, 0, Color.Red); bitmap.Save(path, ImageFormat.Png); }
                // The 40x20 image has a red pixel at the top-left and is rotated with true. A
                // clockwise quarter turn sends (0,0) to (19,0) in the 20x40 result, which is what
                // the asserts check.
                string rotated = ContactPhoto.Rotate(ContactPhoto.Import(path), true);
                using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(rotated))))
                {
                    Assert.Equal(new Size(20, 40), image.Size);
                    Assert.Equal(Color.Red.ToArgb(), image.GetPixel(19, 0).ToArgb());
                }
                // A file of 350001 zero bytes must be refused on import.
                File.WriteAllBytes(path, new byte[350001]);
                Assert.Throws<InvalidDataException>(() => ContactPhoto.Import(path));
            }
        }
    }
}
