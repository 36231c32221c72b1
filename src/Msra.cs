/*
 * Starts a desktop sharing session and keeps it available by polling on a background task. RunMsra
 * starts the session once, then loops: wait up to PollingSleepValueSeconds, stop the session and
 * leave if cancelled, otherwise reconnect when no attendee is connected. StopMsra ends the loop,
 * and Dispose releases the helper, token source and wait handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Security;

namespace MsraConsole
{
    public class Msra : IDisposable
    {
        private CommonFunctions util = new CommonFunctions();
        private int pollingSleepValueSeconds;
        private CancellationTokenSource cancellationTokenSource;
        private ManualResetEvent resetEvent;
        private bool disposed = false;

        public Msra()
        {
            pollingSleepValueSeconds = Properties.Settings.Default.PollingSleepValueSeconds;
        }

        /// <summary>
        /// The invite file name is set on the sharer only when the machine name is non-empty. A
        /// failed first start is only logged and polling still begins, so the reconnect step runs
        /// on the next pass.
        /// </summary>
        public void RunMsra(string InvitationTargetPath)
        {
            MsraSharer sharer = new MsraSharer();
            string SharerName = System.Environment.MachineName;
            if (!String.IsNullOrEmpty(SharerName))
            {
                sharer.InviteFileName = InvitationTargetPath + "\\" + SharerName + ".xml";
            }

            try
            {
                sharer.StartSessionWithRandomPassword();
            }
            catch (Exception e)
            {
                Logger.Log("Error on try starting presentation session. Error: " + e.ToString());
            }

            cancellationTokenSource = new CancellationTokenSource();
            resetEvent = new ManualResetEvent(false);

            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    Logger.Log("RunMsra - polling main thread sleeping sec : " + pollingSleepValueSeconds.ToString());
                    // Waiting on the event instead of sleeping lets StopMsra wake the loop at
                    // once; with the default of 60 seconds a stop would otherwise wait up to a
                    // minute.
                    resetEvent.WaitOne(TimeSpan.FromSeconds(pollingSleepValueSeconds));

                    if (cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.Log("RunMsra - polling main thread canceling");
                        sharer.StopSession();
                        return;
                    }
                    else
                    {
                        Logger.Log("RunMsra - polling main thread running");
                    }
                    Logger.FlushLog();

                    if (!(sharer.IsConnected))
                    {
                        try
                        {
                            // Major version 6 reopens the existing session object; any other
                            // version stops it and starts a new one, which generates a new
                            // password and rewrites the encrypted files.
                            if (Environment.OSVersion.Version.Major == 6)
                            {
                                sharer.OpenRDPSession();
                            }
                            else
                            {
                                Logger.Log("RunMsra - polling reconnect StartSessionWithRandomPassword");
                                sharer.StopSession();
                                sharer.StartSessionWithRandomPassword();
                            }
                        }
                        catch (Exception e1)
                        {
                            Logger.Log("Error polling - on try starting presentation session. Error: " + e1.ToString());
                        }
                    }
                }
            }, cancellationTokenSource.Token);    
        }

        /// <summary>
        /// Cancels before signalling, so the woken loop already sees the cancellation and stops the
        /// session instead of polling again.
        /// </summary>
        public void StopMsra()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }
            if (resetEvent != null)
            {
                resetEvent.Set();
            }
        }      
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (util != null)
                    {
                        util.Dispose();
                        util = null;
                    }
                    if (cancellationTokenSource != null)
                    {
                        cancellationTokenSource.Dispose();
                        cancellationTokenSource = null;
                    }
                    if (resetEvent != null)
                    {
                        resetEvent.Dispose();
                        resetEvent = null;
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
