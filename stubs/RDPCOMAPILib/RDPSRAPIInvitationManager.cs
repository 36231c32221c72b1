// Stands in for the Windows Desktop Sharing API (RDPCOMAPILib), a COM server found only on
// Windows: an invitation holds the password and attendee limit of a session. See README.md.
using System.Collections.Generic;
using System.Net;

namespace RDPCOMAPILib
{
    public class RDPSRAPIInvitationManager
    {
        private readonly RDPSession session;
        private readonly List<RDPSRAPIInvitation> invitations = new List<RDPSRAPIInvitation>();

        internal RDPSRAPIInvitationManager(RDPSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// The invitation's ConnectionString names the address and port the open session listens
        /// on.
        /// </summary>
        public IRDPSRAPIInvitation CreateInvitation(string bstrAuthString, string bstrGroupName, string bstrPassword, int AttendeeLimit)
        {
            IPEndPoint endPoint = session.EndPoint;
            RDPSRAPIInvitation invitation = new RDPSRAPIInvitation(bstrPassword, AttendeeLimit,
                "<invitation address=\"" + endPoint.Address + "\" port=\"" + endPoint.Port + "\" />");
            lock (invitations)
            {
                invitations.Add(invitation);
            }
            return invitation;
        }

        /// <summary>
        /// True when an invitation has this password and takes more than attendeeCount viewers.
        /// </summary>
        internal bool Admits(string password, int attendeeCount)
        {
            lock (invitations)
            {
                return invitations.Exists(i => i.Password == password && attendeeCount < i.AttendeeLimit);
            }
        }
    }

    internal class RDPSRAPIInvitation : IRDPSRAPIInvitation
    {
        internal RDPSRAPIInvitation(string password, int attendeeLimit, string connectionString)
        {
            Password = password;
            AttendeeLimit = attendeeLimit;
            ConnectionString = connectionString;
        }

        internal string Password { get; private set; }

        internal int AttendeeLimit { get; private set; }

        public string ConnectionString { get; private set; }
    }
}
