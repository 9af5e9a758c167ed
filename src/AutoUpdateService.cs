/*
 * A Windows service that checks the registry for a pending update and installs it when one is
 * found. A one-shot timer fires five seconds after start and then hourly. Each tick reads the
 * AutoUpdate value, which holds base64 text, decodes it to a JSON key/value list and downloads the
 * installer from its "Url" entry into the install path. The download's completion handler checks
 * the file's Authenticode signature and publisher before running msiexec. It then deletes the
 * AutoUpdate value. Every step reads its paths and install type from the registry through
 * UpiHelper rather than passing them along.
 */
using BRARENEX.Service.AutoUpdate.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;

namespace BRARENEX.Service.AutoUpdate
{
    /// <summary>
    /// One entry of the decoded update payload; only the entry whose Key is exactly "Url" is read.
    /// </summary>
    public class DetailKeyValuePairModel
    {
        public string Key;
        public string Value;
    }
    internal class AutoUpdateService : ServiceBase
    {
        private System.Diagnostics.EventLog eventLog1;
        /// <summary>
        /// Each LogErrorMsg call deletes the log file before writing, so the log holds only the
        /// latest message.
        /// </summary>
        UpiHelper _logError = null;

        /// <summary>
        /// Non-repeating, so every tick must start it again; this keeps one check from overlapping
        /// the next.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer();
        int lastHour = -1;

        private System.ComponentModel.IContainer components = null;

        public AutoUpdateService()
        {
            InitializeComponent();
            _logError = new UpiHelper();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                this.timer.AutoReset = false;
                this.timer.Interval = 5000;  // 60000 = 60seconds
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnElapsedTime);
                this.timer.Enabled = true;
            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
            }
        }

        protected override void OnStop()
        {
            this.timer.Stop();
        }

        protected override void OnContinue()
        {
            // Resumes with the current Interval: five seconds if no tick has run yet, otherwise
            // one hour.
            this.timer.Start();
        }

        protected override void OnPause()
        {
            this.timer.Stop();
        }

        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            try
            {
                this.timer.Stop();
                StartOper();
            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
            }
            finally
            {
                // Runs even when StartOper throws, so checks keep coming hourly. DownloadInstaller
                // is async void and returns to StartOper at its first await, so the timer restarts
                // while the download may still be running.
                this.timer.Interval = 3.6e+6; //1 hour 
                this.timer.Start();
            }
        }
        public void StartOper()
        {
            try
            {
                UpiHelper handler = new UpiHelper();
                // GetRegistryValue returns an empty string when the key or value is missing, so an
                // empty result means no update is pending.
                string updateVal = handler.GetRegistryValue(Constants.Update);
                if (!string.IsNullOrWhiteSpace(updateVal))
                {
                    DownloadInstaller(updateVal);
                }
            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
            }

        }
        private async void DownloadInstaller(string updateVal)
        {
            try
            {
                UpiHelper upiHelper = new UpiHelper();
                string installedPath = upiHelper.GetRegistryValue(Constants.InstallPath);
                string installType = upiHelper.GetRegistryValue(Constants.InstallType);
                // The payload is base64 of UTF-8 JSON, an array of objects with Key and Value
                // fields.
                byte[] data = Convert.FromBase64String(updateVal);
                string decodedString = Encoding.UTF8.GetString(data);
                // Unparsable JSON gives an empty list rather than an exception.
                IList<DetailKeyValuePairModel> details = DeserializeDetails(decodedString);
                var url = details.FirstOrDefault(a => a.Key == "Url");
                // The comparison is case-sensitive. Any install type other than "primary" or
                // "secondary" downloads nothing.
                if (installType.Equals("primary"))
                {
                    using (var client = new WebClient())
                    {
                        Uri urlAddress = new Uri(url.Value);
                        // The install runs from the completion event, which is raised even when
                        // the download fails or is cancelled; it then installs nothing.
                        client.DownloadFileCompleted += DownloadProgressAndInstall;
                        // The file name is appended directly to InstallPath, so that value must
                        // end with a path separator.
                        await client.DownloadFileTaskAsync(urlAddress, installedPath + Constants.PrimaryInstallerFile);
                    }
                }
                if (installType.Equals("secondary"))
                {
                    using (var client = new WebClient())
                    {
                        Uri urlAddress = new Uri(url.Value);
                        client.DownloadFileCompleted += DownloadProgressAndInstall;
                        await client.DownloadFileTaskAsync(urlAddress, installedPath + Constants.AgentInstallerFile);
                    }
                }

            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
            }

        }
        /// <summary>
        /// Runs on download completion and reads the install type and path from the registry again,
        /// so both must be unchanged since DownloadInstaller picked the file name.
        /// </summary>
        private void DownloadProgressAndInstall(object sender, AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download keeps the AutoUpdate value, so the update is tried
            // again at the next check; the awaiting DownloadInstaller logs the error.
            if (e.Error != null || e.Cancelled)
            {
                return;
            }
            UpiHelper upiHelper = new UpiHelper();

            try
            {
                string installedPath = upiHelper.GetRegistryValue(Constants.InstallPath);
                string installType = upiHelper.GetRegistryValue(Constants.InstallType);
                if (installType.Equals("primary"))
                {
                    bool val = IsSigned(installedPath + Constants.PrimaryInstallerFile);
                    if (val)
                    {
                        installedPath = installedPath + Constants.PrimaryInstallerFile;
                        InstallBuild(installedPath);
                    }
                }
                if (installType.Equals("secondary"))
                {
                    bool val = IsSigned(installedPath + Constants.AgentInstallerFile);
                    if (val)
                    {
                        installedPath = installedPath + Constants.AgentInstallerFile;
                        InstallBuild(installedPath);
                    }
                }
                // Reached after any completed download, even when the signature check fails or the
                // build number does not change, so a rejected installer is not retried until a new
                // value is written.
                upiHelper.DeleteKey(Constants.Update);
            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
            }
        }
        /// <summary>
        /// Any parse failure returns an empty list instead of throwing.
        /// </summary>
        private IList<DetailKeyValuePairModel> DeserializeDetails(string details)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.Deserialize<IList<DetailKeyValuePairModel>>(details);
            }
            catch
            {

                return new List<DetailKeyValuePairModel>();
            }
        }
        /// <summary>
        /// Returns true only if the file's Authenticode signature is valid and signs the file's own
        /// hash, its certificate builds a valid chain with online revocation checks and its subject
        /// matches the expected publisher exactly; any exception counts as unsigned.
        /// </summary>
        private bool IsSigned(string filePath)
        {
            try
            {
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(filePath);
                X509Certificate2 cert2 = new X509Certificate2(certificate);
                // CreateFromSignedFile only reads the certificate. The Authenticode hash covers the
                // whole file but for its checksum, its certificate table entry and that table.
                byte[] file = File.ReadAllBytes(filePath);
                // The 4-byte value at 0x3C is the offset of the PE signature. Adding 24 skips that
                // 4-byte signature and the 20-byte COFF header, reaching the optional header.
                int optionalHeader = BitConverter.ToInt32(file, 0x3C) + 24;
                // The CheckSum field is 64 bytes into the optional header for both PE32 and PE32+.
                int checkSum = optionalHeader + 64;
                // Magic 0x20b marks PE32+, whose data directories start 16 bytes later. The
                // certificate table is directory index 4, which gives 128 for PE32 and 144 for
                // PE32+.
                int certificateEntry = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == 0x20b ? 144 : 128);
                // Unlike other directories, this entry holds a file offset, not an RVA; its size
                // follows in the next 4 bytes.
                int certificateTable = BitConverter.ToInt32(file, certificateEntry);
                int certificateTableEnd = certificateTable + BitConverter.ToInt32(file, certificateEntry + 4);
                SignedCms signedCms = new SignedCms();
                // Each WIN_CERTIFICATE begins with a 4-byte length that includes its 8-byte header
                // (length, revision, type), so skipping 8 bytes and taking length − 8 yields the
                // PKCS#7 blob.
                signedCms.Decode(file.Skip(certificateTable + 8).Take(BitConverter.ToInt32(file, certificateTable) - 8).ToArray());
                // With true, only the cryptographic signature is checked, not the signer's chain;
                // the chain is built below.
                signedCms.CheckSignature(true);
                byte[] signedContent = signedCms.ContentInfo.Content;
                // The first signer's digest name, such as sha256, selects the hash algorithm.
                using (HashAlgorithm hash = HashAlgorithm.Create(signedCms.SignerInfos[0].DigestAlgorithm.FriendlyName))
                {
                    // The hashed ranges skip the 4-byte checksum, the 8-byte certificate directory
                    // entry and the table itself. For a PE32 file with e_lfanew 0x80,
                    // optionalHeader is 152, checkSum 216 and certificateEntry 280, so bytes
                    // 0–215, 220–279 and 288 up to the table are hashed, then everything after the
                    // table.
                    hash.TransformBlock(file, 0, checkSum, null, 0);
                    hash.TransformBlock(file, checkSum + 4, certificateEntry - checkSum - 4, null, 0);
                    hash.TransformBlock(file, certificateEntry + 8, certificateTable - certificateEntry - 8, null, 0);
                    hash.TransformFinalBlock(file, certificateTableEnd, file.Length - certificateTableEnd);
                    // The signed content ends with the digest of the file.
                    if (!signedContent.Skip(signedContent.Length - hash.Hash.Length).SequenceEqual(hash.Hash))
                    {
                        return false;
                    }
                }
                bool isChainValid = false;
                X509Chain ch = new X509Chain();
                // Revocation is checked online for every certificate except the root, with one
                // minute allowed for fetching revocation data. No validation errors are ignored.
                ch.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                ch.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                isChainValid = ch.Build(cert2);
                if (isChainValid)
                {
                    // An exact, case-sensitive match on the full distinguished name, so the order
                    // and spacing of its parts must match too.
                    if (cert2.SubjectName.Name.Equals("CN=Example Software Inc., O=Example Software Inc., S=Ontario, C=CA"))
                    {
                        return true;
                    }
                    else
                    {

                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Success is judged only by the BuildNo registry value changing while the installer runs.
        /// </summary>
        private void InstallBuild(string installerPath)
        {
            UpiHelper upiHelper = new UpiHelper();
            string previousBuildNo = upiHelper.GetRegistryValue(Constants.BuildNo);
            bool val = false;
            try
            {
                using (Process installProcess = new Process())
                {
                    installProcess.StartInfo.UseShellExecute = false;
                    installProcess.StartInfo.CreateNoWindow = true;
                    installProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    installProcess.StartInfo.FileName = "msiexec.exe";
                    // Passes the AUTO_UPDATE=1 property to the package; the path is quoted so
                    // spaces in InstallPath survive.
                    installProcess.StartInfo.Arguments = "/i  \"" + installerPath + "\" AUTO_UPDATE=1 /quiet /passive";
                    installProcess.Start();
                    // Blocks this thread for three minutes, then reads BuildNo; it does not wait
                    // for msiexec to exit.
                    Thread.Sleep(180*1000);
                    string updatedBuildNo = upiHelper.GetRegistryValue(Constants.BuildNo);
                    // If BuildNo is unchanged, the downloaded installer stays on disk.
                    if (!previousBuildNo.Equals(updatedBuildNo))
                    {
                        val = true;
                    }
                    if (val)
                    {
                        //Delete Setup
                        if (File.Exists(installerPath))
                        {
                            File.Delete(installerPath);
                        }
                    }
                    // Close releases this object's handle to the process; it does not end msiexec.
                    installProcess.Close();
                    installProcess.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logError.LogErrorMsg(ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanPauseAndContinue lets the service manager call OnPause and OnContinue.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            this.ServiceName = "HCAutoUpdateService";
            this.CanPauseAndContinue = true;
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }

    }
}
