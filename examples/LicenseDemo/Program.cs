/*
 * Command-line front end for the demo licence. issue creates the folder's key when needed and
 * writes a licence file. check runs framework validation for both widget types on that folder.
 * register lets the user paste a licence through the form and then checks. Exit code 0 means
 * success, 1 an issue error or an unlicensed widget, and 2 a wrong argument list. Issue and Check
 * are public, so the tests drive the same paths.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using PelnoNix.BaseRegLicense;

namespace LicenseDemo
{
    /// <summary>
    /// issue FOLDER COMPANY YYYY-MM-DD USERDATA | check FOLDER | register FOLDER
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "issue")
            {
                try
                {
                    // Only InvalidOperationException from Issue is caught. A date not in
                    // yyyy-MM-dd form or a non-integer user-data argument throws out of Main from
                    // ParseExact or int.Parse.
                    Console.WriteLine(Issue(args[1], args[2], DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture), int.Parse(args[4], CultureInfo.InvariantCulture)).SerialNumber);
                    return 0;
                }
                catch (InvalidOperationException exception)
                {
                    Console.WriteLine(exception.Message);
                    return 1;
                }
            }
            if (args.Length == 2 && args[0] == "check")
            {
                return Check(args[1]);
            }
            if (args.Length == 2 && args[0] == "register")
            {
                DemoWidget widget = new DemoWidget(args[1]);
                // With IsShowRegForm on, this IsValid call is where the registration form opens,
                // as RegistrationFormTests rely on. The exit code comes only from the Check that
                // follows, which builds new widgets with the form flag off.
                widget.IsShowRegForm = true;
                License license;
                LicenseManager.IsValid(typeof(DemoWidget), widget, out license);
                return Check(args[1]);
            }
            Console.WriteLine("Usage: LicenseDemo issue FOLDER COMPANY YYYY-MM-DD USERDATA | check FOLDER | register FOLDER");
            return 2;
        }

        /// <summary>
        /// Makes the folder's key file when it is missing and writes a licence for this machine;
        /// throws with the Error text that GenerateLicenseFile returned.
        /// </summary>
        public static DemoLicenseGenerator Issue(string Folder, string Company, DateTime ExpireDate, int UserData)
        {
            DemoWidget widget = new DemoWidget(Folder);
            Directory.CreateDirectory(Folder);
            // An existing key file is kept, so issuing again in the same folder reuses its key. A
            // new key file holds a 2048-bit RSA key pair as XML, including the private parameters.
            if (!File.Exists(widget.KeyFilePath))
            {
                File.WriteAllText(widget.KeyFilePath, new RSACryptoServiceProvider(2048).ToXmlString(true));
            }
            // The licence path is empty in the constructor for the same reason as in
            // ShowValidatingForm: the licence file may not exist yet.
            DemoLicenseGenerator generator = new DemoLicenseGenerator("", widget.KeyFilePath, widget.RegKeyPath, widget.RegHive);
            generator.LicensePath = widget.LicenseFilePath;
            generator.Password = widget.Password;
            generator.Company = Company;
            // Every issue gets a fresh CompanyID. The company licence read back later carries this
            // value, as CompanyProviderGivesCompanyLicences checks.
            generator.CompanyID = Guid.NewGuid();
            generator.LicensedTo = Company;
            // The serial must exist before the file is written, because the written licence
            // contains it; the key tests find SerialNumber in the decrypted text.
            generator.GenerateSerial(ExpireDate, UserData);
            string result = generator.GenerateLicenseFile();
            // GenerateLicenseFile reports failure in its returned text rather than by throwing,
            // for example when no licence path is set. On success it returns the encrypted text it
            // wrote.
            if (result.StartsWith("Error"))
            {
                throw new InvalidOperationException(result);
            }
            return generator;
        }

        /// <summary>
        /// Validates both widgets and prints their licences; 1 when either is not licensed.
        /// </summary>
        public static int Check(string Folder)
        {
            // Both types share the folder's files, so one issued licence serves both. The loop
            // stops at the first unlicensed widget and returns 1 without checking the rest.
            foreach (DemoWidget widget in new DemoWidget[] { new DemoWidget(Folder), new DemoCompanyWidget(Folder) })
            {
                try
                {
                    BaseLicense license = (BaseLicense) LicenseManager.Validate(widget.GetType(), widget);
                    // When the provider returned a BaseCompanyLicense, its company fields are
                    // printed. Any other BaseLicense prints serial, expiry, user data and
                    // licensee.
                    BaseCompanyLicense company = license as BaseCompanyLicense;
                    Console.WriteLine(widget.GetType().Name + ": LicenseKey=" + license.LicenseKey);
                    if (company == null)
                    {
                        Console.WriteLine("  SerialNumber=" + license.SerialNumber + " Expire=" + license.Expire.ToString("yyyy-MM-dd") + " UserData=" + license.UserData + " LicensedTo=" + license.LicensedTo);
                    }
                    else
                    {
                        Console.WriteLine("  CompanyName=" + company.CompanyName + " CompanyID=" + company.CompanyID);
                    }
                }
                catch (LicenseException exception)
                {
                    Console.WriteLine("Not licensed: " + exception.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
