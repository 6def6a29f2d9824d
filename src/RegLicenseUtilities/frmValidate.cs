/*
 * Registration dialog bound to one LicenseGenerator and password. The caller shows it modally, OK
 * saves the pasted text to the generator's LicensePath, and ValidKeyInfo afterwards checks that
 * file against the hashed password.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using BorlasRetail.Common.IO;
using PelnoNix.BaseRegLicense;

namespace PelnoNix.RegLicenseUtilities
{
    /// <summary>
    /// The registration form: the user pastes the licence text the vendor sent, and OK writes it to
    /// the generator's licence file.
    /// </summary>
    public class frmValidate : Form
    {
        private LicenseGenerator gen;
        private string pwd;
        private TextBox txtLicense;
        private Button btnOK;
        private Button btnCancel;

        public frmValidate(LicenseGenerator Generator, string Password)
        {
            this.gen = Generator;
            this.pwd = Password;
            this.InitializeComponent();
        }

        public LicenseGenerator Generator
        {
            get
            {
                return this.gen;
            }
        }

        /// <summary>
        /// False unless the form was closed with OK; else whether the licence file now holds a
        /// valid licence for the password.
        /// </summary>
        public bool ValidKeyInfo()
        {
            if (this.DialogResult != DialogResult.OK)
            {
                return false;
            }
            // The stored password is hashed with the generator's own HashData, the form
            // LicenseValid takes in the validation tests too.
            return this.Generator.LicenseValid(this.Generator.HashData(this.pwd), true);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string error = "";
            // Written as UTF-16 (Encoding.Unicode), the encoding the licence files are read back
            // with. DialogResult is set to OK only after the write call.
            FilesAndDir.WriteEncodedFile(this.Generator.LicensePath, this.txtLicense.Text, Encoding.Unicode, false, ref error);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Cancel closes the dialog through its own DialogResult with no handler, while OK goes
        /// through btnOK_Click. The tests press both through the form's AcceptButton and
        /// CancelButton.
        /// </summary>
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            this.txtLicense = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // txtLicense
            //
            this.txtLicense.Location = new System.Drawing.Point(12, 12);
            this.txtLicense.Multiline = true;
            this.txtLicense.Name = "txtLicense";
            this.txtLicense.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLicense.Size = new System.Drawing.Size(360, 180);
            this.txtLicense.TabIndex = 0;
            //
            // btnOK
            //
            this.btnOK.Location = new System.Drawing.Point(216, 204);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 204);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            //
            // frmValidate
            //
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 239);
            this.Controls.Add(this.txtLicense);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmValidate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Register";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
