/*
 * Stand-in for the Windows logon's identity, built in only off Windows, where Mono's
 * WindowsIdentity.User throws. The current user is the Unix user under the "Unix User"
 * authority: S-1-22-1-<uid>.
 */
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        [DllImport("libc")]
        static extern uint getuid();

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        public SecurityIdentifier User
        {
            get { return new SecurityIdentifier("S-1-22-1-" + getuid()); }
        }
    }
}
