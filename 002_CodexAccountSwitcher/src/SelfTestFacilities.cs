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
    /// Tests in which a missing facility surfaces as another exception, by name.
    /// </summary>
    static readonly Dictionary<string, string> Known = new Dictionary<string, string> {
    };
    public static string Of(string test, Exception error) {
      if (Type.GetType("Mono.Runtime") == null) return null;
      string facility;
      return Known.TryGetValue(test, out facility) ? facility : Find(error);
    }
    /// <summary>
    /// Walks the exception and its inner ones: a missing native library or entry point, COM, a
    /// missing WPF assembly, or a not-implemented access-control, WMI or Windows identity call.
    /// </summary>
    static string Find(Exception error) {
      if (error == null) return null;
      var aggregate = error as AggregateException;
      if (aggregate != null) foreach (var inner in aggregate.InnerExceptions) { var found = Find(inner); if (found != null) return found; }
      if (error is DllNotFoundException || error is EntryPointNotFoundException) return "Windows native API " + error.Message.Split(' ')[0];
      if (error is COMException) return "COM";
      if ((error is FileNotFoundException || error is TypeLoadException || error is BadImageFormatException) && error.Message.Contains("'Presentation")) return "WPF";
      if ((error is NotImplementedException || error is PlatformNotSupportedException) && error.TargetSite != null) {
        var type = error.TargetSite.DeclaringType;
        if (type.Namespace == "System.Security.AccessControl") return "access control lists";
        if (type.Namespace == "System.Management") return "WMI";
        if (type == typeof(System.Security.Principal.WindowsIdentity)) return "WindowsIdentity.User";
      }
      return Find(error.InnerException);
    }
  }
}
