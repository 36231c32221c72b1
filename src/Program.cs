/*
 * Entry point of the interactive console process. Main registers a session-ending handler, runs
 * any command-line switches, reads settings, hides the window if DoRunHidden is set, and calls
 * RunConsole, which starts polling and then idles until a console control event ends the process.
 * Log-off, shutdown, Ctrl+C, Ctrl+Break and closing the window all lead through OnStop, which
 * closes the log. A non-interactive process does nothing beyond registering the handler.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace MsraConsole
{
    static class Program
    {
        private static string inviteFileName = "";
        private static string invitationTargetPath = "";
        private static bool isClosing = false;
        private static bool isInstall = false;
        private static bool doRunHidden = false;
        private static CommonFunctions commonFunction = new CommonFunctions();

        #region Interop
        internal static class NativeMethods
        {
            public delegate bool HandlerRoutine(CtrlTypes CtrlType);

            /// <summary>
            /// Explicit values mirror the Win32 console control codes 0, 1 and 2, then 5 and 6.
            /// </summary>
            public enum CtrlTypes
            {
                CTRL_C_EVENT = 0,
                CTRL_BREAK_EVENT,
                CTRL_CLOSE_EVENT,
                CTRL_LOGOFF_EVENT = 5,
                CTRL_SHUTDOWN_EVENT
            }

            [DllImport("Kernel32")]
            public static extern Boolean SetConsoleCtrlHandler(HandlerRoutine Handler, Boolean Add);

            public const int SW_HIDE = 0;
            public const int SW_SHOW = 5;

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetConsoleWindow();

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            internal static void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
            {
                switch (e.Reason)
                {
                    case SessionEndReasons.Logoff:
                        Logger.Log("User logging off");
                        break;
                    case SessionEndReasons.SystemShutdown:
                        Logger.Log("System is shutting down");
                        break;
                }
                Logger.Log("stopping ");
                OnStop();
            }
        }
        #endregion


        /// <summary>
        /// Kept in a static field so the delegate passed to SetConsoleCtrlHandler is not collected
        /// while native code still holds a pointer to it.
        /// </summary>
        private static NativeMethods.HandlerRoutine hand = new NativeMethods.HandlerRoutine(ConsoleCtrlHandler);

        static void Main(string[] args)
        {
            SystemEvents.SessionEnding += new SessionEndingEventHandler(NativeMethods.SystemEvents_SessionEnding);

            if (Environment.UserInteractive)
            {
                if (args.Length != 0)
                {
                    CommandLineArgs();
                }

                // Reads DoRunHidden and InvitationTargetPath before they are used below.
                init();
                if (doRunHidden)
                {
                    NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), NativeMethods.SW_HIDE);
                }

                string SharerName = System.Environment.MachineName;
                if (!String.IsNullOrEmpty(SharerName))
                {
                    inviteFileName = invitationTargetPath + "\\" + SharerName + ".xml";
                }

                RunConsole();
            }
        }

        /// <summary>
        /// Reads the full command line, whose first entry is the executable path and matches no
        /// case; matching trims and ignores case. -i adds the autostart entry and runs the console,
        /// which in install mode exits the process right after polling starts, so later switches
        /// and the rest of Main never run. -u removes the entry and exits with code 0.
        /// </summary>
        private static void CommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Count(); i++)
            {
                switch (args[i].Trim().ToUpper())
                {
                    case "-Q":
                        Logger.Log("argument = -q");
                        Logger.Log("hiding the console window");
                        NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), NativeMethods.SW_HIDE);
                        break;

                    case "-I":
                        Logger.Log(" ");
                        Logger.Log("argument = -i");
                        isInstall = true;
                        commonFunction.SetToWindowsAutoStart(true);
                        RunConsole();
                        break;

                    case "-U":
                        Logger.Log(" ");
                        Logger.Log("argument = -u");
                        commonFunction.SetToWindowsAutoStart(false);
                        Environment.Exit(0);
                        break;
                }
            }
        }

        private static void OnStop()
        {
            Logger.Log("MsraConsole is stopping.");
            Logger.Close();
        }

        /// <summary>
        /// Called both in Main and in RunConsole, so the -i path through RunConsole also has the
        /// target path before polling.
        /// </summary>
        private static void init()
        {
            invitationTargetPath = Properties.Settings.Default.InvitationTargetPath;
            doRunHidden = Properties.Settings.Default.DoRunHidden;
        }

        private static void PollProcess()
        {
            Logger.Log("MsraConsole is starting !");
            Msra msra = new Msra();
            msra.RunMsra(invitationTargetPath);
        }

        /// <summary>
        /// With isInstall set, the close handler is invoked directly, so an install run stops and
        /// exits instead of idling. Otherwise the loop checks isClosing once a second until a
        /// control event arrives.
        /// </summary>
        private static void RunConsole()
        {
            commonFunction.ShowHelp();
            NativeMethods.SetConsoleCtrlHandler(hand, true);
            Logger.Log("starting ");
            init();
            PollProcess();
            if (isInstall)
            {
                ConsoleCtrlHandler(NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT);
            }
            while (!isClosing)
            {
                Thread.Sleep(1000);
            }
            if (Debugger.IsAttached)
            {
                System.Console.WriteLine("press a key to quit!");
                System.Console.ReadKey();
            }
        }

        /// <summary>
        /// Each listed control event logs, closes the log and ends the process with exit code -1,
        /// so the return after Exit is not reached. Any other value returns true, which tells
        /// Windows the event was handled.
        /// </summary>
        private static bool ConsoleCtrlHandler(NativeMethods.CtrlTypes ctrlType)
        {
            if (ctrlType == NativeMethods.CtrlTypes.CTRL_C_EVENT ||
                ctrlType == NativeMethods.CtrlTypes.CTRL_BREAK_EVENT ||
                ctrlType == NativeMethods.CtrlTypes.CTRL_CLOSE_EVENT ||
                ctrlType == NativeMethods.CtrlTypes.CTRL_LOGOFF_EVENT ||
                ctrlType == NativeMethods.CtrlTypes.CTRL_SHUTDOWN_EVENT)
            {
                Logger.Log("program being closed!");
                try
                {
                    Logger.Log("stopping ");
                    OnStop();
                    Logger.Log("cleanup complete");
                    isClosing = true;
                    Environment.Exit(-1);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                    throw;
                }
            }
            return true;
        }
    }
}
