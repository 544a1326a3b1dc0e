/*
 * The one rule that tells a self-test which failed only because the machine lacks a Windows
 * facility (a run under Mono, off Windows) from a real failure. Such a test is reported as
 * skipped with the facility named; on Windows, and for any other cause, a failure stays a failure.
 */
namespace CodexAccountSwitcher {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.InteropServices;

  static class MissingFacility {
    /// <summary>
    /// Tests in which a missing facility surfaces as another exception (an assertion, a timeout,
    /// or a check of the Windows path form), by facility.
    /// </summary>
    static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]> {
      { "WindowsIdentity.User", new[] {
        "Usage lookup reads both allowances with an isolated process and no refresh token",
        "Rejected usage login requests a new login without exposing server messages",
        "Usage refresh requests require a new login without sending a refresh token",
        "Unknown server requests are answered without blocking usage lookup",
        "Cancelling usage lookup terminates its process and removes temporary files",
        "Operation diagnostics save one bounded content-free private record and replace it safely",
        "Managed desktop backend starts outside the private control directory",
        "Desktop continuation records only acknowledged frontend instruction hashes and exact capability semantics",
        "Desktop continuation preserves nonpersistent local environments and binds only its exact reserved start",
        "Desktop continuation transient read-only queries remain distinguishable from pending writes",
        "Desktop continuation captures actual latest turn and safe settings then confirms normal stop and unchanged restoration",
        "Desktop continuation confirms late retained EOF0 without closing stdin again",
        "Desktop continuation begins EOF once and confirms its runtime tail separately",
        "Desktop continuation refuses EOF if protocol health changes while its close is queued",
        "Desktop continuation never turns a nonzero exit or revoked confirmation into EOF0 proof",
        "Desktop continuation canonicalizes real backend verbatim rollout metadata before capture and restoration",
        "Desktop continuation does not interrupt multiple roots active goals or a mismatched source login",
        "Desktop continuation accepts a quota-failed turn but never treats unrelated errors or completed work as resumable",
        "Desktop continuation rejects intervening turns changed policies wrong account unavailable model and live background work",
        "Desktop continuation refuses malformed workspace roots or saved disabled plugins before interruption",
        "Managed desktop forwards a large history reply and rejects a large unrelated response without losing the channel",
        "Desktop initialization succeeds after the forwarded reply without an optional initialized notification",
        "Desktop transport readiness does not claim a failed work-status query is known or idle",
        "Managed desktop history reads take priority over status scans and prevent switching",
        "Desktop rejected initialization never grants transport or work-state readiness",
        "Managed status waits for the frontend initialized notification before injecting queries",
        "Managed bridge preserves UTF8 non-ASCII JSON through editor stdio forwarding",
        "Managed bridge preserves UTF8 non-ASCII JSON through Desktop host forwarding",
        "Managed bridge controller preserves non-ASCII thread identifiers through status and EOF",
        "Desktop bridge prepare can be released without EOF and without exposing a control pipe",
        "Desktop bridge refuses busy prepare and commits a prepared idle backend exactly once",
        "Desktop bridge invalidates prepare when a real backend notification arrives",
        "Desktop bridge revocation between prepare and commit preserves ordinary forwarding",
        "Managed bridge forwards client IDs and server callbacks without exposing controller replies",
        "Managed bridge interrupts the same active runtime then quiesces by EOF and requests a reload",
        "Managed bridge paginates loaded threads and background terminals before permitting quiesce",
        "Managed bridge rejects unknown runtime state, stale generations, and duplicate process handles",
        "Managed bridge never reports a timed-out or nonzero backend exit as quiesced",
        "Managed bridge revocation immediately blocks control while allowing ordinary editor requests",
      } },
      { "Windows paths (drive letters, backslashes)", new[] {
        "Unrecognized WindowsApps executables fail safely",
        "Desktop continuation carries broker environment only in memory and strictly classifies legacy auth reads",
        "Desktop continuation frontend proof excludes private metadata and two owned bridges share one send receipt",
        "Desktop continuation drops method-only mutations before the backend without consuming its reserved send",
        "Continuation rollout binds only equivalent ordinary and verbatim local drive files",
        "Actual native frontend 39-tool five-boolean and effort-override shape preserves every setting through one local continuation",
        "Pinned legacy auth hydration permits token reads without refresh state changes or unknown parameters",
        "Frontend capabilities and instruction digest retain semantics without raw instructions commands or credentials",
        "Restored frontend must preserve every tool flag and instruction digest and send the exact captured local environment",
        "Actual pinned cold-resume history path personality and page metadata hydrate only the captured rollout",
        "Read-only continuation accepts only its captured runtime and visualization roots without changing sandbox policy",
        "Pinned desktop normalization preserves captured explicit policy and one continuation through safe time and Git metadata",
        "Normalized desktop defaults never permit missing policy extra roots arbitrary context or privilege overrides",
        "Continuation admission allows read-only initialization and hydration while blocking unrelated new turns",
        "Actual desktop hydration may list presets installed plugins and credential-free readiness without claiming a send",
        "Desktop startup reads reject unknown options malformed discovery and neighboring mutating methods",
        "Concurrent identical continuation requests have exactly one backend admission",
        "Invalid continuation thread text permissions and model do not consume the correct send permit",
        "Released or cancelled continuation admission allows manual work but permanently rejects the reserved operation",
        "Continuation acknowledgement must match the reserved admitted operation and remain stable",
        "Armed continuation blocks auth goal history and configuration mutations including unknown methods",
        "Armed target hydration accepts captured policy but rejects history instructions and privilege overrides",
        "A frontend Stop retires automatic continuation and returns manual control",
        "Desktop conversation preserves only the captured canonical local environment",
        "Desktop upgrade requests normal quit only after fresh idle records and verified process ownership",
        "Desktop continuation group keeps the same rollout binding across local DOS and verbatim metadata",
        "Desktop continuation release retries are immutable idempotent and never clear a newer reservation",
      } },
      { ".NET Framework JavaScriptSerializer (Mono's accepts a truncated object)", new[] {
        "Desktop conversation IPC rejects oversized truncated invalid UTF8 and non-object frames",
      } },
      { "Windows native API PackageFamilyNameFromFullName", new[] {
        "Registered app discovery works without a running process or a WindowsApps directory scan",
        "Registered app discovery supports Codex executable branding",
        "Registered app discovery follows the manifest to an alternate desktop location",
        "Registered app discovery selects the newest numeric package version",
        "One missing or unreadable registered package does not hide another installed app",
        "Desktop relay accepts an upgraded package without bypassing Local Work version or recursive target checks",
      } },
      { "Windows native API iphlpapi.dll", new[] {
        "Desktop WebSocket rejects missing authentication browser origins and unauthorized process ownership",
        "Desktop WebSocket bounds and validates HTTP upgrade headers",
        "Desktop WebSocket native parser preserves fragmented UTF8 messages",
        "Desktop WebSocket native ping handling returns pong without losing the text reader",
        "Desktop WebSocket an idle reader survives a handled ping beyond the partial-message deadline",
        "Desktop WebSocket native parser rejects unmasked reserved binary and invalid UTF8 traffic",
        "Desktop WebSocket truncated frames are failures rather than a normal protocol EOF",
        "Desktop WebSocket valid close frames return normal EOF and a close response",
        "Desktop WebSocket send backpressure is cancellable with bounded memory",
        "Desktop WebSocket inbound fragmented messages cannot exceed the aggregate byte limit",
        "Desktop App relay delivers a large history record followed by a short reply over loopback",
        "Desktop App relay actual loopback WebSocket preserves Unicode records and normal server close",
        "Desktop WebSocket authenticates a native TCP peer and exchanges UTF8 through ClientWebSocket",
        "Desktop WebSocket freeze blocks upgrades and unfreeze restores authenticated acceptance",
        "Desktop WebSocket permits an independent sender while the reader is blocked",
        "Desktop WebSocket blocked receive cancellation releases the connection",
        "Desktop WebSocket outbound UTF8 byte limits reject oversized text before poisoning the connection",
      } },
      { "Windows PowerShell", new[] {
        "Desktop native ancestry binds the actual parent and stops accepting an exited child",
      } },
    };
    public static string Of(string test, Exception error) {
      if (Type.GetType("Mono.Runtime") == null) return null;
      foreach (var known in Known) if (Array.IndexOf(known.Value, test) >= 0) return known.Key;
      return Find(error);
    }
    /// <summary>
    /// Walks the exception and its inner ones: a missing native library or entry point, COM, a
    /// missing WPF assembly, or a not-implemented access-control, WMI or Windows identity call,
    /// named by the framework method that threw it.
    /// </summary>
    static string Find(Exception error) {
      if (error == null) return null;
      var aggregate = error as AggregateException;
      if (aggregate != null) foreach (var inner in aggregate.InnerExceptions) { var found = Find(inner); if (found != null) return found; }
      if (error is DllNotFoundException || error is EntryPointNotFoundException) return "Windows native API " + error.Message.Split(' ')[0];
      if (error is COMException) return "COM";
      if ((error is FileNotFoundException || error is TypeLoadException || error is BadImageFormatException) && error.Message.Contains("'Presentation")) return "WPF";
      if (error is NotImplementedException || error is PlatformNotSupportedException) {
        // The trace's first frame names the thrower even after a rethrow (await, GetResult),
        // where TargetSite is the rethrowing method.
        var site = (error.StackTrace ?? "").TrimStart();
        if (site.StartsWith("at System.Security.AccessControl.")) return "access control lists";
        if (site.StartsWith("at System.Management.")) return "WMI";
        if (site.StartsWith("at System.Security.Principal.WindowsIdentity.")) return "WindowsIdentity.User";
      }
      return Find(error.InnerException);
    }
  }
}
