/*
 * Provides the helpers behind the sharer: a random password generator, conversion between plain
 * and SecureString text, and hybrid encryption of that password for each viewer. ImportPublicKey
 * has to run before EncryptSecureStringToFile, because the RSA provider it stores in the rsa field
 * encrypts each file's symmetric key; with no provider the encryption logs and writes nothing. The
 * class also edits the HKLM Run key for autostart, rewrites settings in the exe config and reports
 * administrator status, and Dispose releases the RSA provider.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml;
using System.Security;
using Microsoft.Win32;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace MsraConsole
{
    class CommonFunctions : IDisposable
    {
        /// <summary>
        /// Every import names this same container, so each ImportPublicKey call loads into one
        /// container instead of one per viewer.
        /// </summary>
        private const string keyName = "Key02";
        /// <summary>
        /// Holds the key from the last successful import; null before any import.
        /// </summary>
        private RSACryptoServiceProvider rsa;
        private CspParameters cspp = new CspParameters();
        private bool disposed = false;

        public void ShowHelp()
        {
            Logger.Log(" ");
            Logger.Log("CTRL+C,CTRL+BREAK will exit the application");
            Logger.Log("argument -q will hide the application");
            Logger.Log("argument -i will add the application to windows auto run");
            Logger.Log("argument -u will remove the application from windows auto run");
            Logger.Log(" ");
        }

        /// <summary>
        /// Writes under HKLM, so it acts only for an administrator and otherwise just logs how to
        /// rerun. Adding sets the value only when none with that name exists, so an existing entry
        /// keeps its command; removing passes false so a missing value raises no error.
        /// </summary>
        public void SetToWindowsAutoStart(bool doAddToWindowsAutoStart)
        {
            bool admin;
            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            WindowsPrincipal principal = new WindowsPrincipal(identity);
            admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (admin)
            {
                RegistryKey myKey;
                string appDirectory;
                string appName;

                Logger.Log("MsraConsole - " + (doAddToWindowsAutoStart ? "add" : "remove") + " program from windows auto run");
                Logger.Log("regkey : HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Logger.Log("appDirectory : " + appDirectory);
                // The same file name serves as the value name when adding and when removing, so
                // both calls touch one entry.
                appName = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
                Logger.Log("appName : " + appName);

                if (doAddToWindowsAutoStart)
                {
                    if (myKey.GetValue(appName) == null)
                    {
                        string valueString;
                        // The stored command starts the program with -q, so an autostarted
                        // instance hides its console; the path is quoted as it may hold spaces.
                        valueString = "\"" + appDirectory + "\\" + appName + "\" -q";
                        myKey.SetValue(appName, valueString);
                    }
                }
                else
                {
                    myKey.DeleteValue(appName, false);
                }
                myKey.Close();
            }
            else
            {
                Logger.Log("MsraConsole - error on add or remove programm from windows auto run");
                Logger.Log("MsraConsole - run the programm as administrator if using argument -i or -u ");
                Logger.Log(" ");
            }
        }

        public bool IsElevated
        {
            get 
            { 
                // True when the current token's owner SID is the built-in Administrators group,
                // which is a different test from the role membership check in IsAdmin.
                return WindowsIdentity.GetCurrent().Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid); 
            }
        }

        public bool IsAdmin
        {
            get
            {
                bool isElevated;
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                return isElevated;
            }
        }

        /// <summary>
        /// Changes one value in the '&lt;assembly name&gt;.Properties.Settings' section of
        /// applicationSettings in the exe config. An existing element is removed, changed and added
        /// back; a missing one gets a new &lt;value&gt; node. The value is set as InnerXml, so it
        /// is parsed as markup rather than stored as escaped text. ForceSave with Modified mode
        /// writes the section, and RefreshSection makes the next ConfigurationManager read load it
        /// from disk.
        /// </summary>
        public void UpdateConfig(string key, string value) 
        {
            string settingsSectionName;
            settingsSectionName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".Properties.Settings";

            System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var setting = (ClientSettingsSection)configuration.SectionGroups["applicationSettings"].Sections[settingsSectionName];

            SettingElement property = setting.Settings.Get(key);

            if (property != null)
            {
                setting.Settings.Remove(property);
                property.Value.ValueXml.InnerXml = value;
                setting.Settings.Add(property);
            }
            else
            {
                property = new SettingElement(key, SettingsSerializeAs.String);
                property.Value = new SettingValueElement();
                XmlDocument valueDoc = new XmlDocument();
                property.Value.ValueXml = valueDoc.CreateElement("value");
                property.Value.ValueXml.InnerXml = value;
                setting.Settings.Add(property);
            }

            setting.SectionInformation.ForceSave = true;
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("applicationSettings");
        }

        /// <summary>
        /// Seals the result read-only, so later code cannot append to it or change it.
        /// </summary>
        public SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        public string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            // The secret sits in an unmanaged BSTR only while the managed string is built;
            // ZeroFreeBSTR in finally clears and frees that copy even if the conversion throws.
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
       
        /// <summary>
        /// Reads &lt;ViewerKeyPath&gt;\&lt;RemoteName&gt;.txt, which must hold an RSA key in XML
        /// form, into a fresh provider. A public-only key is enough for encryption and is logged as
        /// such. Any failure, from a missing file to malformed XML, is logged rather than thrown.
        /// </summary>
        public void ImportPublicKey(string RemoteName)
        {
            string keyFilePath = null;
            StreamReader SR = null;
            try
            {
                keyFilePath = Properties.Settings.Default.ViewerKeyPath + "\\" + RemoteName + ".txt";
                SR = new StreamReader(keyFilePath);

                cspp.KeyContainerName = keyName;
                if (rsa != null)
                {
                    rsa.Dispose();
                }
                rsa = new RSACryptoServiceProvider(cspp);
                string key = SR.ReadToEnd();
                rsa.FromXmlString(key);

                rsa.PersistKeyInCsp = true;

                if (rsa.PublicOnly)
                {
                    Logger.Log("Import key - public key only");
                }
                else
                {
                    Logger.Log("Import key - full key pair");
                }
            }
            catch (Exception er)
            {
                Logger.Log("error import public key from: " + keyFilePath + Environment.NewLine + er.Message);
                // No key is left after a failed import, so the next encryption cannot use the
                // previous viewer's key.
                if (rsa != null)
                {
                    rsa.Dispose();
                    rsa = null;
                }
            }
            finally
            {
                if (SR != null) { SR.Close(); }
            }
        }

        /// <summary>
        /// A fresh 256-bit Rijndael key and IV encrypt the text, and the imported RSA key encrypts
        /// that symmetric key with PKCS#1 v1.5 padding, which the false argument selects over OAEP.
        /// The file holds two 4-byte lengths in machine byte order, the encrypted key, the IV, then
        /// the ciphertext; with a 2048-bit RSA key that is 4 + 4 + 256 + 32 bytes before the data.
        /// Errors are logged, not thrown.
        /// </summary>
        public void EncryptSecureStringToFile(SecureString inString, string encryptedFile)
        {
            if (rsa == null)
            {
                Logger.Log("Error encrypt file: " + encryptedFile + Environment.NewLine + "no viewer key imported");
                return;
            }

            RijndaelManaged rmCrypto = new RijndaelManaged();
            rmCrypto.KeySize = 256;
            // A 256-bit block is a Rijndael size outside AES, so the IV is 32 bytes and a reader
            // needs Rijndael with this same block size.
            rmCrypto.BlockSize = 256;
            rmCrypto.Mode = CipherMode.CBC;

            // Encrypt the symmetric key. 
            ICryptoTransform encryptor = rmCrypto.CreateEncryptor();
            byte[] encryptedSymmetricKey = rsa.Encrypt(rmCrypto.Key, false);

            int lKey = encryptedSymmetricKey.Length;
            byte[] encryptedKeyLen = BitConverter.GetBytes(lKey);

            int lIV = rmCrypto.IV.Length;
            byte[] encryptedIVLen = BitConverter.GetBytes(lIV);

            // Create the streams used for encryption. 
            Stream inStream = null;
            CryptoStream csEncrypt = null;

            try
            {
                FileStream outFStream = new FileStream(encryptedFile, FileMode.Create);

                outFStream.Write(encryptedKeyLen, 0, 4);
                outFStream.Write(encryptedIVLen, 0, 4);
                outFStream.Write(encryptedSymmetricKey, 0, lKey);
                outFStream.Write(rmCrypto.IV, 0, lIV);

                csEncrypt = new CryptoStream(outFStream, encryptor, CryptoStreamMode.Write);

                int data;
                int blockSizeBytes = rmCrypto.BlockSize / 8;
                byte[] buffer = new byte[blockSizeBytes];

                inStream = GenerateStreamFromString(inString);

                // Reads up to one 32-byte block per pass; the last Read returns 0, writes nothing
                // and ends the loop. FlushFinalBlock then pads, so 50 password bytes become 64
                // bytes of ciphertext under the default PKCS7 padding.
                do
                {
                    data = inStream.Read(buffer, 0, blockSizeBytes);
                    csEncrypt.Write(buffer, 0, data);
                } while (data > 0);

                csEncrypt.FlushFinalBlock();
                Logger.Log("Saved encrypted file: " + encryptedFile);
            }
            catch (Exception er)
            {
                Logger.Log("Error encrypt file: " + encryptedFile + Environment.NewLine + er.Message);
            }
            finally
            {
                if (inStream != null) { inStream.Close(); }
                if (csEncrypt != null) { csEncrypt.Close(); }
            }
        }

        /// <summary>
        /// Writes the decoded secret in StreamWriter's default UTF-8 encoding and rewinds to 0 so
        /// the caller reads from the start. A null return makes the caller's first Read throw,
        /// which its catch logs.
        /// </summary>
        private Stream GenerateStreamFromString(SecureString secString)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(ToInsecureString(secString));
                writer.Flush();
                stream.Position = 0;
                return stream;
            }
            catch (Exception er)
            {
                Logger.Log("Error generate Sstream from string: " + er.Message);
                return null;
            }
        }

        /// <summary>
        /// Takes the first passwordLength characters of the Base64 form of 64 random bytes, which
        /// is 88 characters long. Lengths below 40 throw InvalidOperationException and lengths
        /// above 88 make Substring throw, so only 40 to 88 work; the sharer asks for 50.
        /// </summary>
        public string Generate(int passwordLength)
        {
            if (passwordLength < 40)
            {
                throw new InvalidOperationException("passwordLength");
            }

            string password;
            using (RNGCryptoServiceProvider cryptRNG = new RNGCryptoServiceProvider())
            {
                byte[] tokenBuffer = new byte[64];
                cryptRNG.GetBytes(tokenBuffer);
                password = Convert.ToBase64String(tokenBuffer);
            }

            password = password.Substring(0, passwordLength);
            return password;
        }

        /// <summary>
        /// Disposes the RSA provider and drops the CSP parameters; a second call finds rsa already
        /// null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (rsa != null)
                    {
                        rsa.Dispose();
                        rsa = null;
                    }
                    if (cspp != null)
                    {
                        cspp = null;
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
