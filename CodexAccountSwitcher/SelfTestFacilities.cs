/*
 * The one rule that tells a self-test which failed only because the machine lacks a Windows
 * facility (a run under Mono, off Windows) from a real failure. Such a test is reported as
 * skipped with the facility named; on Windows, and for any other cause, a failure stays a failure.
 * A missing facility counts only when its exception was raised during that test, on any thread:
 * Mono raises no first-chance event, so its runtime exception trace (MONO_ENV_OPTIONS=
 * "--trace=E:System.NotImplementedException,E:System.PlatformNotSupportedException", as
 * build/test.sh runs the self-tests) is read instead.
 */
namespace CodexAccountSwitcher {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.InteropServices;

  static class MissingFacility {
    /// <summary>
    /// Tests in which no exception marks the missing facility: they meet a rule of this machine
    /// that Windows does not have, by that rule.
    /// </summary>
    static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]> {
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
    };
    [DllImport("libc")] static extern int dup2(int descriptor, int target);
    [DllImport("libc")] static extern int fflush(IntPtr stream);
    static string trace;
    static long seen;
    static FileStream console;
    /// <summary>
    /// With the trace on, the runtime writes every exception any thread raises to standard output
    /// (through the C library's buffer) as it is thrown. This sends that output to a file in folder
    /// and keeps the trace out of child processes, whose output is often a protocol.
    /// </summary>
    public static void Watch(string folder) {
      if (Type.GetType("Mono.Runtime") == null || (Environment.GetEnvironmentVariable("MONO_ENV_OPTIONS") ?? "").IndexOf("--trace=E:", StringComparison.Ordinal) < 0) return;
      Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", null);
      console = new FileStream("/dev/stdout", FileMode.Open, FileAccess.Write);
      trace = Path.Combine(folder, "exceptions.log");
      using (var file = new FileStream(trace, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
    }
    /// <summary>
    /// Points the console at the real output again once the tests have run.
    /// </summary>
    public static void Stop() {
      if (console == null) return;
      if (console.CanSeek) console.Seek(0, SeekOrigin.End);
      Console.SetOut(new StreamWriter(console) { AutoFlush = true });
    }
    /// <summary>
    /// Called as each test starts: what was raised before it is not its own.
    /// </summary>
    public static void Begin() { if (trace != null) { fflush(IntPtr.Zero); seen = new FileInfo(trace).Length; } }
    public static string Of(string test, Exception error) {
      if (Type.GetType("Mono.Runtime") == null) return null;
      foreach (var known in Known) if (Array.IndexOf(known.Value, test) >= 0) return known.Key;
      return Find(error) ?? Raised();
    }
    /// <summary>
    /// The first missing facility among the exceptions the trace shows since Begin. Each reads
    /// "EXCEPTION handling: Type: message"; for the traced types a stack follows, whose first
    /// frame names the thrower.
    /// </summary>
    static string Raised() {
      if (trace == null) return null;
      fflush(IntPtr.Zero);
      string[] lines;
      using (var file = new FileStream(trace, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { file.Seek(seen, SeekOrigin.Begin); lines = new StreamReader(file).ReadToEnd().Split('\n'); }
      for (int i = 0; i < lines.Length; i++) {
        int at = lines[i].IndexOf("EXCEPTION handling: ", StringComparison.Ordinal);
        if (at < 0) continue;
        string thrown = lines[i].Substring(at + 20), site = "";
        for (int j = i + 1; j < lines.Length && lines[j].IndexOf("EXCEPTION handling: ", StringComparison.Ordinal) < 0; j++)
          if (lines[j].TrimStart().StartsWith("at ")) { site = lines[j].TrimStart(); break; }
        int colon = thrown.IndexOf(": ", StringComparison.Ordinal);
        string found = colon < 0 ? null : Kind(thrown.Substring(0, colon), thrown.Substring(colon + 2), site);
        if (found != null) return found;
      }
      return null;
    }
    /// <summary>
    /// Walks the exception and its inner ones.
    /// </summary>
    static string Find(Exception error) {
      if (error == null) return null;
      var aggregate = error as AggregateException;
      if (aggregate != null) foreach (var inner in aggregate.InnerExceptions) { var found = Find(inner); if (found != null) return found; }
      // The trace's first frame names the thrower even after a rethrow (await, GetResult),
      // where TargetSite is the rethrowing method.
      return Kind(error.GetType().FullName, error.Message, (error.StackTrace ?? "").TrimStart()) ?? Find(error.InnerException);
    }
    /// <summary>
    /// A missing native library or entry point, COM, a missing WPF assembly, a not-implemented
    /// access-control, WMI or Windows identity call, named by the framework method that threw it,
    /// or Windows PowerShell that could not be started.
    /// </summary>
    static string Kind(string type, string message, string site) {
      if (type == "System.DllNotFoundException" || type == "System.EntryPointNotFoundException") return "Windows native API " + message.Split(' ')[0];
      if (type == "System.Runtime.InteropServices.COMException") return "COM";
      if ((type == "System.IO.FileNotFoundException" || type == "System.TypeLoadException" || type == "System.BadImageFormatException") && message.Contains("'Presentation")) return "WPF";
      if (type == "System.ComponentModel.Win32Exception" && message.IndexOf("powershell.exe", StringComparison.OrdinalIgnoreCase) >= 0) return "Windows PowerShell";
      if (type == "System.NotImplementedException" || type == "System.PlatformNotSupportedException") {
        if (site.StartsWith("at System.Security.AccessControl.")) return "access control lists";
        if (site.StartsWith("at System.Management.")) return "WMI";
        if (site.StartsWith("at System.Security.Principal.WindowsIdentity.")) return "WindowsIdentity.User";
      }
      return null;
    }
  }
}
