/*
 * Two mutable property records: a checkpoint holding the state needed to resume a session, and a
 * ticket that wraps one checkpoint by reference with the source and target account ids, a state
 * string and timestamps. Nothing here validates, parses or persists the values; callers fill and
 * read every field themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Management;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Runtime;

namespace CodexAccountSwitcher
{
    public sealed class DesktopContinuationCheckpoint
    {
        /// <summary>
        /// Starts workspace roots as an empty array and the frontend context as a minimal version 1
        /// JSON document, so a fresh checkpoint reads neither as null; setters can still assign
        /// null later.
        /// </summary>
        public DesktopContinuationCheckpoint()
        {
            RuntimeWorkspaceRoots = new string[0];
            FrontendContextJson = "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}";
        }

        public string SessionId { get; set; }
        public int Generation { get; set; }
        public string ThreadId { get; set; }
        public string TurnId { get; set; }
        public string Home { get; set; }
        public string UiProfile { get; set; }
        public string SqliteHome { get; set; }
        public string Cwd { get; set; }
        public string Model { get; set; }
        public string ModelProvider { get; set; }
        public string Effort { get; set; }
        public string OriginalTurnStatus { get; set; }
        /// <summary>
        /// Held as raw JSON text and never parsed here.
        /// </summary>
        public string PermissionsJson { get; set; }
        public string[] RuntimeWorkspaceRoots { get; set; }
        public string RolloutPath { get; set; }
        public string FrontendContextJson { get; set; }
    }

    public sealed class ContinuationTicket
    {
        public int Version { get; set; }
        public string OperationId { get; set; }
        public string SourceAccountId { get; set; }
        public string TargetAccountId { get; set; }
        public DesktopContinuationCheckpoint Checkpoint { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Has no setter, so every ticket returns this same text whatever its other fields hold.
        /// </summary>
        public string Message { get { return "繼續執行"; } }
        public string NewTurnId { get; set; }
        /// <summary>
        /// Timestamps are plain strings, so nothing here enforces their format.
        /// </summary>
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
    }
}
