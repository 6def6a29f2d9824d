/*
 * Describes a licensed component to the licence provider. It supplies the licence file, key file,
 * registry location, password and identity that a generator needs, and it can open the
 * registration form. Both file paths come from the one folder given at construction. DemoWidget
 * and DemoCompanyWidget built on the same folder therefore read the same licence and key files,
 * and differ only in provider and ID.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using PelnoNix.BaseRegLicense;
using PelnoNix.RegLicenseUtilities;

namespace LicenseDemo
{
    /// <summary>
    /// A licensed component. Its licence and key files lie in the folder it is given. Under Mono a
    /// class without [Guid] has an empty Type.GUID, which GetLicense refuses.
    /// </summary>
    [LicenseProvider(typeof(RegistryLicenseProvider)), Guid("5D0C8F3E-2A41-4C7B-9E6A-1F3B8D2C7A50")]
    public class DemoWidget : Component, ILicensedObject
    {
        /// <summary>
        /// Used exactly as given. Path.Combine resolves a relative folder against the current
        /// directory and throws when it is null, so a bad folder only fails when a path property is
        /// read.
        /// </summary>
        private string folder;
        private bool showRegForm;

        public DemoWidget(string Folder)
        {
            this.folder = Folder;
        }

        public frmValidate ShowValidatingForm(Guid GUID)
        {
            // The licence path is left empty in the constructor and set afterwards. The
            // constructor refuses a licence path whose file is missing (see
            // ConstructorRefusesMissingLicFile), while the LicensePath setter accepts one, and at
            // registration the file usually does not exist yet.
            DemoLicenseGenerator generator = new DemoLicenseGenerator("", this.KeyFilePath, this.RegKeyPath, this.RegHive);
            generator.LicensePath = this.LicenseFilePath;
            frmValidate form = new frmValidate(generator, this.Password);
            form.ShowDialog();
            // Returned after the modal dialog has closed, so the caller can ask ValidKeyInfo
            // whether OK was pressed and whether the written text validates.
            return form;
        }

        public string LicenseFilePath
        {
            get
            {
                return Path.Combine(this.folder, "LicenseDemo.lic");
            }
        }

        public string KeyFilePath
        {
            get
            {
                return Path.Combine(this.folder, "LicenseDemo.key");
            }
        }

        public Type LicenseGeneratorType
        {
            get
            {
                return typeof(DemoLicenseGenerator);
            }
        }

        public void SetupKey(LicenseGenerator Generator)
        {
            Generator.KeyFilePath = this.KeyFilePath;
        }

        public Guid ID
        {
            get
            {
                // GUID of the runtime type, so a DemoCompanyWidget reports its own Guid attribute
                // rather than DemoWidget's, and the two get distinct licence keys.
                return this.GetType().GUID;
            }
        }

        public string Product
        {
            get
            {
                return "LicenseDemo";
            }
        }

        public string RegKeyPath
        {
            get
            {
                return "Software\\PelnoNix\\LicenseDemo";
            }
        }

        public enmRegHive RegHive
        {
            get
            {
                return enmRegHive.CurrentUser;
            }
        }

        public string Password
        {
            get
            {
                return "LicenseDemo";
            }
        }

        public bool IsShowRegForm
        {
            get
            {
                return this.showRegForm;
            }
            set
            {
                this.showRegForm = value;
            }
        }
    }

    /// <summary>
    /// The same component licensed to a company through CompanyRegistryLicenseProvider.
    /// </summary>
    [LicenseProvider(typeof(CompanyRegistryLicenseProvider)), Guid("8B7E2D14-6C3F-4A85-B1D9-0E4F7A6C2B93")]
    public class DemoCompanyWidget : DemoWidget
    {
        public DemoCompanyWidget(string Folder) : base(Folder)
        {
        }
    }
}
