using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using ValmeTix.DailyMedsVitals;
using Xunit;

namespace DailyMedsVitals.Tests
{
    public class CompleteBackupTests
    {
        [Fact]
        public void DamagedOrForeignArchiveIsRefused()
        {
            using (var folder = new TempFolder())
            {
                var store = new Store(folder.Path);
                var bytes = CompleteBackup.CreateBytes(store);
                // Half of a real archive is cut off, which loses the zip directory stored at the
                // end, and Read must fail with InvalidDataException.
                Assert.Throws<InvalidDataException>(() => CompleteBackup.Read(new MemoryStream(bytes.Take(bytes.Length / 2).ToArray())));
                Assert.Throws<InvalidDataException>(() => CompleteBackup.Read(new MemoryStream(Encoding.UTF8.GetBytes("not a zip"))));
                using (var zip = new MemoryStream())
                {
                    // This is a valid zip that holds only an empty history.json entry, so the
                    // archive itself opens and the refusal must come from checking its contents.
                    // leaveOpen is true so the stream outlives the archive's disposal and can be
                    // rewound.
                    using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true)) archive.CreateEntry("history.json");
                    zip.Position = 0;
                    Assert.Throws<InvalidDataException>(() => CompleteBackup.Read(zip));
                }
            }
        }

        [Fact]
        public void AutomaticBackupKeepsDailyAndWeeklyCopiesOutsideTheDataFolder()
        {
            using (var folder = new TempFolder())
            {
                var store = new Store(Path.Combine(folder.Path, "data"));
                store.SaveRecord(StoreTests.Vitals);
                var day = new DateTime(2026, 12, 16);
                // Sixteen runs go into the same copies folder, starting at the given day and
                // stepping back one day at a time for fifteen days.
                for (int i = 0; i < 16; i++) AutomaticBackup.Run(store, Path.Combine(folder.Path, "copies"), day.AddDays(-i));
                var managed = AutomaticBackup.ManagedFolder(Path.Combine(folder.Path, "copies"));
                // Only 14 daily copies remain, so two of the sixteen were pruned, and the copy for
                // the newest day must be among those kept.
                Assert.Equal(14, Directory.GetFiles(managed, "*-Auto-Daily-*").Length);
                Assert.True(File.Exists(AutomaticBackup.DailyPath(Path.Combine(folder.Path, "copies"), day)));
                Assert.Equal(3, Directory.GetFiles(managed, "*-Auto-Weekly-*").Length);
                // A copies folder that is the data folder itself is refused, which keeps backups
                // out of the folder they back up.
                Assert.Throws<InvalidDataException>(() => AutomaticBackup.Run(store, Path.Combine(folder.Path, "data"), day));
            }
        }
    }

    [Collection("stand-ins")]
    public class CloudAndLicenceTests
    {
        [Fact]
        public void CloudBackupSignsInRefusesUnpaidUploadAndRoundTripsOncePaid()
        {
            // A random address on every run keeps this account apart from accounts made by earlier
            // runs, so it begins unpaid.
            string email = "user-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            using (var folder = new TempFolder())
            {
                var store = new Store(Path.Combine(folder.Path, "data"));
                store.SaveRecord(StoreTests.Vitals);
                using (var client = new CloudBackupClient(store))
                {
                    client.SignIn(email, "correct horse", true);
                    Assert.Equal(email, client.SavedAccountEmail);
                    using (var other = new CloudBackupClient(new Store(Path.Combine(folder.Path, "other"))))
                        Assert.Contains("did not accept that email/password", Assert.Throws<InvalidOperationException>(() => other.SignIn(email, "wrong horse", false)).Message);
                    string code = CloudBackupCrypto.NewCode();
                    client.Enable(code);
                    // While the account is unpaid, Status reports canUpload as the text False. The
                    // refused Upload also turns Enabled off, so Enable must be called again after
                    // payment.
                    Assert.Equal("False", Store.Text(client.Status(), "canUpload"));
                    Assert.Throws<InvalidOperationException>(() => client.Upload());
                    Assert.False(client.Enabled);
                    MarkPaid(email, "correct horse");
                    client.Enable(code);
                    client.Upload();
                    var newest = client.List().First();
                    // The download is decrypted with the same code given to Enable and must read
                    // back as an archive whose history is exactly the one saved record.
                    var snapshot = CompleteBackup.Read(new MemoryStream(client.Download(Store.Text(newest, "id"), code)));
                    Assert.Equal(new[] { StoreTests.Vitals }, snapshot.History);
                    // A different fresh code cannot decrypt the same backup and fails as invalid
                    // data.
                    Assert.Throws<InvalidDataException>(() => client.Download(Store.Text(newest, "id"), CloudBackupCrypto.NewCode()));
                    client.DeleteAll();
                    Assert.Empty(client.List());
                }
            }
        }

        /// <summary>The billing stand-in answers unpaid; only this test's own call marks the account paid.</summary>
        static void MarkPaid(string email, string password)
        {
            // Signs in through the identity REST API with the same credentials to get an idToken.
            // It then posts that token as a bearer token, with the channel header, to the local
            // mark-paid endpoint. A non-success status fails the calling test.
            using (var http = new HttpClient())
            {
                var json = new JavaScriptSerializer();
                var signIn = http.PostAsync("https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=test", new StringContent(json.Serialize(new { email, password, returnSecureToken = true }), Encoding.UTF8, "application/json")).Result;
                var token = Store.Text(json.Deserialize<Dictionary<string, object>>(signIn.Content.ReadAsStringAsync().Result), "idToken");
                var request = new HttpRequestMessage(HttpMethod.Post, "https://localhost/api/stub/mark-paid");
                request.Headers.Add("Authorization", "Bearer " + token); request.Headers.Add("x-dmv-channel", "production");
                Assert.True(http.SendAsync(request).Result.IsSuccessStatusCode);
            }
        }
    }
}
