/*
 * Checks the program's static behaviour, which TestHost resets for each test: where the logger
 * writes and how it trims an oversized file, how autostart adds, keeps and removes its Run
 * registry value, and what passwords Generate returns. Each log test first calls RestartLogger
 * with a file name and a size limit in megabytes.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace MsraConsole.Tests
{
    public class ProgramTests : TestHost
    {
        [Fact]
        public void LogLinesReachAFileBesideTheExeThatIsUnderTheTrimLimit()
        {
            // A bare file name resolves beside the exe, and with a 1 MB limit the one-line file is
            // kept whole, so the old line stays first.
            string logFile = Path.Combine(ExeDirectory, "beside.log");
            File.WriteAllText(logFile, "old line\n");
            RestartLogger("beside.log", 1);
            Logger.Log("new line");

            string text = ReadShared(logFile);
            Assert.StartsWith("old line\n", text);
            Assert.Contains(" : new line", text);
        }

        [Fact]
        public void ABigLogFileLosesItsFirstThirdCutAfterANewline()
        {
            string logFile = Path.Combine(dir, "big.log");
            File.WriteAllLines(logFile, Enumerable.Range(0, 100).Select(i => "line " + i.ToString("00")));
            RestartLogger(logFile, 0);

            string text = ReadShared(logFile);
            Assert.StartsWith("line 34\n", text);
            Assert.Contains("line 99\n", text);
        }

        [Fact]
        public void AnEmptyLogFileNameLogsToMsraConsoleLocBesideTheExe()
        {
            string logFile = Path.Combine(ExeDirectory, "MsraConsole.loc");
            // Deleted first so that any text found can only come from this run.
            File.Delete(logFile);
            RestartLogger("", 2);
            Logger.Log("empty name");

            Assert.Contains(" : empty name", ReadShared(logFile));
        }

        /// <summary>
        /// Read through Registry.GetValue: under Mono a key handle stops seeing changes once another
        /// handle on the same key is closed.
        /// </summary>
        private const string RunKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        [Fact]
        public void AutostartAddsKeepsAndRemovesTheRunValue()
        {
            CommonFunctions commonFunction = new CommonFunctions();
            using (RegistryKey run = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                // Removing any leftover value means the first call must add it.
                run.DeleteValue("MsraConsole.exe", false);
            }
            commonFunction.SetToWindowsAutoStart(true);
            Assert.Equal("\"" + ExeDirectory + "\\MsraConsole.exe\" -q", Registry.GetValue(RunKey, "MsraConsole.exe", null));

            Registry.SetValue(RunKey, "MsraConsole.exe", "kept");
            commonFunction.SetToWindowsAutoStart(true);
            Assert.Equal("kept", Registry.GetValue(RunKey, "MsraConsole.exe", null));

            commonFunction.SetToWindowsAutoStart(false);
            Assert.Null(Registry.GetValue(RunKey, "MsraConsole.exe", null));
            // A second disable with no value present must not throw.
            commonFunction.SetToWindowsAutoStart(false);
        }

        [Fact]
        public void GenerateGivesFiftyRandomBase64CharactersAndRefusesFewerThanForty()
        {
            CommonFunctions commonFunction = new CommonFunctions();
            Assert.Throws<InvalidOperationException>(() => commonFunction.Generate(39));
            string password = commonFunction.Generate(50);
            Assert.Matches("^[A-Za-z0-9+/]{50}$", password);
            Assert.NotEqual(password, commonFunction.Generate(50));
        }
    }
}
