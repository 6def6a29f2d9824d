/*
 * Exercises the licence library through the demo widget and program. The tests cover issuing to a
 * fresh temporary folder, reading the licence back plain and encrypted, supplying the key in
 * several ways, validating through LicenseManager and both providers, and registering through the
 * form. Each test makes its own folder with Given.NewFolder so files never collide, and creates
 * key and licence with Program.Issue. Windows the code opens are answered by Given.WhenFormOpens,
 * which must be armed before the call that shows them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LicenseDemo;
using PelnoNix.BaseRegLicense;
using PelnoNix.RegLicenseUtilities;
using Xunit;

namespace BaseRegLicense.Tests
{
    /// <summary>
    /// A licensed class whose ID is the empty GUID, which GetLicense refuses.
    /// </summary>
    [Guid("00000000-0000-0000-0000-000000000000")]
    public class UnidentifiedWidget : DemoWidget
    {
        public UnidentifiedWidget(string Folder) : base(Folder)
        {
        }
    }

    internal static class Given
    {
        /// <summary>
        /// Date only (Today carries no time of day), so the Expire read back from a licence can be
        /// compared for exact equality.
        /// </summary>
        public static readonly DateTime NextYear = DateTime.Today.AddYears(1);

        public static string NewFolder()
        {
            // Returns only a path. Program.Issue creates the folder later, and tests that never
            // issue use it as a location holding nothing.
            return Path.Combine(Path.GetTempPath(), "BaseRegLicense.Tests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// A generator for an issued licence, as GetLicense makes one: licence path first.
        /// </summary>
        public static DemoLicenseGenerator Reader(string Folder, string KeyPath = null)
        {
            DemoWidget widget = new DemoWidget(Folder);
            // A null KeyPath means the folder's key file. An empty string gives a generator with
            // no key, which the key tests then supply in other ways.
            return new DemoLicenseGenerator(widget.LicenseFilePath, KeyPath ?? widget.KeyFilePath, widget.RegKeyPath, widget.RegHive);
        }

        /// <summary>
        /// Starts a Windows Forms timer that hands the next open form to Act, so that a modal form
        /// or message box can be answered.
        /// </summary>
        public static void WhenFormOpens(Action<Form> Act)
        {
            // A Windows Forms timer ticks only while a message loop runs on this thread.
            // ShowDialog and message boxes run their own loop, so the tick fires while the test is
            // blocked inside the call that opened the window.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
                // Waits until the most recently opened form is visible. The timer is stopped
                // before Act, so Act runs only once even if it opens or closes forms.
                if (form != null && form.Visible)
                {
                    timer.Stop();
                    Act(form);
                }
            };
            timer.Start();
        }
    }

    public class LicenseFileTests
    {
        [Fact]
        public void IssuedFileHoldsTheGeneratedLicenceEncryptedAndCanBeReadBack()
        {
            string folder = Given.NewFolder();
            DemoLicenseGenerator generator = Program.Issue(folder, "Acme", Given.NextYear, 7);
            string written = File.ReadAllText(generator.LicensePath, Encoding.Unicode);
            Assert.Equal(written, generator.GetLicenseFromFile());
            // The file holds encrypted text. The issuing generator returns it as written, while a
            // separate reader with the same key file decrypts it to exactly GenerateLicense().
            Assert.Equal(generator.GenerateLicense(), Given.Reader(folder).GetLicenseFromFileDecrypted("", false));

            // Given text replaces the generated licence, and the value returned is the encrypted
            // form that was written.
            Assert.Equal(generator.GenerateLicenseFile("given text"), generator.GetLicenseFromFile());
            Assert.Equal("given text", Given.Reader(folder).GetLicenseFromFileDecrypted("", false));
        }

        [Fact]
        public void WithoutLicencePathWritingReturnsAnErrorAndReadingThrows()
        {
            DemoLicenseGenerator generator = new DemoLicenseGenerator("", "", "", enmRegHive.CurrentUser);
            // With no licence path, writing returns error text instead of throwing, but reading
            // throws InvalidOperationException.
            Assert.StartsWith("Error: You must specify", generator.GenerateLicenseFile());
            Assert.Throws<InvalidOperationException>(() => generator.GetLicenseFromFile());
        }

        [Fact]
        public void MissingLicenceFileIsReportedAndReadsEmpty()
        {
            DemoLicenseGenerator generator = new DemoLicenseGenerator("", "", "", enmRegHive.CurrentUser);
            generator.LicensePath = Path.Combine(Given.NewFolder(), "missing.lic");
            bool shown = false;
            // Armed before the read because the missing file is reported in a window that blocks
            // GetLicenseFromFile until it is closed. The read then yields an empty string.
            Given.WhenFormOpens(form =>
            {
                shown = true;
                form.Close();
            });
            Assert.Equal("", generator.GetLicenseFromFile());
            Assert.True(shown);
        }

        [Fact]
        public void ConstructorRefusesMissingLicFile()
        {
            // Reader passes the licence path to the constructor, which throws for a file that does
            // not exist.
            Assert.Throws<FileNotFoundException>(() => Given.Reader(Given.NewFolder()));
        }
    }

    public class KeyTests
    {
        [Fact]
        public void KeyFileXmlAndKeyValueEachDecryptWhatTheirKeyEncrypted()
        {
            string folder = Given.NewFolder();
            string serial = Program.Issue(folder, "Acme", Given.NextYear, 7).SerialNumber;
            string xml = File.ReadAllText(new DemoWidget(folder).KeyFilePath);

            // Three ways of giving the same key each decrypt the licence: the key file path, the
            // XML placed in keyValue, and SetKeyFromXML. With no key at all, decryption throws.
            Assert.Contains(serial, Given.Reader(folder).GetLicenseFromFileDecrypted("", false));

            DemoLicenseGenerator byValue = Given.Reader(folder, "");
            byValue.keyValue = xml;
            Assert.Contains(serial, byValue.GetLicenseFromFileDecrypted("", false));

            DemoLicenseGenerator byXml = Given.Reader(folder, "");
            byXml.SetKeyFromXML(xml);
            Assert.Contains(serial, byXml.GetLicenseFromFileDecrypted("", false));

            Assert.ThrowsAny<CryptographicException>(() => Given.Reader(folder, "").GetLicenseFromFileDecrypted("", false));
        }

        [Fact]
        public void FileWithoutKeyThrowsAndClearsKeyFilePath()
        {
            string folder = Given.NewFolder();
            Program.Issue(folder, "Acme", Given.NextYear, 7);
            DemoLicenseGenerator generator = Given.Reader(folder);
            string notAKey = Path.Combine(folder, "notakey.txt");
            File.WriteAllText(notAKey, "no key here");
            // The KeyFilePath setter refuses a file without a usable key and leaves the path empty
            // rather than pointing at the bad file.
            Assert.ThrowsAny<Exception>(() => generator.KeyFilePath = notAKey);
            Assert.Equal("", generator.KeyFilePath);
        }

        [Fact]
        public void KeyStoreGivesTheSameKeyForTheSameNameAndRefusesABlankOne()
        {
            string folder = Given.NewFolder();
            string store = "BaseRegLicense.Tests";
            DemoLicenseGenerator writer = new DemoLicenseGenerator("", "", "", enmRegHive.CurrentUser);
            writer.LicensePath = Path.Combine(folder, "stored.lic");
            // Two generators naming the same store get the same key, so one reads what the other
            // wrote. A blank name throws ArgumentNullException.
            writer.SetKeyFromStore(store);
            writer.GenerateLicenseFile("stored text");

            DemoLicenseGenerator reader = new DemoLicenseGenerator(writer.LicensePath, "", "", enmRegHive.CurrentUser);
            reader.SetKeyFromStore(store);
            Assert.Equal("stored text", reader.GetLicenseFromFileDecrypted("", false));
            Assert.Throws<ArgumentNullException>(() => reader.SetKeyFromStore(" "));
        }
    }

    public class ValidationTests
    {
        [Fact]
        public void IssuedLicenceValidatesWithItsData()
        {
            string folder = Given.NewFolder();
            DemoLicenseGenerator issued = Program.Issue(folder, "Acme", Given.NextYear, 7);
            // The default runtime context gives a RuntimeRegistryLicense whose fields come from
            // the issued licence. Its LicenseKey is the widget type's GUID as a string.
            RuntimeRegistryLicense license = Assert.IsType<RuntimeRegistryLicense>(LicenseManager.Validate(typeof(DemoWidget), new DemoWidget(folder)));
            Assert.Equal(typeof(DemoWidget).GUID.ToString(), license.LicenseKey);
            Assert.Equal(issued.SerialNumber, license.SerialNumber);
            Assert.Equal(Given.NextYear, license.Expire);
            Assert.Equal(7, license.UserData);
            Assert.Equal("Acme", license.LicensedTo);

            // A design-time context given directly to the provider yields the design-time licence
            // type instead.
            License designtime = new RegistryLicenseProvider().GetLicense(new DesigntimeLicenseContext(), typeof(DemoWidget), new DemoWidget(folder), true);
            Assert.IsType<DesigntimeRegistryLicense>(designtime);
        }

        [Fact]
        public void MissingExpiredOrForeignLicenceIsRefused()
        {
            string folder = Given.NewFolder();
            // Three refusals in turn on one folder. First there is no licence file, then a licence
            // expired yesterday, then a valid licence whose key file is afterwards replaced with a
            // new random key that did not encrypt it.
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(DemoWidget), new DemoWidget(folder)));

            Program.Issue(folder, "Acme", DateTime.Today.AddDays(-1), 7);
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(DemoWidget), new DemoWidget(folder)));

            Program.Issue(folder, "Acme", Given.NextYear, 7);
            File.WriteAllText(new DemoWidget(folder).KeyFilePath, new RSACryptoServiceProvider().ToXmlString(true));
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(DemoWidget), new DemoWidget(folder)));
        }

        [Fact]
        public void LicenceForAnotherPasswordOrMachineIsNotValid()
        {
            string folder = Given.NewFolder();
            DemoLicenseGenerator issued = Program.Issue(folder, "Acme", Given.NextYear, 7);
            DemoWidget widget = new DemoWidget(folder);
            DemoLicenseGenerator reader = Given.Reader(folder);
            // The validity check takes a password hash, so a different password fails against the
            // same file.
            Assert.True(reader.LicenseValid(reader.HashData(widget.Password)));
            Assert.False(reader.LicenseValid(reader.HashData("another password")));

            // The plain licence's drive ID for drive C is swapped for another ID of the same shape
            // and written back encrypted. The licence then fails on this machine, so the check
            // compares that ID with the local one.
            string foreign = issued.GenerateLicense().Replace(issued.GetDriveID("C"), "00-11-22-33-44-55@1234ABCD");
            issued.GenerateLicenseFile(foreign);
            Assert.False(reader.LicenseValid(reader.HashData(widget.Password)));
        }

        [Fact]
        public void EmptyIdIsRefused()
        {
            string folder = Given.NewFolder();
            Program.Issue(folder, "Acme", Given.NextYear, 7);
            // The folder holds a valid licence for DemoWidget, yet the provider throws
            // InvalidOperationException for UnidentifiedWidget, whose ID comes from its own Guid
            // attribute.
            Assert.Throws<InvalidOperationException>(() => new RegistryLicenseProvider().GetLicense(LicenseManager.CurrentContext, typeof(UnidentifiedWidget), new UnidentifiedWidget(folder), true));
        }

        [Fact]
        public void CompanyProviderGivesCompanyLicences()
        {
            string folder = Given.NewFolder();
            DemoLicenseGenerator issued = Program.Issue(folder, "Acme", Given.NextYear, 7);
            // DemoCompanyWidget reads the same files as DemoWidget. The company provider returns
            // company licence types carrying the name passed to Issue and the CompanyID it
            // generated.
            CompanyRuntimeLicense runtime = Assert.IsType<CompanyRuntimeLicense>(LicenseManager.Validate(typeof(DemoCompanyWidget), new DemoCompanyWidget(folder)));
            Assert.Equal("Acme", runtime.CompanyName);
            Assert.Equal(issued.CompanyID, runtime.CompanyID);

            License designtime = new CompanyRegistryLicenseProvider().GetLicense(new DesigntimeLicenseContext(), typeof(DemoCompanyWidget), new DemoCompanyWidget(folder), true);
            CompanyDesigntimeLicense company = Assert.IsType<CompanyDesigntimeLicense>(designtime);
            Assert.Equal(issued.CompanyID, company.CompanyID);
        }

        [Fact]
        public void DriveIdIsMacAtVolumeSerial()
        {
            string id = new DemoLicenseGenerator("", "", "", enmRegHive.CurrentUser).GetDriveID("C");
            // Expected form: six upper-case two-digit hex groups joined by hyphens, then an @,
            // then eight upper-case hex digits.
            Assert.Matches(new Regex("^([0-9A-F]{2}-){5}[0-9A-F]{2}@[0-9A-F]{8}$"), id);
        }
    }

    public class RegistrationFormTests
    {
        [Fact]
        public void LicencePastedIntoTheFormIsWrittenAndThenValidates()
        {
            string folder = Given.NewFolder();
            DemoWidget widget = new DemoWidget(folder);
            Program.Issue(folder, "Acme", Given.NextYear, 7);
            string sent = File.ReadAllText(widget.LicenseFilePath, Encoding.Unicode);
            // The licence text is kept and the file removed, so the widget starts unlicensed and
            // the text can be pasted as if it had been sent.
            File.Delete(widget.LicenseFilePath);

            widget.IsShowRegForm = true;
            Given.WhenFormOpens(form =>
            {
                form.Controls.OfType<TextBox>().Single().Text = sent;
                ((Button) form.AcceptButton).PerformClick();
            });
            License license;
            // Even after OK has written the pasted text, this IsValid call returns false. The file
            // does hold the text, and a later Validate with the form off succeeds.
            Assert.False(LicenseManager.IsValid(typeof(DemoWidget), widget, out license));
            Assert.Equal(sent, File.ReadAllText(widget.LicenseFilePath, Encoding.Unicode));

            widget.IsShowRegForm = false;
            Assert.IsType<RuntimeRegistryLicense>(LicenseManager.Validate(typeof(DemoWidget), widget));
        }

        [Fact]
        public void CancelledFormLeavesTheComponentUnlicensed()
        {
            string folder = Given.NewFolder();
            DemoWidget widget = new DemoWidget(folder);
            widget.IsShowRegForm = true;
            // Cancel closes the form without writing, so no licence file appears and validation
            // still throws.
            Given.WhenFormOpens(form => ((Button) form.CancelButton).PerformClick());
            License license;
            Assert.False(LicenseManager.IsValid(typeof(DemoWidget), widget, out license));
            Assert.False(File.Exists(widget.LicenseFilePath));
            widget.IsShowRegForm = false;
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(DemoWidget), widget));
        }
    }
}
