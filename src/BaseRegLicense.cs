/*
 * Implements component-model licensing in which a license file, encrypted with an RSA key, decides
 * whether a component may be created at design time or at run time.
 * RegistryLicenseProvider.GetLicense casts the instance to ILicensedObject and builds that
 * object's LicenseGenerator subtype by reflection from its paths and hive. It then lets the object
 * load a key into the generator and asks the generator to validate the hashed password. On success
 * it copies the generator's expiry, serial, user data and licensee into a new runtime or
 * design-time BaseLicense. LicenseGenerator holds the shared state: the Encryptor wrapping the RSA
 * provider, the license and key paths, and the fields a license fills.
 * CompanyRegistryLicenseProvider runs the same flow and rewraps a non-null result with the
 * generator's company name and ID.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Microsoft.VisualBasic.CompilerServices;
using BorlasRetail.Common;
using BorlasRetail.Common.IO;
using BorlasRetail.Common.Logger;
using PelnoNix.RegLicenseUtilities;
using Interaction = Microsoft.VisualBasic.Interaction;
using MsgBoxStyle = Microsoft.VisualBasic.MsgBoxStyle;

namespace PelnoNix.BaseRegLicense
{
    /// <summary>
    /// Abstract base that subclasses complete with a license format: they build, parse, hash and
    /// validate, while this class keeps the RSA Encryptor, the file paths and the license
    /// properties. The provider creates it by reflection and reads Expires, SerialNumber, UserData
    /// and LicensedTo right after LicenseValid returns.
    /// </summary>
    public abstract class LicenseGenerator : System.ComponentModel.Component
    {
        /// <summary>
        /// Created by CommonNew inside the protected constructor, so every constructor path has it
        /// before KeyFilePath or keyValue import a key into its Protector.
        /// </summary>
        protected Encryptor crypt;
        protected string Regpth;
        private System.ComponentModel.IContainer components;
        protected enmRegHive RegHive;
        /// <summary>
        /// Unicode by default and used by GetLicenseFromFile; GenerateLicenseFile writes with
        /// Encoding.Unicode directly, so reading and writing stay matched only while this remains
        /// Unicode.
        /// </summary>
        protected Encoding enc;
        private string lp;
        private string lr;
        private string keypath;
        private string key;
        /// <summary>
        /// Starts at DateTime.MaxValue, is set to it again by the protected constructor, and
        /// changes only through the Expires setter.
        /// </summary>
        private DateTime expr = DateTime.MaxValue;
        private string cpny;
        private Guid cmpnyID = Guid.Empty;
        private string sin;
        private Version v = new Version(0, 0, 0, 0);
        protected Version curv = new Version(1, 0, 0, 0);
        private int ud;
        private string licenseCompany;
        /// <summary>
        /// The provider passes the object's password through HashData, calls LicenseValid with
        /// Parse true, and then reads this object's license properties, so whatever they hold at
        /// that point becomes the issued license.
        /// </summary>
        public abstract string GenerateLicense();
        public abstract void ParseLicense(string Lic, string Password);
        public abstract void GenerateSerial(DateTime ExpireDate, int UserData);
        public abstract string HashData(string Plain);
        public abstract string GetLicenseFromFileDecrypted(string Password, bool Parse = false);
        public abstract bool LicenseValid(string password, bool Parse = true);
        /// <summary>
        /// Runs from the protected constructor, before any derived constructor body, so an override
        /// can't rely on fields that body sets. The base version gives the Encryptor a new RSA
        /// provider, and the key setters later import XML into it.
        /// </summary>
        protected virtual void CommonNew()
        {
            RSACryptoServiceProvider protector = new RSACryptoServiceProvider();
            this.crypt = new Encryptor((RSACryptoServiceProvider) protector);
        }

        /// <summary>
        /// Chains to the protected constructor first, so crypt exists before the KeyFilePath setter
        /// imports the key. A key path to a missing file is skipped, leaving KeyFilePath null. A
        /// null or empty LicensePath skips all license-path handling.
        /// </summary>
        public LicenseGenerator(string KeyPath, string LicensePath, string RegPath, enmRegHive RegistryHive = enmRegHive.LocalMachine) : this()
        {
            if (File.Exists(KeyPath))
            {
                this.KeyFilePath = KeyPath;
            }
            if (Operators.CompareString(LicensePath, "", false) != 0)
            {
                this.LicensePath = LicensePath;
                // IndexOf > 0 matches ProgramData only after the first character. For example,
                // C:\ProgramData\App\x.lic (index 3) is checked as C:\Users\Public\App\x.lic,
                // while the LicensePath property keeps the original.
                if (LicensePath.IndexOf("ProgramData") > 0)
                {
                    LicensePath = LicensePath.Replace("ProgramData", "Users\\Public");
                }
                // The extension compare is binary, so it is case-sensitive. Only a .lic path has
                // to exist and otherwise throws FileNotFoundException; other paths may be absent.
                if (Operators.CompareString(Path.GetExtension(LicensePath), ".lic", false) == 0)
                {
                    if (!File.Exists(LicensePath))
                    {
                        throw new FileNotFoundException("Cannot find the needed license file to verify licenses.", LicensePath);
                    }
                }
            }
            this.RegHive = RegistryHive;
            this.Regpth = RegPath;
        }

        /// <summary>
        /// Registers the component so the container disposes it along with its other components.
        /// </summary>
        public LicenseGenerator(IContainer Container) : this()
        {
            Container.Add(this);
        }

        /// <summary>
        /// Every public constructor runs this first: it sets the defaults, creates the designer
        /// container, then calls CommonNew to create crypt.
        /// </summary>
        protected LicenseGenerator()
        {
            this.RegHive = enmRegHive.LocalMachine;
            this.enc = Encoding.Unicode;
            this.expr = DateTime.MaxValue;
            this.cmpnyID = Guid.Empty;
            this.v = new Version(0, 0, 0, 0);
            this.curv = new Version(1, 0, 0, 0);
            this.InitializeComponent();
            this.CommonNew();
        }

        /// <summary>
        /// Disposes only the designer container; crypt and its RSA provider are not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Encrypts either the subclass's GenerateLicense output (when data is null or empty, which
        /// CompareString treats alike) or the given data with Encrypt64. It writes the text as
        /// Unicode and returns the encrypted text. Failures come back as strings starting with
        /// "Error" rather than as exceptions, so callers must check that prefix before using the
        /// result.
        /// </summary>
        public virtual string GenerateLicenseFile(string data = "")
        {
            string str;
            if (Operators.CompareString(this.LicensePath, "", false) == 0)
            {
                str = "Error: You must specify a path in the constructor of this class to a file to be written to.";
            }
            else
            {
                string encrypted = "";
                try
                {
                    // Creates the directory of LicensePath and does nothing if it exists. A
                    // failure returns its message at once and skips encryption.
                    new DirectoryInfo(Path.GetDirectoryName(this.LicensePath)).Create();
                }
                catch (Exception exception)
                {
                    ProjectData.SetProjectError(exception);
                    str = "Error (Generate Request File (d.Create())): " + exception.Message;
                    ProjectData.ClearProjectError();
                    return str;
                }
                try
                {
                    if (Operators.CompareString(data, "", false) == 0)
                    {
                        encrypted = this.crypt.Encrypt64(this.GenerateLicense());
                    }
                    else
                    {
                        encrypted = this.crypt.Encrypt64(data);
                    }
                    string error = "";
                    // When the user profile path contains Users after its first character, as in
                    // C:\Users\name (index 3), the file goes to the Users\Public counterpart of a
                    // ProgramData path. This is the same rewrite GetLicenseFromFile applies before
                    // reading.
                    if (FilesAndDir.GetEnvironmentInfo("USERPROFILE", ref error).IndexOf("Users") > 0)
                    {
                        error = "";
                        FilesAndDir.WriteEncodedFile(this.LicensePath.Replace("ProgramData", "Users\\Public"), encrypted, Encoding.Unicode, false, ref error);
                    }
                    else
                    {
                        error = "";
                        FilesAndDir.WriteEncodedFile(this.LicensePath, encrypted, Encoding.Unicode, false, ref error);
                    }
                    str = encrypted;
                }
                catch (Exception exception)
                {
                    ProjectData.SetProjectError(exception);
                    // Encryption and write errors are returned as text too, so this method does
                    // not throw for them.
                    str = "Error in (Generate License/Request File) : " + exception.Message;
                    ProjectData.ClearProjectError();
                }
            }
            return str;
        }

        /// <summary>
        /// Returns the file text as written, decoded with enc and with no decryption. A missing
        /// file shows an information message and yields an empty string. A null or empty
        /// LicensePath throws instead.
        /// </summary>
        public virtual string GetLicenseFromFile()
        {
            if (Operators.CompareString(this.LicensePath, "", false) == 0)
            {
                throw new InvalidOperationException("You must specify a path in the constructor of this class to a file to be written to.");
            }
            StreamReader reader1 = null;
            // Rewrites the LicensePath property itself, so every later call sees the Users\Public
            // path.
            if (this.LicensePath.IndexOf("ProgramData") > 0)
            {
                this.LicensePath = this.LicensePath.Replace("ProgramData", "Users\\Public");
            }
            if (File.Exists(this.LicensePath))
            {
                try
                {
                    reader1 = new StreamReader(this.LicensePath, this.enc);
                    // Returning inside try still runs finally, which closes the reader; read
                    // errors propagate to the caller.
                    return reader1.ReadToEnd();
                }
                catch (Exception exception1)
                {
                    ProjectData.SetProjectError(exception1);
                    throw exception1;
                }
                finally
                {
                    if (reader1 != null)
                    {
                        reader1.Close();
                    }
                }
            }
            Wrapper.ShowError("License file not found - " + this.LicensePath, Constants.MessageType.Information, true, false, true);
            return "";
        }

        /// <summary>
        /// Joins the WMI MAC address and volumeSerialC with "@", so MAC m and serial s give "m@s".
        /// The two failures differ: a missing or empty serial returns "error", and an exception
        /// from the query returns an empty string.
        /// </summary>
        public string GetDriveID(string DriveLeter)
        {
            string str;
            WMI ident = new WMI();
            try
            {
                WMI.wmiInfo wmiInfo = ident.GetWmiInfo();
                if ((wmiInfo.volumeSerialC == null) || (Operators.CompareString(wmiInfo.volumeSerialC, "", false) == 0))
                {
                    str = "error";
                }
                else
                {
                    str = wmiInfo.MACAddress + "@" + wmiInfo.volumeSerialC;
                }
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception exception = exception1;
                str = "";
                ProjectData.ClearProjectError();
            }
            return str;
        }

        [Description("The path to store the license or license request file."), Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string LicensePath
        {
            get
            {
                return this.lp;
            }
            set
            {
                this.lp = value;
            }
        }

        public string LicenseReq
        {
            get
            {
                return this.lr;
            }
            set
            {
                this.lr = value;
            }
        }

        /// <summary>
        /// True only when the Encryptor reports setup and LicensePath is neither null nor empty;
        /// the non-short-circuit &amp; evaluates both sides every time.
        /// </summary>
        [Browsable(false)]
        public bool HaveSetup
        {
            get
            {
                return (this.crypt.HaveSetup & Operators.CompareString(this.LicensePath, "", false) != 0);
            }
        }

        /// <summary>
        /// Setting a path reads its XML and imports it into crypt.Protector before storing the
        /// path. Null, empty or blank values, and paths to missing files, store "" and leave the
        /// current key in place. An import failure stores "" and rethrows, and the reader is closed
        /// either way.
        /// </summary>
        [Description("The path to the key file used to decrypt or encrypt licenses and license requests."), Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string KeyFilePath
        {
            get
            {
                return this.keypath;
            }
            set
            {
                StreamReader reader = null;
                // CompareString treats null as empty, so a null value matches the first test and
                // Trim is never called on it.
                if ((Operators.CompareString(value, "", false) == 0) || (Operators.CompareString(value.Trim(), "", false) == 0))
                {
                    this.keypath = "";
                }
                else if (File.Exists(value))
                {
                    try
                    {
                        reader = new StreamReader(value);
                        this.crypt.Protector.FromXmlString(reader.ReadToEnd());
                        this.keypath = value;
                    }
                    catch (Exception exception1)
                    {
                        ProjectData.SetProjectError(exception1);
                        Exception exception = exception1;
                        this.keypath = "";
                        throw exception;
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }
                }
                else
                {
                    this.keypath = "";
                }
            }
        }

        /// <summary>
        /// Same contract as KeyFilePath, but the value is the key XML itself. A blank value clears
        /// the stored text without touching the provider, and a failed import clears it and
        /// rethrows.
        /// </summary>
        [Description("The path to the key file used to decrypt or encrypt licenses and license requests."), Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string keyValue
        {
            get
            {
                return this.key;
            }
            set
            {
                if ((Operators.CompareString(value, "", false) == 0) || (Operators.CompareString(value.Trim(), "", false) == 0))
                {
                    this.key = "";
                }
                else
                {
                    try
                    {
                        this.crypt.Protector.FromXmlString(value);
                        this.key = value;
                    }
                    catch (Exception exception1)
                    {
                        ProjectData.SetProjectError(exception1);
                        Exception exception = exception1;
                        this.key = "";
                        throw exception;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the provider with one bound to the named container in the machine key store, so
        /// the key lives outside this object. KeyFilePath and keyValue are not updated. Null, empty
        /// or whitespace names throw ArgumentNullException.
        /// </summary>
        public void SetKeyFromStore(string StoreName)
        {
            if ((Operators.CompareString(StoreName, "", false) == 0) || (Operators.CompareString(StoreName.Trim(), "", false) == 0))
            {
                throw new ArgumentNullException("StoreName", "You must specify a KeyContainerName to load the key from.");
            }
            CspParameters parameters = new CspParameters();
            parameters.KeyContainerName = StoreName;
            parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            this.crypt.Protector = new RSACryptoServiceProvider(parameters);
        }

        /// <summary>
        /// A fresh provider is installed before the import, so if FromXmlString throws, the
        /// previous key is already replaced and is not restored.
        /// </summary>
        public void SetKeyFromXML(string XML)
        {
            RSACryptoServiceProvider protector = new RSACryptoServiceProvider();
            this.crypt.Protector = protector;
            this.crypt.Protector.FromXmlString(XML);
        }

        [Browsable(false)]
        public Guid CompanyID
        {
            get
            {
                return this.cmpnyID;
            }
            set
            {
                this.cmpnyID = value;
            }
        }

        /// <summary>
        /// Reads back "" instead of null; CompanyRegistryLicenseProvider passes this value into the
        /// company license it builds.
        /// </summary>
        [Browsable(false)]
        public string Company
        {
            get
            {
                return (this.cpny ?? "");
            }
            set
            {
                this.cpny = value;
            }
        }

        [Browsable(false)]
        public virtual string SerialNumber
        {
            get
            {
                return this.sin;
            }
            set
            {
                this.sin = value;
            }
        }

        [Browsable(false)]
        public virtual DateTime Expires
        {
            get
            {
                return this.expr;
            }
            set
            {
                this.expr = value;
            }
        }

        [Browsable(false)]
        public virtual Version Version
        {
            get
            {
                return this.v;
            }
            set
            {
                this.v = value;
            }
        }

        [Description("Gets the version of license the generator will generate.")]
        public Version CurrentVersion
        {
            get
            {
                return this.curv;
            }
        }

        [Browsable(false)]
        public int UserData
        {
            get
            {
                return this.ud;
            }
            set
            {
                this.ud = value;
            }
        }

        [Browsable(false)]
        public string LicensedTo
        {
            get
            {
                return this.licenseCompany;
            }
            set
            {
                this.licenseCompany = value;
            }
        }
    }

    /// <summary>
    /// Registry hive handed to the generator; both LicenseGenerator constructors default to
    /// LocalMachine.
    /// </summary>
    public enum enmRegHive
    {
        CurrentUser,
        LocalMachine
    }

    /// <summary>
    /// Adds a company name and ID, fixed at construction, to a BaseLicense;
    /// CompanyRegistryLicenseProvider fills them from its generator.
    /// </summary>
    public abstract class BaseCompanyLicense : BaseLicense
    {
        protected string cmpny;
        protected Guid cmpnyID;

        public BaseCompanyLicense(Guid LicensedObjectID, string CompanyName, Guid CompanyID) : base(LicensedObjectID)
        {
            this.cmpny = CompanyName;
            this.cmpnyID = CompanyID;
        }

        public string CompanyName
        {
            get
            {
                return this.cmpny;
            }
        }

        public Guid CompanyID
        {
            get
            {
                return this.cmpnyID;
            }
        }
    }

    /// <summary>
    /// License handed back to LicenseManager. LicenseKey is the licensed object's ID as text, and
    /// the providers in this assembly set the expiry, serial and user data through the protected
    /// internal members.
    /// </summary>
    public abstract class BaseLicense : License
    {
        /// <summary>
        /// These are protected internal so the providers here can read the ID and assign sn
        /// directly when copying generator data.
        /// </summary>
        protected internal Guid LOID;
        protected internal string sn;
        private int ud;
        private DateTime dt;
        private string licenseCompany;

        protected internal BaseLicense(Guid LicenseObjectID)
        {
            this.LOID = LicenseObjectID;
        }

        public override string LicenseKey
        {
            get
            {
                return this.LOID.ToString();
            }
        }

        public string SerialNumber
        {
            get
            {
                return this.sn;
            }
        }

        public int UserData
        {
            get
            {
                return this.ud;
            }
        }

        public DateTime Expire
        {
            get
            {
                return this.dt;
            }
        }

        protected internal void SetExpire(DateTime ExpireDate)
        {
            this.dt = ExpireDate;
        }

        protected internal void SetUserData(int Data)
        {
            this.ud = Data;
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }

        public string LicensedTo
        {
            get
            {
                return this.licenseCompany;
            }
            set
            {
                this.licenseCompany = value;
            }
        }
    }

    public class CompanyDesigntimeLicense : BaseCompanyLicense
    {
        protected internal CompanyDesigntimeLicense(Guid LicensedObjectID, string CompanyName, Guid CompanyID) : base(LicensedObjectID, CompanyName, CompanyID)
        {
        }
    }

    /// <summary>
    /// Company-aware variant of the registry provider that uses the same validation and changes
    /// only the license type returned.
    /// </summary>
    public class CompanyRegistryLicenseProvider : RegistryLicenseProvider
    {
        public CompanyRegistryLicenseProvider()
        {
        }

        /// <summary>
        /// The base call runs the full flow and sets Generator, and a null result passes straight
        /// through. Otherwise only the ID is carried into a new company license chosen by usage
        /// mode, together with Generator's Company ("" if unset) and CompanyID. The base license's
        /// expiry, serial, user data and licensee are not copied.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type objType, object instance, bool allowExceptions)
        {
            License license;
            BaseLicense license1 = (BaseLicense) base.GetLicense(context, objType, instance, allowExceptions);
            if (license1 == null)
            {
                license = license1;
            }
            else if (context.UsageMode == LicenseUsageMode.Designtime)
            {
                license = new CompanyDesigntimeLicense(license1.LOID, base.Generator.Company, base.Generator.CompanyID);
            }
            else
            {
                license = new CompanyRuntimeLicense(license1.LOID, base.Generator.Company, base.Generator.CompanyID);
            }
            return license;
        }
    }

    public class CompanyRuntimeLicense : BaseCompanyLicense
    {
        protected internal CompanyRuntimeLicense(Guid LicensedObjectID, string CompanyName, Guid CompanyID) : base(LicensedObjectID, CompanyName, CompanyID)
        {
        }
    }

    public class DesigntimeRegistryLicense : BaseLicense
    {
        protected internal DesigntimeRegistryLicense(Guid LicenseObjectID) : base(LicenseObjectID)
        {
        }
    }

    /// <summary>
    /// LicenseProvider for components implementing ILicensedObject. It builds the object's
    /// LicenseGenerator, validates through it, and turns the generator's data into a runtime or
    /// design-time license.
    /// </summary>
    public class RegistryLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Replaced by each GetLicense call that reaches the reflection step, and by RequestLicense
        /// with the form's generator; subclasses read it through Generator.
        /// </summary>
        private LicenseGenerator gen;
        public bool isShowReqLicense;

        public RegistryLicenseProvider()
        {
            this.isShowReqLicense = false;
        }

        protected LicenseGenerator Generator
        {
            get
            {
                return this.gen;
            }
            set
            {
                this.gen = value;
            }
        }

        /// <summary>
        /// Returns null for "no license" and throws only for contract breaches, generator creation
        /// errors, or invalid licenses when allowExceptions is true. The checks run in this order:
        /// ID, form flag, file existence, generator creation, class GUID, then key setup and
        /// validation.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type objType, object instance, bool allowExceptions)
        {
            BaseLicense result;
            // The instance must implement ILicensedObject, or this cast throws.
            ILicensedObject licensedObject = (ILicensedObject)instance;
            if (licensedObject.ID.Equals(Guid.Empty))
            {
                throw new InvalidOperationException("You must return an ID that is not an empty GUID.  Change your implentation of ILicensedObject.");
            }
            // With the flag set, the registration form runs but this call still returns null; gen
            // may still be replaced by the form's generator.
            if (licensedObject.IsShowRegForm)
            {
                this.RequestLicense(context, allowExceptions, objType, licensedObject, instance);
                result = null;
            }
            else
            {
                try
                {
                    // A missing license file means no license and returns null even when
                    // allowExceptions is true.
                    if (!File.Exists(licensedObject.LicenseFilePath))
                    {
                        return null;
                    }
                    // These arguments, in this order, must match a public constructor of
                    // LicenseGeneratorType: license path, key path, registry path, hive. Any
                    // failure, including a missing constructor, is rethrown as a plain Exception
                    // carrying the method name and error details.
                    object[] args = new object[]
                    {
                        licensedObject.LicenseFilePath,
                        licensedObject.KeyFilePath,
                        licensedObject.RegKeyPath,
                        licensedObject.RegHive
                    };
                    this.gen = (LicenseGenerator)Activator.CreateInstance(licensedObject.LicenseGeneratorType, args);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    throw new Exception("Errors in " + MethodBase.GetCurrentMethod().Name + " " + FixIt.ErrorDetails(ex));
                }
                // Checked only after the generator is built, so a failure here leaves gen already
                // replaced.
                if (objType.GUID.Equals(Guid.Empty))
                {
                    throw new InvalidOperationException("You must return a non empty GUID in your ID property of your ILicensedObject implementation.");
                }
                string text = licensedObject.ID.ToString();
                if (text == null || Operators.CompareString(text, "", false) == 0)
                {
                    result = null;
                }
                else
                {
                    try
                    {
                        // SetupKey lets the object load its key into the new generator before
                        // validation. The password goes through the generator's HashData, and the
                        // values of Expires, SerialNumber, UserData and LicensedTo after
                        // LicenseValid returns are copied into the license.
                        licensedObject.SetupKey(this.Generator);
                        if (this.Generator.LicenseValid(this.Generator.HashData(licensedObject.Password), true))
                        {
                            BaseLicense baseLicense;
                            // Runtime gets a RuntimeRegistryLicense; the only other usage mode,
                            // design time, gets a DesigntimeRegistryLicense.
                            if (context.UsageMode == LicenseUsageMode.Runtime)
                            {
                                baseLicense = new RuntimeRegistryLicense(licensedObject.ID);
                            }
                            else
                            {
                                baseLicense = new DesigntimeRegistryLicense(licensedObject.ID);
                            }
                            baseLicense.SetExpire(this.gen.Expires);
                            baseLicense.sn = this.Generator.SerialNumber;
                            baseLicense.SetUserData(this.Generator.UserData);
                            baseLicense.LicensedTo = this.Generator.LicensedTo;
                            result = baseLicense;
                        }
                        else
                        {
                            if (!licensedObject.IsShowRegForm)
                            {
                                result = null;
                            }
                            else
                            {
                                BaseLicense baseLicense = this.RequestLicense(context, allowExceptions, objType, licensedObject, instance);
                                if (baseLicense != null)
                                {
                                    result = baseLicense;
                                }
                                else
                                {
                                    // The message shows only when exceptions are allowed; either
                                    // way the result is null.
                                    if (allowExceptions)
                                    {
                                        Wrapper.ShowError("Your license is invalid.", Constants.MessageType.Information, false, false, true);
                                    }
                                    result = null;
                                }
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        // Any exception from key setup, hashing or validation becomes a
                        // LicenseException when exceptions are allowed, and null otherwise.
                        ProjectData.SetProjectError(ex2);
                        Exception inner = ex2;
                        if (allowExceptions)
                        {
                            throw new LicenseException(objType, instance, "Your license is invalid.", inner);
                        }
                        result = null;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shows the object's validation form and, when ValidKeyInfo accepts the entered key,
        /// builds a license from the form's generator. Failures before the form returns are
        /// rethrown or turned into null according to allowexceptions. Failures after it are always
        /// rethrown as a plain Exception carrying only the message.
        /// </summary>
        private BaseLicense RequestLicense(LicenseContext Context, bool allowexceptions, Type type, ILicensedObject lo, object instance)
        {
            Type typeFromHandle = typeof(ILicensedObject);
            BaseLicense result;
            frmValidate frmValidate;
            try
            {
                frmValidate = lo.ShowValidatingForm(lo.ID);
                // A null form counts as a contract breach; with allowexceptions false, the catch
                // below swallows it and returns null.
                if (frmValidate == null)
                {
                    throw new InvalidOperationException("You must show your version of " + typeof(frmValidate).FullName + " in ShowValidatingForm of your implementation of " + typeFromHandle.FullName + " and set the return of that function to that instance.");
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                Exception inner2 = ex2;
                if (allowexceptions)
                {
                    throw inner2;
                }
                result = null;
                ProjectData.ClearProjectError();
                return result;
            }
            try
            {
                // A rejected key gives null; the critical message box appears only when exceptions
                // are allowed.
                if (!frmValidate.ValidKeyInfo())
                {
                    if (allowexceptions)
                    {
                        Interaction.MsgBox("You do not have a license to run this program.\r\nError discovered in RegistryLicenseProvider.RequestLicense", MsgBoxStyle.Critical, "Error");
                    }
                    result = null;
                }
                else
                {
                    // Adopts the form's generator, so later reads of Generator see the one that
                    // accepted the key.
                    this.gen = frmValidate.Generator;
                    BaseLicense baseLicense2;
                    if (Context.UsageMode == LicenseUsageMode.Runtime)
                    {
                        baseLicense2 = new RuntimeRegistryLicense(lo.ID);
                    }
                    else
                    {
                        baseLicense2 = new DesigntimeRegistryLicense(lo.ID);
                    }
                    // Unlike the license built in GetLicense, LicensedTo is not copied here.
                    baseLicense2.SetExpire(this.Generator.Expires);
                    baseLicense2.sn = this.Generator.SerialNumber;
                    baseLicense2.SetUserData(this.Generator.UserData);
                    result = baseLicense2;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception inner = ex;
                throw new Exception(inner.Message);
            }
            return result;
        }
    }

    public class RuntimeRegistryLicense : BaseLicense
    {
        public RuntimeRegistryLicense(Guid LicensedObjectID) : base(LicensedObjectID)
        {
        }
    }

    /// <summary>
    /// Message fragments shared within this assembly.
    /// </summary>
    public class Strings
    {
        internal static string ErrorIn = "Ошибка в ";
        internal static string Errors = "Ошибка! ";
        internal static string ErrorDetails = "данные в момент ошибки";
    }

    /// <summary>
    /// Contract between a licensed component and RegistryLicenseProvider. ID must not be empty, and
    /// LicenseGeneratorType must name a LicenseGenerator subclass with a public (string, string,
    /// string, enmRegHive) constructor. ShowValidatingForm must return the form it showed.
    /// </summary>
    public interface ILicensedObject
    {
        frmValidate ShowValidatingForm(Guid GUID);

        string LicenseFilePath { get; }

        string KeyFilePath { get; }

        Type LicenseGeneratorType { get; }

        /// <summary>
        /// Called with the newly created generator before validation, so the object can load a key,
        /// for example through KeyFilePath, keyValue, SetKeyFromStore or SetKeyFromXML.
        /// </summary>
        void SetupKey(LicenseGenerator Generator);

        Guid ID { get; }

        string Product { get; }

        string RegKeyPath { get; }

        enmRegHive RegHive { get; }

        /// <summary>
        /// Passed through the generator's HashData before LicenseValid receives it.
        /// </summary>
        string Password { get; }

        /// <summary>
        /// When true, GetLicense goes straight to the registration form instead of reading the
        /// license file.
        /// </summary>
        bool IsShowRegForm { get; }
    }
}
