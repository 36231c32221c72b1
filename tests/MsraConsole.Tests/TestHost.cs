/*
 * Gives each test its own temp folder holding alice's public key, points the viewer-key,
 * invitation and polling settings at it, and restarts the logger into test.log there; Dispose
 * stops whichever of Msra or MsraSharer the test started. The helpers play both outside parties:
 * Viewer speaks the session's line protocol over TCP, and Answer clicks the program's MessageBox.
 * Password, Port, CountInLog and WaitUntil read what the program left in the folder and wait for
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program's state is static (Logger, Settings, attendeeLimit) and a MessageBox is global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MsraConsole.Tests
{
    /// <summary>
    /// Gives each test a folder for viewer keys, invitations and the log, with alice's public key
    /// in it, and plays the viewer and the local user.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        /// <summary>
        /// Generated once for all tests: its public half is written as alice.txt, and its private
        /// half decrypts alice's .enc file.
        /// </summary>
        protected static readonly RSACryptoServiceProvider Alice = new RSACryptoServiceProvider(1024);
        /// <summary>
        /// The folder of the assembly that holds Logger, where the logger puts a log file named
        /// without a directory.
        /// </summary>
        protected static readonly string ExeDirectory = Path.GetDirectoryName(typeof(Logger).Assembly.Location);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "MsraConsole.Tests-" + Guid.NewGuid().ToString("N"));
        protected Msra msra;
        internal MsraSharer sharer;

        protected TestHost()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "alice.txt"), Alice.ToXmlString(false));
            Properties.Settings.Default["ViewerKeyPath"] = dir;
            Properties.Settings.Default["InvitationTargetPath"] = dir;
            // A 60 second poll keeps the polling loop quiet unless a test lowers it.
            Properties.Settings.Default["PollingSleepValueSeconds"] = 60;
            RestartLogger(Path.Combine(dir, "test.log"), 2);
        }

        public void Dispose()
        {
            if (msra != null)
            {
                msra.StopMsra();
            }
            if (sharer != null)
            {
                sharer.StopSession();
            }
        }

        protected string InvitationFile
        {
            get { return Path.Combine(dir, Environment.MachineName + ".xml"); }
        }

        protected static void RestartLogger(string logFileName, int maxLogfileSizeToTrimMB)
        {
            // The settings come first, then the old log is closed, and only then is Logger's
            // static constructor run again so that it reads the new settings.
            Properties.Settings.Default["DoLogToFile"] = true;
            Properties.Settings.Default["LogFileName"] = logFileName;
            Properties.Settings.Default["MaxLogfileSizeToTrimMB"] = maxLogfileSizeToTrimMB;
            Logger.Close();
            typeof(Logger).TypeInitializer.Invoke(null, null);
        }

        protected static string ReadShared(string path)
        {
            // Flushing first puts buffered lines into the file, and FileShare.ReadWrite lets the
            // file open while the logger still holds it for writing.
            Logger.FlushLog();
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        protected int CountInLog(string text)
        {
            // Regex.Escape makes the text match literally.
            return Regex.Matches(ReadShared(Path.Combine(dir, "test.log")), Regex.Escape(text)).Count;
        }

        /// <summary>
        /// Decrypts the viewer's .enc file as EncryptSecureStringToFile lays it out.
        /// </summary>
        protected string Password(string viewer, RSACryptoServiceProvider privateKey)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(dir, Environment.MachineName + "--" + viewer + ".enc"));
            // The file holds an Int32 key length, an Int32 IV length, the RSA-encrypted key, the
            // IV and then the ciphertext. With a 1024-bit key the encrypted key is 128 bytes, and
            // a 256-bit block gives a 32-byte IV, so the ciphertext starts at 8 + 128 + 32 = 168.
            int keyLength = BitConverter.ToInt32(data, 0);
            int ivLength = BitConverter.ToInt32(data, 4);
            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                rijndael.BlockSize = 256;
                // false selects PKCS#1 v1.5 padding rather than OAEP.
                rijndael.Key = privateKey.Decrypt(data.Skip(8).Take(keyLength).ToArray(), false);
                rijndael.IV = data.Skip(8 + keyLength).Take(ivLength).ToArray();
                int start = 8 + keyLength + ivLength;
                return Encoding.UTF8.GetString(rijndael.CreateDecryptor().TransformFinalBlock(data, start, data.Length - start));
            }
        }

        protected int Port()
        {
            // The invitation's root element carries the listening port as its port attribute.
            return int.Parse(System.Xml.Linq.XElement.Load(InvitationFile).Attribute("port").Value);
        }

        protected static bool Accepts(int port)
        {
            try
            {
                // Connecting succeeds only while the session listens; the socket is closed at
                // once.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the MessageBox, checks its message and clicks the answer.
        /// </summary>
        protected static void Answer(string message, DialogResult answer)
        {
            Form box = null;
            WaitUntil(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null);
            // The message is read from the form's non-public msgbox_text field, so this needs a
            // MessageBox form that has that field.
            Assert.Equal(message, box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            // Invoke runs on the box's UI thread, where setting DialogResult closes the modal box
            // with that answer.
            box.Invoke(new Action(() => box.DialogResult = answer));
            // Waiting for the box to close keeps the next Answer from finding it again.
            WaitUntil(() => Application.OpenForms.Count == 0);
        }

        protected static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Checks every 50 ms and fails the test after 15 seconds.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A viewer: sends its name and password on connecting, then reads the lines the session
        /// writes; Read gives null once the session has closed the connection.
        /// </summary>
        protected sealed class Viewer : IDisposable
        {
            private readonly TcpClient client;
            private readonly StreamReader reader;

            public Viewer(int port, string remoteName, string password)
            {
                client = new TcpClient("127.0.0.1", port);
                // A Read with no line coming throws after 15 seconds instead of blocking.
                client.ReceiveTimeout = 15000;
                reader = new StreamReader(client.GetStream());
                // The name and password go as two lines, matching the session's first two reads.
                Send(remoteName + "\n" + password);
            }

            public void Send(string line)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
            }

            public string Read()
            {
                return reader.ReadLine();
            }

            public void Dispose()
            {
                // The session sees its stream end and removes this viewer.
                client.Close();
            }
        }
    }
}
