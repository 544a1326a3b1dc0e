/*
 * Carries a process id, a start-time string, an executable path and a parent process id as plain
 * settable properties.
 */
using System.Security;
using System.Security.Cryptography;

namespace CodexAccountSwitcher
{
    sealed class DesktopWebSocketPeer
    {
        public int Pid { get; set; }
        public string StartedUtc { get; set; }
        public string ExecutablePath { get; set; }
        public int ParentPid { get; set; }
    }
}
