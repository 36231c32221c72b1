using System.Security;
using RDPCOMAPILib;

namespace MsraConsole
{
    partial class MsraSharer
    {
        /// <summary>
        /// Opens a new sharing session with its events wired and writes its invitation, which takes
        /// the password and up to attendeeLimit viewers, to the invite file.
        /// </summary>
        private void StartSession(SecureString ssPassword)
        {
            m_pRdpSession = new RDPSession();
            m_pRdpSession.OnAttendeeConnected += OnAttendeeConnected;
            m_pRdpSession.OnAttendeeDisconnected += OnAttendeeDisconnected;
            m_pRdpSession.OnControlLevelChangeRequest += OnControlLevelChangeRequest;
            m_pRdpSession.OnConnectionEstablished += OnConnectionEstablished;
            m_pRdpSession.OnConnectionAuthenticated += OnConnectionAuthenticated;
            m_pRdpSession.OnConnectionFailed += OnConnectionFailed;
            m_pRdpSession.OnConnectionTerminated += OnConnectionTerminated;
            m_pRdpSession.OnError += OnError;
            m_pRdpSession.Open();
            Logger.Log("Desktop sharing session opened");

            IRDPSRAPIInvitation invitation = m_pRdpSession.Invitations.CreateInvitation(sharerName, "MsraConsole", util.ToInsecureString(ssPassword), attendeeLimit);
            WriteToFile(invitation.ConnectionString, inviteFileName);
            Logger.Log("Saved invitation file: " + inviteFileName);
        }
    }
}
