// Stands in for the Windows Desktop Sharing API (RDPCOMAPILib), a COM server found only on
// Windows: the types and event handlers the program uses. See README.md.
using System.Runtime.InteropServices;

namespace RDPCOMAPILib
{
    public enum CTRL_LEVEL
    {
        CTRL_LEVEL_VIEW = 2,
        CTRL_LEVEL_INTERACTIVE = 3
    }

    public enum ATTENDEE_DISCONNECT_REASON
    {
        /// <summary>
        /// The sharer ended the connection.
        /// </summary>
        ATTENDEE_DISCONNECT_REASON_APP = 0,
        /// <summary>
        /// The viewer left.
        /// </summary>
        ATTENDEE_DISCONNECT_REASON_CLI = 2
    }

    public interface IRDPSRAPIAttendee
    {
        string RemoteName { get; }
        CTRL_LEVEL ControlLevel { get; set; }
        void TerminateConnection();
    }

    public interface IRDPSRAPIAttendeeDisconnectInfo
    {
        RDPSRAPIAttendee Attendee { get; }
        ATTENDEE_DISCONNECT_REASON Reason { get; }
    }

    public interface IRDPSRAPIInvitation
    {
        string ConnectionString { get; }
    }

    public delegate void _IRDPSessionEvents_OnAttendeeConnectedEventHandler(object pAttendee);
    public delegate void _IRDPSessionEvents_OnAttendeeDisconnectedEventHandler(object pDisconnectInfo);
    public delegate void _IRDPSessionEvents_OnControlLevelChangeRequestEventHandler(object pAttendee, CTRL_LEVEL RequestedLevel);
    public delegate void _IRDPSessionEvents_OnConnectionEstablishedEventHandler();
    public delegate void _IRDPSessionEvents_OnConnectionAuthenticatedEventHandler();
    public delegate void _IRDPSessionEvents_OnConnectionFailedEventHandler();
    public delegate void _IRDPSessionEvents_OnConnectionTerminatedEventHandler(int discReason, int ExtendedInfo);
    public delegate void _IRDPSessionEvents_OnErrorEventHandler(object ErrorInfo);

    /// <summary>
    /// Base of the session, attendee and disconnect info, so that Marshal.ReleaseComObject accepts
    /// them as it does the real COM objects. Each derived class registers its own creation callback
    /// in its static constructor.
    /// </summary>
    [ComImport, Guid("bbab76c4-de96-4687-b388-d32249d5dea4")]
    public class ComObject
    {
    }
}
