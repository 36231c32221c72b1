/*
 * Runs the sharing flow end to end. Msra or MsraSharer writes an invitation file and one encrypted
 * password file per viewer key into the test folder, a Viewer connects over TCP with a name and
 * that password, and Answer clicks the MessageBox the program raises. Each test connects first,
 * then answers the box, then reads the control level the session writes back, and log line counts
 * confirm what the program did in between.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace MsraConsole.Tests
{
    public class SharingTests : TestHost
    {
        /// <summary>
        /// Answer compares these texts exactly with the box's message, so any change to the
        /// program's wording must be made here too.
        /// </summary>
        private const string JoinMessage = "Attendee remote connection attempt from : ";
        private const string ControlMessage = "Attendee requests interactive control : alice";

        /// <summary>
        /// The session is reopened on major version 6 and rebuilt with a new invitation otherwise.
        /// </summary>
        private static readonly int offersAfterRefusal = Environment.OSVersion.Version.Major == 6 ? 1 : 2;

        private void StartSharer()
        {
            sharer = new MsraSharer();
            // Set before the session starts so that the invitation lands where Port reads it.
            sharer.InviteFileName = InvitationFile;
            sharer.StartSessionWithRandomPassword();
        }

        private Viewer Connected()
        {
            // This needs a started session; the first line the session writes after a Yes is
            // CTRL_LEVEL_VIEW.
            Viewer viewer = new Viewer(Port(), "alice", Password("alice", Alice));
            Answer(JoinMessage + "alice", DialogResult.Yes);
            Assert.Equal("CTRL_LEVEL_VIEW", viewer.Read());
            WaitUntil(() => sharer.IsConnected);
            return viewer;
        }

        [Fact]
        public void RunMsraEncryptsOnePasswordForEachViewerAndOffersTheSession()
        {
            using (RSACryptoServiceProvider bob = new RSACryptoServiceProvider(1024))
            {
                File.WriteAllText(Path.Combine(dir, "bob.txt"), bob.ToXmlString(false));
                // carol.TXT holds the same key but has an upper-case extension, and dave.txt holds
                // no key; neither gets an .enc file.
                File.WriteAllText(Path.Combine(dir, "carol.TXT"), bob.ToXmlString(false));
                File.WriteAllText(Path.Combine(dir, "dave.txt"), "not a key");
                msra = new Msra();
                msra.RunMsra(dir);

                string password = Password("alice", Alice);
                Assert.Equal(50, password.Length);
                // Both viewers decrypt the same 50-character password.
                Assert.Equal(password, Password("bob", bob));
                Assert.False(File.Exists(Path.Combine(dir, Environment.MachineName + "--carol.enc")));
                Assert.False(File.Exists(Path.Combine(dir, Environment.MachineName + "--dave.enc")));
                using (Viewer viewer = new Viewer(Port(), "bob", password))
                {
                    Answer(JoinMessage + "bob", DialogResult.Yes);
                    Assert.Equal("CTRL_LEVEL_VIEW", viewer.Read());
                }
            }
        }

        [Fact]
        public void RunMsraLogsAMissingViewerKeyPathAndStillOffersTheSession()
        {
            string missing = Path.Combine(dir, "missing");
            Properties.Settings.Default["ViewerKeyPath"] = missing;
            msra = new Msra();
            msra.RunMsra(dir);

            Assert.Equal(1, CountInLog("Exception StartSessionWithRandomPassword reading files from path: " + missing));
            Assert.True(Accepts(Port()));
        }

        [Fact]
        public void AViewerJoinsOnlyWithThePasswordAndTheLocalUsersYes()
        {
            StartSharer();
            // A wrong password is closed without asking, so Read gives null and no box opens.
            using (Viewer intruder = new Viewer(Port(), "alice", "wrong"))
            {
                Assert.Null(intruder.Read());
                Assert.Empty(Application.OpenForms);
            }
            using (Viewer refused = new Viewer(Port(), "alice", Password("alice", Alice)))
            {
                Answer(JoinMessage + "alice", DialogResult.No);
                Assert.Null(refused.Read());
            }
            // The first save counts as one offer; a refusal adds a second save only where the
            // session is rebuilt rather than reopened.
            WaitUntil(() => CountInLog("Saved invitation file") == offersAfterRefusal);
            Assert.False(sharer.IsConnected);
            // Connected reads Port again because a rebuilt session's invitation may name a new
            // port.
            Connected().Dispose();
        }

        [Fact]
        public void InteractiveControlNeedsASecondYesAndViewIsGrantedWithoutOne()
        {
            StartSharer();
            using (Viewer viewer = Connected())
            {
                viewer.Send("CTRL_LEVEL_INTERACTIVE");
                Answer(ControlMessage, DialogResult.No);
                // After the No, a view request is answered with CTRL_LEVEL_VIEW and no box; only
                // the later Yes grants interactive control.
                viewer.Send("CTRL_LEVEL_VIEW");
                Assert.Equal("CTRL_LEVEL_VIEW", viewer.Read());

                viewer.Send("CTRL_LEVEL_INTERACTIVE");
                Answer(ControlMessage, DialogResult.Yes);
                Assert.Equal("CTRL_LEVEL_INTERACTIVE", viewer.Read());
            }
        }

        [Fact]
        public void WhenTheViewerLeavesTheNextViewerIsAsked()
        {
            StartSharer();
            // Disposing the viewer closes its socket, so the session reports the client as the
            // side that left.
            Connected().Dispose();
            WaitUntil(() => !sharer.IsConnected);
            Assert.Equal(1, CountInLog("Attendee disconnected: alice"));
            Assert.Equal(1, CountInLog("Attendee disconnect reason: ATTENDEE_DISCONNECT_REASON_CLI"));

            // bob joins with the password alice decrypted, which shows the session takes a new
            // viewer once the first has left.
            using (Viewer next = new Viewer(Port(), "bob", Password("alice", Alice)))
            {
                Answer(JoinMessage + "bob", DialogResult.Yes);
                Assert.Equal("CTRL_LEVEL_VIEW", next.Read());
            }
        }

        [Fact]
        public void PollingKeepsTheSessionOfferedUntilStopMsra()
        {
            // A 1 second poll lets the loop log several runs within WaitUntil's 15 seconds.
            Properties.Settings.Default["PollingSleepValueSeconds"] = 1;
            msra = new Msra();
            msra.RunMsra(dir);
            string first = Password("alice", Alice);

            WaitUntil(() => CountInLog("RunMsra - polling main thread running") >= 2);
            if (Environment.OSVersion.Version.Major != 6)
            {
                // Outside major version 6, each poll saves a new invitation with a new password,
                // so alice's file changes.
                WaitUntil(() => CountInLog("Saved invitation file") >= 3);
                Assert.NotEqual(first, Password("alice", Alice));
            }
            WaitUntil(() => Accepts(Port()));

            msra.StopMsra();
            WaitUntil(() => CountInLog("RunMsra - polling main thread canceling") == 1);
            // Once stopped, the loop logs one cancel and the port stops accepting connections.
            WaitUntil(() => !Accepts(Port()));
        }
    }
}
