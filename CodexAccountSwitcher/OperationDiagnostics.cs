/*
 * Turns an unexpected exception into an OperationDiagnostic that holds no text from the error
 * itself: no message, path, token or Data entry. Only fixed words reach it: an operation name from
 * a known list, a category by exception type, the HRESULT, a Windows error code found anywhere in
 * the exception chain, a reason for an exactly known message, and the name of this program's class
 * that threw. Describe builds the Chinese status line around the short error code, and TrySave
 * keeps the last record in <storage>\diagnostics\last-error.json.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace CodexAccountSwitcher
{
    internal static class OperationDiagnostics
    {
        /// <summary>
        /// The operation names the window reports errors under; anything else is "unknown".
        /// </summary>
        private static readonly HashSet<string> Operations = new HashSet<string>(StringComparer.Ordinal) {
            "AddAccount", "Guard", "InitializeBudgetAlerts", "InspectRuntimes", "OpenCodexApp", "RecoverIntegrations",
            "RefreshUsage", "Run", "RunManual", "RunManualCore", "SetMonitoring", "StartDesktopControlCore", "Switch"
        };
        /// <summary>
        /// Exact messages with a known cause; a message with anything added is not matched.
        /// </summary>
        private static readonly Dictionary<string, string> Reasons = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "Desktop metadata owner changed.", "metadata-owner" }
        };

        public static OperationDiagnostic Project(Exception error, string operation)
        {
            string category = error is UnauthorizedAccessException ? "access"
                : error is OperationCanceledException ? "cancelled"
                : error is TimeoutException ? "timeout"
                : error is IOException ? "io"
                : "other";
            int? win32 = Win32Code(error);
            string reason;
            if (!Reasons.TryGetValue(error.Message ?? "", out reason)) reason = "unspecified";
            string hresult = "0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
            return new OperationDiagnostic {
                Version = 1,
                Utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Operation = operation != null && Operations.Contains(operation) ? operation : "unknown",
                Category = category,
                HResult = hresult,
                Win32Code = win32,
                Reason = reason,
                Origin = Origin(error),
                Code = category.ToUpperInvariant() + "-" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) + (win32.HasValue ? "-" + win32.Value.ToString(CultureInfo.InvariantCulture) : "")
            };
        }

        public static string Describe(OperationDiagnostic diagnostic)
        {
            string detail = diagnostic.Win32Code == 32 || diagnostic.Win32Code == 33 ? "檔案正被其他程式占用，請關閉 Codex 後再試。"
                : diagnostic.Category == "access" ? "沒有存取檔案的權限，請確認資料夾權限後再試。"
                : diagnostic.Reason == "metadata-owner" ? "桌面整合資料的擁有者已改變，為安全起見已停止。"
                : "請稍後再試。";
            return "操作未完成（錯誤代碼 " + diagnostic.Code + "）。" + detail;
        }

        /// <summary>
        /// Replaces the record atomically in a private folder. Returns false instead of throwing
        /// when it cannot be written.
        /// </summary>
        public static bool TrySave(string storage, OperationDiagnostic diagnostic)
        {
            try
            {
                string directory = Path.Combine(storage, "diagnostics");
                Files.PrivateDirectory(directory);
                Files.AtomicWrite(Path.Combine(directory, "last-error.json"), Encoding.UTF8.GetBytes(Json.Encode(diagnostic)), null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The first Windows error code in the chain: a Win32Exception's own code, 5 for access
        /// denied, or the low word of an HRESULT from the Win32 facility (0x8007xxxx).
        /// </summary>
        private static int? Win32Code(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                Win32Exception native = current as Win32Exception;
                if (native != null) return native.NativeErrorCode;
                if (current is UnauthorizedAccessException) return 5;
                if ((current.HResult & 0xFFFF0000) == 0x80070000) return current.HResult & 0xFFFF;
            }
            return null;
        }

        /// <summary>
        /// The outermost class of this program whose method threw, or "unknown" for an exception
        /// that was never thrown or came from elsewhere.
        /// </summary>
        private static string Origin(Exception error)
        {
            Type type = error.TargetSite == null ? null : error.TargetSite.DeclaringType;
            while (type != null && type.DeclaringType != null) type = type.DeclaringType;
            return type != null && type.Namespace == typeof(OperationDiagnostics).Namespace ? type.Name : "unknown";
        }
    }
}
