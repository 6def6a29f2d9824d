using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PelnoNix.BaseRegLicense;

namespace LicenseDemo
{
    /// <summary>
    /// The caller's generator: a licence is "Name=Value" lines naming the serial, expiry, user data,
    /// company, licensee, this machine's ID and the password's hash.
    /// </summary>
    public class DemoLicenseGenerator : LicenseGenerator
    {
        private string machineID;
        private string pwd = "";

        /// <summary>
        /// Takes its arguments in the order RegistryLicenseProvider passes them.
        /// </summary>
        public DemoLicenseGenerator(string LicensePath, string KeyPath, string RegPath, enmRegHive RegistryHive) : base(KeyPath, LicensePath, RegPath, RegistryHive)
        {
        }

        /// <summary>
        /// The password whose hash GenerateLicense writes.
        /// </summary>
        public string Password
        {
            get
            {
                return this.pwd;
            }
            set
            {
                this.pwd = value;
            }
        }

        public override string GenerateLicense()
        {
            return "Serial=" + this.SerialNumber
                + "\nExpires=" + this.Expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "\nUserData=" + this.UserData.ToString(CultureInfo.InvariantCulture)
                + "\nCompany=" + this.Company
                + "\nCompanyID=" + this.CompanyID.ToString()
                + "\nLicensedTo=" + this.LicensedTo
                + "\nMachineID=" + this.GetDriveID("C")
                + "\nPassword=" + this.HashData(this.Password);
        }

        /// <summary>
        /// Fills the properties from the licence text; refuses one issued for another password hash.
        /// </summary>
        public override void ParseLicense(string Lic, string Password)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in Lic.Split('\n'))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    values[line.Substring(0, equals)] = line.Substring(equals + 1);
                }
            }
            if (values["Password"] != Password)
            {
                throw new InvalidOperationException("The licence was issued for another password.");
            }
            this.SerialNumber = values["Serial"];
            this.Expires = DateTime.ParseExact(values["Expires"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            this.UserData = int.Parse(values["UserData"], CultureInfo.InvariantCulture);
            this.Company = values["Company"];
            this.CompanyID = new Guid(values["CompanyID"]);
            this.LicensedTo = values["LicensedTo"];
            this.machineID = values["MachineID"];
        }

        public override void GenerateSerial(DateTime ExpireDate, int UserData)
        {
            this.Expires = ExpireDate;
            this.UserData = UserData;
            this.SerialNumber = Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public override string HashData(string Plain)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.Unicode.GetBytes(Plain)));
            }
        }

        public override string GetLicenseFromFileDecrypted(string Password, bool Parse = false)
        {
            string lic = this.crypt.Decrypt64(this.GetLicenseFromFile());
            if (Parse)
            {
                this.ParseLicense(lic, Password);
            }
            return lic;
        }

        /// <summary>
        /// True only for a licence file that decrypts, names this machine and has not expired; Parse
        /// reads its data and password check from the file, else the data parsed before counts.
        /// </summary>
        public override bool LicenseValid(string password, bool Parse = true)
        {
            try
            {
                this.GetLicenseFromFileDecrypted(password, Parse);
                return (this.machineID == this.GetDriveID("C")) && (this.Expires >= DateTime.Today);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
