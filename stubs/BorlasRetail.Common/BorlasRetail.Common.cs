// Stand-in for BorlasRetail.Common, the company's shared library, which no package registry serves.
// It holds only the members that PelnoNix.BaseRegLicense calls, each doing the real work.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace BorlasRetail.Common
{
    public static class Constants
    {
        public enum MessageType
        {
            Information
        }
    }

    public static class FixIt
    {
        /// <summary>
        /// The exception's message followed by those of its inner exceptions.
        /// </summary>
        public static string ErrorDetails(Exception Ex)
        {
            StringBuilder details = new StringBuilder(Ex.Message);
            for (Exception inner = Ex.InnerException; inner != null; inner = inner.InnerException)
            {
                details.Append(" ---> ").Append(inner.Message);
            }
            return details.ToString();
        }
    }
}

namespace BorlasRetail.Common.IO
{
    public static class FilesAndDir
    {
        /// <summary>
        /// The environment variable's value, or "" when it is unset; a failure's message goes into
        /// Error.
        /// </summary>
        public static string GetEnvironmentInfo(string Name, ref string Error)
        {
            try
            {
                return Environment.GetEnvironmentVariable(Name) ?? "";
            }
            catch (Exception exception)
            {
                Error = exception.Message;
                return "";
            }
        }

        /// <summary>
        /// Writes Content in the given encoding, appending when Append is set; a failure's message
        /// goes into Error instead of a throw.
        /// </summary>
        public static void WriteEncodedFile(string FilePath, string Content, Encoding FileEncoding, bool Append, ref string Error)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(FilePath, Append, FileEncoding))
                {
                    writer.Write(Content);
                }
            }
            catch (Exception exception)
            {
                Error = exception.Message;
            }
        }
    }
}

namespace BorlasRetail.Common.Logger
{
    public static class Wrapper
    {
        /// <summary>
        /// Writes the message to the trace when WriteLog is set and shows it in a message box when
        /// ShowMessage is set. No caller sets SendMail, so it has no branch here.
        /// </summary>
        public static void ShowError(string Message, Constants.MessageType Type, bool WriteLog, bool SendMail, bool ShowMessage)
        {
            if (WriteLog)
            {
                Trace.WriteLine(Message, Type.ToString());
            }
            if (ShowMessage)
            {
                MessageBox.Show(Message, Type.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
