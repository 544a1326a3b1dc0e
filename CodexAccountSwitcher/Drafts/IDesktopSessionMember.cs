/*
 * Declares a participant contract whose status, prepare and commit calls each answer with a
 * string-keyed dictionary of loosely typed values.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CodexAccountSwitcher {
    internal interface IDesktopSessionMember {
        Dictionary<string, object> Status();
        Dictionary<string, object> Prepare();
        Dictionary<string, object> Commit();
        /// <summary>
        /// Returns nothing, so undoing a preparation reports no result to the caller.
        /// </summary>
        void Unprepare();
        bool Retired { get; }
        bool Disconnected { get; }
    }
}
