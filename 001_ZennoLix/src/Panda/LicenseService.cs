/*
 * Gates program start on a license file stored in the all-users data folder. Verify loops until
 * that file deserializes: while the file is missing or unreadable, it asks the user for a COA
 * through a dialog type created by reflection, checks and normalizes the code, and then writes it
 * to the file on a BackgroundWorker while a connecting dialog is shown. m_Coa is the state shared
 * by the dialogs, the checks and the worker. If the user cancels, or the worker is still busy when
 * the connecting dialog returns, the process exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace ZennoLix.Panda
{
    public class LicenseService
    {
        #region Enum

        /// <summary>
        /// Loop state in Verify. The value passed to the input dialog picks which error message it
        /// shows, and only Verified ends the loop.
        /// </summary>
        enum Result
        {
            Missing,
            ServerUnavailable,
            InvalidCoa,
            CoaRegisted,
            Verified,
        };

        #endregion

        #region Fields

        /// <summary>
        /// Must be a type with a public parameterless constructor that implements ILicenseDialog. A
        /// fresh instance is created for every prompt and for every connecting dialog.
        /// </summary>
        Type m_DialogClass;        

        FileInfo m_LicenseFile;
        Uri m_Server;
        BackgroundWorker m_Worker;
        ILicenseDialog m_ConnectingDialog;

        /// <summary>
        /// Holds the COA across steps. It is read from the file, replaced by the dialog's text (or
        /// an empty string on cancel), normalized in Verify, and then written out by the worker.
        /// </summary>
        string m_Coa;
        string m_ProductCode;

        /// <summary>
        /// Maps each COA character to a value that feeds the XOR check in Verify. The dash maps to
        /// -1, so the check skips it.
        /// </summary>
        Dictionary<char, int> m_CoaCharMap = new Dictionary<char, int>();

        #endregion

        #region (Public) CTOR

        /// <summary>
        /// With a null server, Verify returns true at once. The license file is always named
        /// license.xml inside allUserDataFolder.
        /// </summary>
        public LicenseService(Type dialogClass, string productCode, Uri server, DirectoryInfo allUserDataFolder)
        {
            m_DialogClass = dialogClass;
            m_Worker = new BackgroundWorker();
            m_Worker.DoWork += new DoWorkEventHandler(_backgroundworker_dowork);
            m_Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundworker_completed);
            m_ProductCode = productCode;
            m_Server = server;

            // ----------------------------------------
            // Make License File Path
            // ----------------------------------------
            m_LicenseFile = new FileInfo(Path.Combine(allUserDataFolder.FullName, "license.xml"));

            // ------------------------------------------
            // Setup Char Map
            // ------------------------------------------
            m_CoaCharMap.Add('-', -1);
            m_CoaCharMap.Add('0', 0x0);
            m_CoaCharMap.Add('1', 0x1);
            m_CoaCharMap.Add('2', 0x2);
            m_CoaCharMap.Add('3', 0x3);
            m_CoaCharMap.Add('4', 0x4);
            m_CoaCharMap.Add('5', 0x5);
            m_CoaCharMap.Add('6', 0x6);
            m_CoaCharMap.Add('7', 0x7);
            m_CoaCharMap.Add('8', 0x8);
            m_CoaCharMap.Add('9', 0x9);
            m_CoaCharMap.Add('A', 0xA);
            m_CoaCharMap.Add('B', 0xB);
            m_CoaCharMap.Add('C', 0xC);
            m_CoaCharMap.Add('D', 0xD);
            m_CoaCharMap.Add('E', 0xE);
            m_CoaCharMap.Add('F', 0xF);
            m_CoaCharMap.Add('G', 0x10);
            m_CoaCharMap.Add('H', 0x11);
            m_CoaCharMap.Add('J', 0x12);
            m_CoaCharMap.Add('K', 0x13);
            m_CoaCharMap.Add('M', 0x14);
            m_CoaCharMap.Add('N', 0x15);
            m_CoaCharMap.Add('P', 0x16);
            m_CoaCharMap.Add('R', 0x17);
            m_CoaCharMap.Add('S', 0x18);
            m_CoaCharMap.Add('T', 0x19);
            m_CoaCharMap.Add('U', 0x1A);
            m_CoaCharMap.Add('V', 0x1B);
            m_CoaCharMap.Add('W', 0x1C);
            m_CoaCharMap.Add('X', 0x1D);
            m_CoaCharMap.Add('Y', 0x1E);
            m_CoaCharMap.Add('Z', 0x1F);

            m_CoaCharMap.Add('I', 0x1);
            m_CoaCharMap.Add('L', 0x1);

            m_CoaCharMap.Add('O', 0x0);
            m_CoaCharMap.Add('Q', 0x0);
        }

        #endregion

        #region (Public) Methods

        /// <summary>
        /// Returns true once the license file exists and deserializes. It has no false exit: a
        /// failed step either loops back to the dialog or ends the process.
        /// </summary>
        public bool Verify()
        {
            // If we don't need to verify, just return
            if (m_Server == null)
                return true;

            // Starts as Missing, so the first prompt uses the plain ShowEnterCoa message.
            Result result = Result.Missing;

            while(result != Result.Verified)
            {
                bool localLicenseIsBroken = false;

                // Check local license
                m_LicenseFile.Refresh();
                if(m_LicenseFile.Exists)
                {
                    // Any file that yields a LicenseRequestXml counts as verified. Only its Coa is
                    // used here, and it is not run through the format or checksum tests below.
                    LicenseRequestXml xml = ZennoLix.Utility.Xml.DeserializeToObject(typeof(LicenseRequestXml), m_LicenseFile) as LicenseRequestXml;

                    if (xml == null)
                    {
                        localLicenseIsBroken = true;
                    }
                    else
                    {
                        m_Coa = xml.Coa;
                        result = Result.Verified;
                        break;
                    }
                }
                else
                {
                    localLicenseIsBroken = true;
                }

                // --------------------------------------------------
                // We need to alter local license
                // --------------------------------------------------

                // This boolean value is used to 
                // determine that the user confirm to
                // update the license.
                if (localLicenseIsBroken)
                {
                    // Returning false means the user cancelled, which ends the process. On
                    // success, m_Coa holds the dialog's text.
                    if (!_show_input_dialog(result))
                        Environment.Exit(1);

                    // ----------
                    // Check COA
                    // ----------
                    Regex regex = new Regex("^[0-9a-hjkmnpr-zA-HJKMNPR-Z]{16}$", RegexOptions.CultureInvariant);
                    // The dashes are removed first, so the user may type any grouping. Exactly 16
                    // characters must remain, with I, L, O and Q excluded. The class allows lower
                    // case, which is upper-cased below.
                    if (!regex.IsMatch(m_Coa.Replace("-", "")))
                    {
                        result = Result.InvalidCoa;
                        continue;
                    }

                    // ---------------------------
                    // Normalize COA
                    // ---------------------------
                    m_Coa = m_Coa.ToUpperInvariant();
                    // The dashes are inserted from right to left, so earlier insertions do not
                    // shift later positions. For example, ABCD1234EFGH5678 becomes
                    // ABCD1234EFGH-5678, then ABCD1234-EFGH-5678, then ABCD-1234-EFGH-5678.
                    m_Coa = m_Coa.Replace("-", "");
                    m_Coa = m_Coa.Insert(12, "-");
                    m_Coa = m_Coa.Insert(8, "-");
                    m_Coa = m_Coa.Insert(4, "-");

                    // -----------------
                    // To validate COA
                    // -----------------
                    int counter = 0;
                    foreach (char c in m_Coa)
                    {
                        // Only positive values are XORed. The dash (-1) and '0' (0) are skipped.
                        // For example, 1100-0000-0000-0000 gives 1^1 = 0 and passes, while
                        // 1000-0000-0000-0000 leaves 1 and fails.
                        if (m_CoaCharMap.ContainsKey(c) && m_CoaCharMap[c] > 0)
                            counter = counter ^ m_CoaCharMap[c];
                    }

                    // A nonzero result reopens the dialog with the invalid-COA message, because
                    // result is InvalidCoa on the next pass.
                    if (counter != 0)
                    {
                        result = Result.InvalidCoa;
                        continue;
                    }
                }

                // Run async task
                m_Worker.RunWorkerAsync();

                // Show connecting dialog
                _show_connecting_dialog();

                // If cancel to verify, just exit
                if (m_Worker.IsBusy)
                    Environment.Exit(1);
            }

            // Reached only after the break above, so the value is always true at this point.
            return result == Result.Verified;
        }

        #endregion

        #region (Private) Methods

        /// <summary>
        /// Shows the message that matches state and returns whether the user confirmed. The dialog
        /// is prefilled with the current m_Coa, so the user can correct an entry that was rejected.
        /// </summary>
        private bool _show_input_dialog(Result state)
        {
            ILicenseDialog dlg = Activator.CreateInstance(m_DialogClass) as ILicenseDialog;

            if (dlg == null)
                throw new ArgumentException(GetType().ToString() + ": Cannot create ILicenseDialog");

            dlg.Coa = m_Coa;

            // ------------------------------
            // Wait for user click option
            // ------------------------------
            bool result = false;

            switch (state)
            {
                case Result.ServerUnavailable:
                    result = dlg.ShowEnterCoaWithServerError();
                    break;

                case Result.InvalidCoa:
                    result = dlg.ShowEnterCoaWithCoaInvalidError();
                    break;

                case Result.CoaRegisted:
                    result = dlg.ShowEnterCoaWithCoaRegisteredError();
                    break;

                default:
                    result = dlg.ShowEnterCoa();
                    break;
            }

            // On cancel, m_Coa is cleared, so a later prompt starts with an empty field.
            m_Coa = result ? dlg.Coa : string.Empty;

            return result;
        }

        /// <summary>
        /// Keeps this dialog in m_ConnectingDialog so that the worker's completion handler can
        /// close it. The process exit after ShowConnecting relies on that call returning only once
        /// the dialog is closed.
        /// </summary>
        private void _show_connecting_dialog()
        {
            m_ConnectingDialog = Activator.CreateInstance(m_DialogClass) as ILicenseDialog;

            if (m_ConnectingDialog == null)
                throw new ArgumentException(GetType().ToString() + ": Cannot create ILicenseDialog");

            m_ConnectingDialog.ShowConnecting();

            // If cancel to verify, just exit
            if (m_Worker.IsBusy)
                Environment.Exit(1);
        }

        /// <summary>
        /// Runs from RunWorkerCompleted. Clearing the field stops a second completion from closing
        /// a dialog that is already gone.
        /// </summary>
        private void _close_connecting_dialog()
        {
            if (m_ConnectingDialog != null)
            {
                m_ConnectingDialog.Close();
                m_ConnectingDialog = null;
            }
        }

        /// <summary>
        /// Runs on the worker thread. It writes the current m_Coa into license.xml, creating the
        /// data folder first if needed, so the next pass of the Verify loop finds the file and
        /// succeeds.
        /// </summary>
        private void _backgroundworker_dowork(object sender, DoWorkEventArgs e)
        {
            LicenseRequestXml m_XmlReq = new LicenseRequestXml();
            // Only the COA is filled in, so ProductCode and HardwareId are serialized with
            // whatever their default is.
            m_XmlReq.Coa = m_Coa;

            // Save license
            if (!m_LicenseFile.Directory.Exists)
                m_LicenseFile.Directory.Create();

            ZennoLix.Utility.Xml.SerializeToXml(m_XmlReq, m_LicenseFile.FullName, LicenseRequestXml.Namespace);
        }

        /// <summary>
        /// Fires when the worker finishes, whether the write succeeded or threw.
        /// </summary>
        private void _backgroundworker_completed(object sender, RunWorkerCompletedEventArgs e)
        {
            _close_connecting_dialog();
        }

        #endregion
    }
}
