// Stands in for the Windows Desktop Sharing API (RDPCOMAPILib), a COM server found only on
// Windows: a sharing session is a TCP listener on 127.0.0.1. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace RDPCOMAPILib
{
    /// <summary>
    /// A viewer sends its name on the first line and the password on the second; each later line
    /// names the control level it asks for. Events are raised one at a time on the session's own
    /// thread.
    /// </summary>
    public class RDPSession : ComObject
    {
        private readonly object sync = new object();
        private readonly List<RDPSRAPIAttendee> attendees = new List<RDPSRAPIAttendee>();
        private readonly Queue<Action> pendingEvents = new Queue<Action>();
        private readonly RDPSRAPIInvitationManager invitations;
        private bool raising;
        private TcpListener listener;

        static RDPSession()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(outer => Marshal.GetIUnknownForObject(new object()));
        }

        public RDPSession()
        {
            invitations = new RDPSRAPIInvitationManager(this);
        }

        public event _IRDPSessionEvents_OnAttendeeConnectedEventHandler OnAttendeeConnected;
        public event _IRDPSessionEvents_OnAttendeeDisconnectedEventHandler OnAttendeeDisconnected;
        public event _IRDPSessionEvents_OnControlLevelChangeRequestEventHandler OnControlLevelChangeRequest;
        // The five events below are declared for the program to wire; nothing here raises them.
#pragma warning disable CS0067
        public event _IRDPSessionEvents_OnConnectionEstablishedEventHandler OnConnectionEstablished;
        public event _IRDPSessionEvents_OnConnectionAuthenticatedEventHandler OnConnectionAuthenticated;
        public event _IRDPSessionEvents_OnConnectionFailedEventHandler OnConnectionFailed;
        public event _IRDPSessionEvents_OnConnectionTerminatedEventHandler OnConnectionTerminated;
        public event _IRDPSessionEvents_OnErrorEventHandler OnError;
#pragma warning restore CS0067

        public RDPSRAPIInvitationManager Invitations
        {
            get { return invitations; }
        }

        internal IPEndPoint EndPoint
        {
            get
            {
                lock (sync)
                {
                    return (IPEndPoint)listener.LocalEndpoint;
                }
            }
        }

        /// <summary>
        /// Listens on a port of 127.0.0.1 that the system picks; does nothing on an open session.
        /// </summary>
        public void Open()
        {
            lock (sync)
            {
                if (listener != null)
                {
                    return;
                }
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                TcpListener opened = listener;
                new Thread(() => Accept(opened)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Stops listening and ends every viewer's connection; it waits for no thread, so a handler
        /// may call it.
        /// </summary>
        public void Close()
        {
            List<RDPSRAPIAttendee> connected;
            lock (sync)
            {
                if (listener != null)
                {
                    listener.Stop();
                    listener = null;
                }
                connected = new List<RDPSRAPIAttendee>(attendees);
            }
            foreach (RDPSRAPIAttendee attendee in connected)
            {
                attendee.TerminateConnection();
            }
        }

        private void Accept(TcpListener opened)
        {
            try
            {
                while (true)
                {
                    TcpClient client = opened.AcceptTcpClient();
                    new Thread(() => Serve(opened, client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Close stopped the listener.
            }
        }

        private void Serve(TcpListener opened, TcpClient client)
        {
            RDPSRAPIAttendee attendee = null;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                string remoteName = reader.ReadLine();
                string password = reader.ReadLine();
                lock (sync)
                {
                    if (listener == opened && invitations.Admits(password, attendees.Count))
                    {
                        attendee = new RDPSRAPIAttendee(remoteName, client);
                        attendees.Add(attendee);
                    }
                }
                if (attendee == null)
                {
                    return;
                }
                Raise(() => OnAttendeeConnected?.Invoke(attendee));

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    CTRL_LEVEL requestedLevel;
                    if (Enum.TryParse(line.Trim(), out requestedLevel))
                    {
                        Raise(() => OnControlLevelChangeRequest?.Invoke(attendee, requestedLevel));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The connection was ended by either side.
            }
            finally
            {
                client.Close();
                if (attendee != null)
                {
                    lock (sync)
                    {
                        attendees.Remove(attendee);
                    }
                    ATTENDEE_DISCONNECT_REASON reason = attendee.Terminated ? ATTENDEE_DISCONNECT_REASON.ATTENDEE_DISCONNECT_REASON_APP : ATTENDEE_DISCONNECT_REASON.ATTENDEE_DISCONNECT_REASON_CLI;
                    Raise(() => OnAttendeeDisconnected?.Invoke(new RDPSRAPIAttendeeDisconnectInfo(attendee, reason)));
                }
            }
        }

        /// <summary>
        /// Queues an event for the session's own thread, which raises the queued events in order
        /// and ends when none is left.
        /// </summary>
        private void Raise(Action raiseEvent)
        {
            lock (pendingEvents)
            {
                pendingEvents.Enqueue(raiseEvent);
                if (raising)
                {
                    return;
                }
                raising = true;
            }
            new Thread(RaisePendingEvents) { IsBackground = true }.Start();
        }

        private void RaisePendingEvents()
        {
            while (true)
            {
                Action raiseEvent;
                lock (pendingEvents)
                {
                    if (pendingEvents.Count == 0)
                    {
                        raising = false;
                        return;
                    }
                    raiseEvent = pendingEvents.Dequeue();
                }
                try
                {
                    raiseEvent();
                }
                catch (Exception)
                {
                    // As with a COM event source, an exception thrown by a handler stops there.
                }
            }
        }
    }
}
