/*
 * Queries one saved account's usage limits by running the given CLI's app-server in a throwaway
 * folder and exchanging newline-delimited JSON-RPC messages over its standard input and output.
 * ReadAsync builds the folder and process under a shared lock, then sends three requests in turn:
 * initialize, sign in with the account's access token, and read rate limits. It matches each
 * response to its request by id. A linked token combines the caller's cancellation, a 30-second
 * timeout and the instance lifetime, and kills the child when any of them fires. Each instance
 * serves a single read, and ReadAsync always ends by calling Dispose, which stops the process and
 * removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
/// <summary>
/// Reads one account's usage in a disposable Codex app-server that owns only that account's empty storage.
/// </summary>
public sealed class UsageSession : IDisposable
{
    /// <summary>
    /// The three messages are reused in several places, so every failure of the same kind reaches
    /// the user as the same text.
    /// </summary>
    private const string Unavailable = "無法查詢使用上限。請確認網路連線與 Codex 版本後重試。";
    private const string Unsupported = "目前的 Codex 登入工具不支援額度查詢。請更新 Codex 後重試。";
    private const string SignInRequired = "這個帳號的登入已失效或無法驗證。請重新登入這個帳號後再查詢。";
    /// <summary>
    /// Guards started, disposed, process and the folder fields, which ReadAsync, the Stop callback
    /// and Dispose can touch from different threads.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Dispose cancels this source, which ends a read that is still running and kills its child
    /// through the linked token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private Process process;
    private string folder;
    private string storageRoot;
    private string folderName;
    /// <summary>
    /// Set by the first ReadAsync call, so a second call on the same instance is refused instead of
    /// reusing a disposed process.
    /// </summary>
    private bool started;
    private bool disposed;

    public async Task<AccountUsage> ReadAsync(
        string cli,
        string storage,
        Account account,
        CancellationToken cancellation)
    {
        CancellationTokenSource timeout = null;
        CancellationTokenSource linked = null;
        // Only the call that claimed the session disposes it in finally, so a refused second call
        // cannot tear down the first call's process.
        bool ownsSession = false;
        try
        {
            lock (gate)
            {
                if (disposed || started) throw new UserError("這次額度查詢已結束，請重新查詢。");
                started = true;
                ownsSession = true;
            }

            cancellation.ThrowIfCancellationRequested();
            if (String.IsNullOrWhiteSpace(cli) || !System.IO.File.Exists(cli))
                throw new UserError("找不到 Codex 登入工具，請先安裝並啟動 Codex 桌面 App。");
            cli = System.IO.Path.GetFullPath(cli);

            string token;
            try
            {
                // Any parse failure, missing token or missing workspace is treated as a failed
                // sign-in; the bare exception below exists only to reach that catch.
                Dictionary<string, object> authentication = Json.Map(Json.Object(account.Auth), "tokens");
                token = Json.Str(authentication, "access_token");
                if (String.IsNullOrWhiteSpace(token) || String.IsNullOrWhiteSpace(account.Workspace))
                    throw new Exception();
            }
            catch
            {
                throw new UserError(SignInRequired);
            }

            timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation,
                timeout.Token,
                lifetime.Token);
            // Every read, write and wait below observes this one token, so the caller, the
            // 30-second limit and Dispose can each end the exchange.
            CancellationToken monitored = linked.Token;
            lock (gate)
            {
                // Checked inside the lock so that, if Dispose has already run, no folder or
                // process is created after it cleaned up.
                monitored.ThrowIfCancellationRequested();
                // Trailing separators are trimmed so the value matches what Path.GetDirectoryName
                // returns when Dispose checks the folder before deleting it.
                storageRoot = System.IO.Path.GetFullPath(storage)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                // A fresh GUID name keeps concurrent sessions under the same storage root from
                // sharing or deleting each other's folders.
                folderName = "usage-" + Guid.NewGuid().ToString("N");
                folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    storageRoot + System.IO.Path.DirectorySeparatorChar,
                    folderName));
                Files.PrivateDirectory(folder);
                // The config is written without a byte-order mark. It sets an ephemeral credential
                // store and turns off analytics, telemetry exporters, plugins, apps and daemon
                // auto-start.
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(folder, "config.toml"),
                    "cli_auth_credentials_store = \"ephemeral\"\r\n" +
                    "[analytics]\r\nenabled = false\r\n" +
                    "[otel]\r\nexporter = \"none\"\r\ntrace_exporter = \"none\"\r\nlog_user_prompt = false\r\n" +
                    "[features]\r\nplugins = false\r\nremote_plugin = false\r\napps = false\r\ndaemon_auto_start = false\r\n",
                    new UTF8Encoding(false));

                ProcessStartInfo start = new ProcessStartInfo(
                    cli,
                    "app-server --stdio")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = folder
                };
                LocalCodexSnapshot.IsolateHelper(start, folder);
                start.EnvironmentVariables["RUST_LOG"] = "off";
                // These variables are removed from the inherited environment, so the child never
                // sees these keys, tokens or base URL from the parent process.
                foreach (string name in new string[] {
                    "OPENAI_API_KEY", "CODEX_API_KEY", "CODEX_ACCESS_TOKEN",
                    "OPENAI_BASE_URL", "OPENAI_IDENTITY_TOKEN_FILE",
                    "OPENAI_FEDERATION_RULE_ID" })
                    start.EnvironmentVariables.Remove(name);

                Process child = new Process();
                child.StartInfo = start;
                process = child;
                // Standard error is redirected and read asynchronously but discarded; draining it
                // keeps a full pipe buffer from blocking the child.
                child.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                };
                if (!child.Start()) throw new UserError(Unavailable);
                child.BeginErrorReadLine();
            }
            // Stop kills the child when the token fires, which ends the pending ReadLineAsync that
            // cannot itself be cancelled.
            using (monitored.Register(Stop))
            {
            await SendAsync(process, new
            {
                id = 1,
                method = "initialize",
                @params = new
                {
                    clientInfo = new { name = "codex_account_switcher", title = "Codex Roster", version = "1.1.0" },
                    capabilities = new { experimentalApi = true }
                }
            }, monitored).ConfigureAwait(false);

            // Phase holds the id of the request whose response is awaited: 1 for initialize, 2 for
            // login, 3 for the rate-limit read.
            int phase = 1;
            while (true)
            {
                monitored.ThrowIfCancellationRequested();
                Task<string> output = process.StandardOutput.ReadLineAsync();
                // ReadLineAsync takes no token, so WaitAsync races it against cancellation; a null
                // line means the child closed its output.
                await WaitAsync(output, monitored).ConfigureAwait(false);
                string line = output.Result;
                if (line == null) throw new UserError(Unavailable);

                Dictionary<string, object> message;
                try { message = Json.Object(line); }
                catch { throw new UserError(Unavailable); }
                if (message == null) throw new UserError(Unavailable);
                bool containsId = message.TryGetValue("id", out object id) && id != null;
                string method = Json.Str(message, "method");
                // A message with a method comes from the server. Without an id it is a
                // notification and is skipped; with an id it is a request that needs an error
                // reply.
                if (method.Length > 0)
                {
                    if (!containsId) continue;
                    // A token refresh cannot succeed because this session holds only one access
                    // token, so it is refused with -32000 and the read stops as a failed sign-in.
                    // Any other request gets -32601.
                    bool refreshRequest = method == "account/chatgptAuthTokens/refresh";
                    var failure = new
                    {
                        id,
                        error = new
                        {
                            code = refreshRequest ? -32000 : -32601,
                            message = refreshRequest ? "Sign-in required." : "Method not found."
                        }
                    };
                    if (refreshRequest)
                    {
                        // The refusal is sent on a best-effort basis; a write failure is ignored
                        // unless cancellation caused it.
                        try { await SendAsync(process, failure, monitored).ConfigureAwait(false); }
                        catch { monitored.ThrowIfCancellationRequested(); }
                        throw new UserError(SignInRequired);
                    }
                    await SendAsync(process, failure, monitored).ConfigureAwait(false);
                    continue;
                }
                // Ids are compared as invariant strings, so a numeric id matches whatever number
                // type Json returns. Responses for other ids are skipped.
                if (!containsId || Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture) != phase.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    continue;
                if (message.ContainsKey("error"))
                {
                    Dictionary<string, object> error = Json.Map(message, "error");
                    string code = error != null && error.TryGetValue("code", out object value)
                        ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
                    // -32601 and -32602 mean the method or its parameters were rejected, which is
                    // reported as an unsupported CLI. An error at phase 2 means the token was
                    // refused.
                    if (code == "-32601" || code == "-32602") throw new UserError(Unsupported);
                    throw new UserError(phase == 2 ? SignInRequired : Unavailable);
                }

                Dictionary<string, object> result = Json.Map(message, "result");
                if (result == null) throw new UserError(Unavailable);
                if (phase == 1)
                {
                    // The initialized notification carries no id and gets no reply, so the login
                    // request is sent straight after it.
                    await SendAsync(process, new { method = "initialized" }, monitored).ConfigureAwait(false);
                    await SendAsync(process, new
                    {
                        id = 2,
                        method = "account/login/start",
                        @params = new
                        {
                            type = "chatgptAuthTokens",
                            accessToken = token,
                            chatgptAccountId = account.Workspace,
                            chatgptPlanType = account.Plan
                        }
                    }, monitored).ConfigureAwait(false);
                    // The local copy of the token is dropped once sent, since no later step needs
                    // it.
                    token = null;
                    phase = 2;
                    continue;
                }
                if (phase == 2)
                {
                    if (Json.Str(result, "type") != "chatgptAuthTokens") throw new UserError(Unsupported);
                    await SendAsync(process, new
                    {
                        id = 3,
                        method = "account/rateLimits/read",
                        @params = new { }
                    }, monitored).ConfigureAwait(false);
                    phase = 3;
                    continue;
                }

                // An accountId that is present but not a string is rejected, because Json.Str
                // could not be relied on to compare it.
                if (result.TryGetValue("accountId", out object accountId) && accountId != null && !(accountId is string))
                    throw new UserError(Unavailable);
                string resultAccount = Json.Str(result, "accountId");
                // A missing or empty accountId is accepted; a non-empty one must equal the
                // workspace exactly, or the usage belongs to another account.
                if (resultAccount.Length > 0 &&
                    !String.Equals(resultAccount, account.Workspace, StringComparison.Ordinal))
                    throw new UserError("額度資料的帳號不符，已取消顯示。請重新登入這個帳號後再查詢。");

                return AccountUsage.Parse(result);
            }
            }
        }
        catch (Exception failure)
        {
            // The checks run in priority order. Caller cancellation wins, then the timeout, then
            // Dispose. Errors caused by killing the child, such as stream faults, are therefore
            // reported by their cause.
            cancellation.ThrowIfCancellationRequested();
            if (timeout != null && timeout.IsCancellationRequested) throw new UserError("查詢使用上限逾時，請稍後重試。");
            if (lifetime.IsCancellationRequested) throw new OperationCanceledException("查詢已取消。");
            if (failure is UserError) throw;
            throw new UserError(Unavailable);
        }
        finally
        {
            if (linked != null) linked.Dispose();
            if (timeout != null) timeout.Dispose();
            // Dispose can throw here. Its error then replaces the method's own result or
            // exception.
            if (ownsSession) Dispose();
        }
    }

    /// <summary>
    /// Each message is written as one JSON line and flushed at once, because the server reads its
    /// input line by line.
    /// </summary>
    private static async Task SendAsync(Process child, object message, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        await WaitAsync(child.StandardInput.WriteLineAsync(Json.Encode(message)), cancellation).ConfigureAwait(false);
        await WaitAsync(child.StandardInput.FlushAsync(), cancellation).ConfigureAwait(false);
    }

    private static async Task WaitAsync(Task operation, CancellationToken cancellation)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // cancellation callback.
        var cancelled = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using (cancellation.Register(delegate { cancelled.TrySetResult(true); }))
        {
            Task completed = await Task.WhenAny(operation, cancelled.Task).ConfigureAwait(false);
            // When cancellation wins, the stream operation keeps running; its later fault is
            // observed instead of being awaited.
            if (!ReferenceEquals(completed, operation))
            {
                ObserveFailure(operation);
                throw new OperationCanceledException(cancellation);
            }
            await operation.ConfigureAwait(false);
            // Rechecked after a successful operation, so a cancellation that lands at the same
            // moment still stops the exchange.
            cancellation.ThrowIfCancellationRequested();
        }
    }

    private static void ObserveFailure(Task operation)
    {
        // Keep a late stream fault from becoming an unhandled task fault during shutdown.
        operation.ContinueWith(
            delegate(Task task) { GC.KeepAlive(task.Exception); },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void Stop()
    {
        lock (gate)
        {
            // The child can exit between the HasExited check and Kill, so errors from that race
            // are ignored.
            try { if (process != null && !process.HasExited) process.Kill(); } catch { }
        }
    }

    public void Dispose()
    {
        // Set before anything else, so a ReadAsync that has not yet claimed the session refuses to
        // start.
        lock (gate) { disposed = true; }
        // Cancelling outside the lock fires Stop through the linked token; Stop takes the lock
        // itself.
        lifetime.Cancel();
        lock (gate)
        {
            bool exited = true;
            if (process != null)
            {
                Process current = process;
                try
                {
                    if (!current.HasExited)
                    {
                        // Closing standard input gives the child an end of input so it can exit by
                        // itself; it is killed after one second if still running.
                        try { current.StandardInput.Close(); } catch { }
                        if (!current.WaitForExit(1000)) current.Kill();
                    }
                    exited = current.WaitForExit(3000);
                }
                catch (InvalidOperationException) { exited = true; }
                catch { exited = false; }
                // A process that did not exit is kept, so a later Dispose call can retry the
                // shutdown before the folder is touched.
                if (exited)
                {
                    current.Dispose();
                    process = null;
                }
            }
            if (!exited) throw new UserError("額度查詢程序尚未結束。請關閉帳號切換器後重試。");
            if (folder != null)
            {
                try
                {
                    string target = System.IO.Path.GetFullPath(folder);
                    // The folder is deleted recursively only if its parent is the trimmed storage
                    // root (ignoring case) and its name is the exact generated one.
                    if (!String.Equals(
                            System.IO.Path.GetDirectoryName(target).TrimEnd(
                                System.IO.Path.DirectorySeparatorChar,
                                System.IO.Path.AltDirectorySeparatorChar),
                            storageRoot,
                            StringComparison.OrdinalIgnoreCase) ||
                        !String.Equals(System.IO.Path.GetFileName(target), folderName, StringComparison.Ordinal))
                        throw new InvalidOperationException();
                    // Up to five attempts are made, with waits of 50, 100, 200 and 400 ms between
                    // them. A file still held by the exiting child usually releases within that
                    // time; the fifth failure is rethrown.
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            if (System.IO.Directory.Exists(target))
                                System.IO.Directory.Delete(target, true);
                            break;
                        }
                        catch (System.IO.IOException)
                        {
                            if (attempt == 4) throw;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            if (attempt == 4) throw;
                        }
                        Thread.Sleep(50 << attempt);
                    }
                    // Clearing the folder makes a repeated Dispose skip deletion; a second call
                    // then does nothing.
                    folder = null;
                }
                catch { throw new UserError("額度查詢暫存資料無法清除。請關閉帳號切換器後重試。"); }
            }
        }
    }
}
}
