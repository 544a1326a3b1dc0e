/*
 * Contracts for continuing a desktop conversation: a disposable transport that sends a named,
 * versioned request with parameters to a target client, a session member with prepare, commit,
 * unprepare and status calls plus retired and disconnected flags, an optional commit limited by a
 * budget and a continue check, and enums for the support level and auto-start decision.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    internal interface IDesktopConversationTransport : IDisposable {
        Task<Dictionary<string, object>> RequestAsync(string method, int version, Dictionary<string, object> parameters, string targetClientId, CancellationToken cancellation);
    }

    internal interface IDesktopSessionMember {
        Dictionary<string, object> Status();
        Dictionary<string, object> Prepare();
        Dictionary<string, object> Commit();
        void Unprepare();
        bool Retired { get; }
        bool Disconnected { get; }
    }

    internal interface IDesktopSessionBoundedCommit {
        Dictionary<string, object> CommitForShutdown(Func<bool> mayContinue, int budgetMs);
    }

    internal enum DesktopContinuationSupport { Unverified, Supported, LocalWorkOnly }

    internal enum DesktopAutoStartDecision { Disabled, Connected, WaitingForExit, Launch }
}
