/*
 * Shares this desktop through the RDP COM session object and answers its attendee events.
 * StartSessionWithRandomPassword makes one password, writes it encrypted for every viewer key
 * file, and starts the session with it. Connect and control requests each need the local user to
 * click Yes in a message box; a refused connection is cut and the session reopened or restarted.
 * IsConnected turns true on an accepted connection and false on disconnect, and the polling loop
 * reads it to decide when to reconnect.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Windows.Forms;
using RDPCOMAPILib;

namespace MsraConsole
{
    partial class MsraSharer : IDisposable
    {
        private string inviteFileName;
        private string invitationTargetPath;
        private string viewerKeyPath;
        private string sharerName;
        /// <summary>
        /// Static, so each instance's constructor overwrites the one value shared by all instances.
        /// </summary>
        private static int attendeeLimit;
        private bool isConnected;
        private RDPSession m_pRdpSession;
        private bool disposed = false;
        private CommonFunctions util = new CommonFunctions();

        public MsraSharer()
        {
            invitationTargetPath = Properties.Settings.Default.InvitationTargetPath;
            viewerKeyPath = Properties.Settings.Default.ViewerKeyPath;
            attendeeLimit = Properties.Settings.Default.AttendeeLimit;
            sharerName =  System.Environment.MachineName;
        }

        #region Properties

        public bool IsConnected
        {
            get { return isConnected; }
            private set { isConnected = value; }
        }

        public string InviteFileName
        {
            get { return inviteFileName; }
            set { inviteFileName = value; }
        }
        #endregion

        /// <summary>
        /// Reopens the existing session object; the polling loop and the refusal path use it on
        /// major version 6.
        /// </summary>
        public void OpenRDPSession()
        {
            m_pRdpSession.Open();
        }

        /// <summary>
        /// An accepted attendee starts view-only, and interactive control needs a separate request
        /// through OnControlLevelChangeRequest. On refusal, major version 6 reopens the same
        /// session and other versions restart it under a new password.
        /// </summary>
        private void OnAttendeeConnected(object pObjAttendee)
        {
            IRDPSRAPIAttendee pAttendee = pObjAttendee as IRDPSRAPIAttendee;
            DialogResult result = MessageBox.Show("Attendee remote connection attempt from : " + pAttendee.RemoteName, "Click yes if you agree to share your Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                pAttendee.ControlLevel = CTRL_LEVEL.CTRL_LEVEL_VIEW;
                Logger.Log("Attendee connected: " + pAttendee.RemoteName);
                IsConnected = true;
            }
            else
            {
                pAttendee.TerminateConnection();
                if (Environment.OSVersion.Version.Major == 6)
                {
                    m_pRdpSession.Open();
                }
                else
                {
                    StopSession();
                    StartSessionWithRandomPassword();
                }                
            }
        }

        private void OnConnectionEstablished()
        {
            Logger.Log("Connection established: ");
        }

        private void OnConnectionAuthenticated()
        {
            Logger.Log("Connection authenticated: ");
        }

        /// <summary>
        /// Only view and interactive levels are applied; any other requested level is logged and
        /// left unapplied. Interactive needs a second Yes from the local user, and a refusal keeps
        /// the current level.
        /// </summary>
        private void OnControlLevelChangeRequest(object pObjAttendee, CTRL_LEVEL RequestedLevel)
        {
            Logger.Log("ControlLevel change request: " + RequestedLevel.ToString());
            if (RequestedLevel == CTRL_LEVEL.CTRL_LEVEL_VIEW || RequestedLevel == CTRL_LEVEL.CTRL_LEVEL_INTERACTIVE)
            {
                IRDPSRAPIAttendee pAttendee = pObjAttendee as IRDPSRAPIAttendee;
                if (RequestedLevel == CTRL_LEVEL.CTRL_LEVEL_INTERACTIVE)
                {
                    DialogResult result = MessageBox.Show("Attendee requests interactive control : " + pAttendee.RemoteName, "Click yes if you agree to give control of your Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (result != DialogResult.Yes)
                    {
                        Logger.Log("ControlLevel change refused: " + RequestedLevel.ToString());
                        return;
                    }
                }
                pAttendee.ControlLevel = RequestedLevel;
                Logger.Log("ControlLevel changed to: " + RequestedLevel.ToString());
            }
        }

        private void OnAttendeeDisconnected(object pDisconnectInfo)
        {
            // Nested finally blocks release the attendee and the disconnect info even if logging
            // throws. Clearing IsConnected afterwards makes the next poll reconnect.
            IRDPSRAPIAttendeeDisconnectInfo dInfo = (IRDPSRAPIAttendeeDisconnectInfo)pDisconnectInfo;
            try
            {
                RDPSRAPIAttendee attendee = dInfo.Attendee;
                try
                {
                    Logger.Log("Attendee disconnected: " + attendee.RemoteName);
                    Logger.Log("Attendee disconnect reason: " + dInfo.Reason.ToString());
                }
                finally
                {
                    Marshal.ReleaseComObject(attendee);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(dInfo);
            }
            IsConnected = false;
        }

        private void OnConnectionFailed()
        {
            Logger.Log("Connection failed: ");
        }

        private void OnConnectionTerminated(int reason, int extended)
        {
            Logger.Log("Connection terminated : " + reason.ToString() + " : " + extended.ToString());
        }

        private void OnError(object e)
        {
            Logger.Log("On Error: " + e.ToString());
        }

        private void CloseConnections()
        {
            try
            {
                m_pRdpSession = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// One 50-character password serves every viewer and the session. For each file in
        /// ViewerKeyPath with the exact, case-sensitive extension .txt, the base name picks the key
        /// and the output name: a key file v1.txt on machine PC1 gives
        /// &lt;InvitationTargetPath&gt;\PC1--v1.enc. A key that fails to import leaves no RSA key,
        /// so that viewer's file is skipped with a log line. An unreadable key folder is logged and
        /// the session starts with no encrypted files.
        /// </summary>
        public void StartSessionWithRandomPassword()
        {
            string sKeyExt = ".txt";
            // Stays empty when the folder cannot be read, so the session still starts.
            string[] viewerKeysFilenames = new string[0];

            try
            {
                viewerKeysFilenames = Directory.GetFiles(viewerKeyPath);
            }
            catch (Exception e)
            {
                Logger.Log("Exception StartSessionWithRandomPassword reading files from path: " + viewerKeyPath);
                Logger.Log("Check if the path exist's and is accessable");
                Logger.Log("Error details: " + e.ToString());
            }

            SecureString ssPassword = util.ToSecureString(util.Generate(50));
            foreach (string viewerKeyFilename in viewerKeysFilenames)
            {
                if (sKeyExt == Path.GetExtension(viewerKeyFilename))
                {
                    string viewerName = Path.GetFileNameWithoutExtension(viewerKeyFilename);
                    Logger.Log("Processing file: " + viewerKeyFilename);
                    util.ImportPublicKey(viewerName);
                    string fileName = invitationTargetPath + "\\" + sharerName + "--" + viewerName + ".enc";
                    util.EncryptSecureStringToFile(ssPassword, fileName);
                }
            }
            StartSession(ssPassword);
            if (ssPassword != null){
                ssPassword = null;
            }
        }

        /// <summary>
        /// File.CreateText replaces any existing file, and the invite is written followed by a line
        /// break.
        /// </summary>
        private void WriteToFile(string InviteString, string FilePath)
        {
            using (StreamWriter outputFile = File.CreateText(FilePath))
            {
                outputFile.WriteLine(InviteString);
            }
        }

        /// <summary>
        /// Close then ReleaseComObject ends the session and frees the COM object, and nulling the
        /// field lets Dispose skip a second stop. With no session the Close call throws inside the
        /// try and is only logged.
        /// </summary>
        public void StopSession()
        {
            try
            {
                m_pRdpSession.Close();
                Logger.Log("Desktop sharing session closed");
                if (m_pRdpSession != null)
                {
                    Marshal.ReleaseComObject(m_pRdpSession);
                    m_pRdpSession = null;
                }
                Logger.Log("Presentation stopped");
            }
            catch (Exception sexp)
            {
                Logger.Log("Error occured while stopping rdp Session: " + sexp.ToString());
            }
        }

        /// <summary>
        /// Stops a live session before releasing the helper and its RSA key.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_pRdpSession != null)
                    {
                        StopSession();
                    }
                    if (util != null)
                    {
                        util.Dispose();
                        util = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
