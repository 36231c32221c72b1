// Stands in for the Windows Desktop Sharing API (RDPCOMAPILib), a COM server found only on
// Windows: a viewer is one TCP connection to the session. See README.md.
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RDPCOMAPILib
{
    public class RDPSRAPIAttendee : ComObject, IRDPSRAPIAttendee
    {
        private readonly string remoteName;
        private readonly Socket socket;
        private readonly StreamWriter writer;
        private CTRL_LEVEL controlLevel;
        private bool terminated;

        static RDPSRAPIAttendee()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(outer => Marshal.GetIUnknownForObject(new object()));
        }

        internal RDPSRAPIAttendee(string remoteName, TcpClient client)
        {
            this.remoteName = remoteName;
            socket = client.Client;
            writer = new StreamWriter(client.GetStream());
            writer.AutoFlush = true;
        }

        public string RemoteName
        {
            get { return remoteName; }
        }

        /// <summary>
        /// Setting it writes the level's name to the viewer as a line.
        /// </summary>
        public CTRL_LEVEL ControlLevel
        {
            get { return controlLevel; }
            set
            {
                controlLevel = value;
                lock (writer)
                {
                    writer.WriteLine(value.ToString());
                }
            }
        }

        internal bool Terminated
        {
            get { return terminated; }
        }

        /// <summary>
        /// Ends the viewer's connection without waiting; the session then raises
        /// OnAttendeeDisconnected.
        /// </summary>
        public void TerminateConnection()
        {
            terminated = true;
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The connection had already ended.
            }
        }
    }

    public class RDPSRAPIAttendeeDisconnectInfo : ComObject, IRDPSRAPIAttendeeDisconnectInfo
    {
        private readonly RDPSRAPIAttendee attendee;
        private readonly ATTENDEE_DISCONNECT_REASON reason;

        static RDPSRAPIAttendeeDisconnectInfo()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(outer => Marshal.GetIUnknownForObject(new object()));
        }

        internal RDPSRAPIAttendeeDisconnectInfo(RDPSRAPIAttendee attendee, ATTENDEE_DISCONNECT_REASON reason)
        {
            this.attendee = attendee;
            this.reason = reason;
        }

        public RDPSRAPIAttendee Attendee
        {
            get { return attendee; }
        }

        public ATTENDEE_DISCONNECT_REASON Reason
        {
            get { return reason; }
        }
    }
}
