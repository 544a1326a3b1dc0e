/*
 * Runs the login helper as a child process in a fresh private folder, talks to it with one JSON
 * message per line over standard input and output, and returns the credentials file it writes.
 * Login sends initialize. It answers the id 1 reply with initialized and a login start request,
 * and passes the checked browser address from the id 2 reply to the link callback. It reads the
 * file once the matching completion notice arrives. Stop may run on the cancellation thread, so it
 * shares a lock with Send, and Dispose always runs at the end to kill the helper and delete the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public sealed class LoginSession : IDisposable {
        /// <summary>
        /// Serializes writes to the helper's input with Stop, which can run on another thread when
        /// cancellation fires.
        /// </summary>
        private readonly object gate = new object();
        private Process process;
        private string folder;

        public async Task<string> Login(string cli, string storage, Action<string> link, CancellationToken cancellation) {
            if (cli == null) {
                throw new UserError("找不到 Codex 登入工具，請先安裝並啟動 Codex 桌面 App。");
            }
            // Each session gets its own folder named by a hyphen-free GUID. It is both the
            // helper's working directory and the place auth.json is read from, and Dispose removes
            // it.
            this.folder = Path.Combine(storage, "login-" + Guid.NewGuid().ToString("N"));
            Files.PrivateDirectory(this.folder);
            var info = new ProcessStartInfo(
                cli,
                "app-server --stdio -c cli_auth_credentials_store=\"file\""
            );
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            info.WorkingDirectory = this.folder;
            LocalCodexSnapshot.IsolateHelper(info, this.folder);
            // These variables are removed from the start info so the helper does not inherit them
            // from this process.
            string[] credentialVariables = { "OPENAI_API_KEY", "CODEX_API_KEY", "CODEX_ACCESS_TOKEN",
                "OPENAI_IDENTITY_TOKEN_FILE", "OPENAI_FEDERATION_RULE_ID" };
            foreach (string name in credentialVariables) {
                info.EnvironmentVariables.Remove(name);
            }
            try {
                this.process = new Process();
                this.process.StartInfo = info;
                // Standard error is redirected and drained into an empty handler, so its output is
                // discarded and the helper never blocks on a full error pipe.
                this.process.ErrorDataReceived += (_, __) => {};
                if (!this.process.Start()) {
                    throw new UserError("無法啟動登入工具。");
                }
                this.process.BeginErrorReadLine();
                // Cancellation kills the helper. The pending ReadLineAsync then returns null, and
                // the catch below turns the resulting error into a cancellation exception.
                using (cancellation.Register(Stop)) {
                    Send(new { id = 1, method = "initialize",
                        @params = new { clientInfo = new {
                            name = "codex_account_switcher",
                            title = "Codex Roster",
                            version = "1.0.0" } }
                    });
                    bool didInitialize = false;
                    string loginId = null;
                    while (true) {
                        cancellation.ThrowIfCancellationRequested();
                        string line = await process.StandardOutput.ReadLineAsync()
                            .ConfigureAwait(false);
                        if (line == null) {
                            throw new UserError("登入程序已結束，請重新新增帳號。");
                        }
                        Dictionary<string, object> result = Json.Object(line);
                        if (result.ContainsKey("error")) {
                            throw new UserError("Codex 無法開始登入。請確認網路連線，並關閉其他正在進行的登入視窗後重試。");
                        }
                        // The flag lets only the first id 1 reply start the login, so a repeated
                        // reply cannot send a second start request.
                        if (result.ContainsKey("id") && Convert.ToString(result["id"]) == "1" && !didInitialize) {
                            didInitialize = true;
                            Send(new { method = "initialized" });
                            Send(new { id = 2, method = "account/login/start",
                                @params = new { type = "chatgpt" } });
                        } else if (result.ContainsKey("id") && Convert.ToString(result["id"]) == "2") {
                            Dictionary<string, object> login = Json.Map(result, "result");
                            string authUrl = Json.Str(login, "authUrl");
                            loginId = Json.Str(login, "loginId");
                            Uri uri;
                            // The address must be absolute, use https and point at one of three
                            // fixed hosts before it is handed to the link callback.
                            if (!Uri.TryCreate(authUrl, UriKind.Absolute, out uri) ||
                                uri.Scheme != "https" ||
                                (uri.Host != "auth.openai.com" && uri.Host != "auth0.openai.com" &&
                                 uri.Host != "chatgpt.com")) {
                                throw new UserError("登入工具回傳了不支援的網址，請更新此工具。");
                            }
                            link(authUrl);
                        } else if (Json.Str(result, "method") == "account/login/completed") {
                            Dictionary<string, object> paramsValue = Json.Map(result, "params");
                            // Completion notices that arrive before the id 2 reply, or that carry
                            // another login id, are ignored and reading continues.
                            if (loginId == null || Json.Str(paramsValue, "loginId") != loginId) {
                                continue;
                            }
                            object success;
                            if (!paramsValue.TryGetValue("success", out success) || !Equals(success, true)) {
                                throw new UserError("登入未完成，請重試並完成官方瀏覽器登入。");
                            }
                            string authFile = Files.ReadAuth(Path.Combine(this.folder, "auth.json"));
                            if (authFile == null) {
                                throw new UserError("登入未產生檔案快取，可能有系統登入儲存政策限制。");
                            }
                            Account.Parse(authFile);
                            return authFile;
                        }
                    }
                }
            } catch (Exception) {
                // When cancellation was requested, any failure caused by the killed helper is
                // reported as OperationCanceledException instead of the original error; otherwise
                // the original exception is rethrown.
                cancellation.ThrowIfCancellationRequested();
                throw;
            } finally {
                Dispose();
            }
        }

        private void Send(object obj) {
            lock (gate) {
                process.StandardInput.WriteLine(Json.Encode(obj));
                process.StandardInput.Flush();
            }
        }

        private void Stop() {
            lock (gate) {
                try {
                    if (process != null && !process.HasExited) {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                } catch {}
            }
        }

        public void Dispose() {
            Stop();
            if (process != null) {
                process.Dispose();
                process = null;
            }
            if (folder != null && Directory.Exists(folder)) {
                try { Directory.Delete(folder, true); }
                catch { throw new UserError("登入暫存資料無法清除。請關閉本工具後刪除資料夾：" + folder); }
                folder = null;
            }
        }
    }
}
