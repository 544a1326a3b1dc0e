/*
 * Self-test fixtures: one program copied beside the test binary under four names, acting by name.
 * FakeCodex and FakeUsageCodex stand in for the Codex CLI app-server (SelfTests sign-in,
 * UsageSessionTests). FakeManagedBackend is the app-server behind ManagedBridge; its argument picks
 * a scripted state and "test/..." requests drive it. FakeDesktopApp is the owner App that joins
 * the desktop WebSocket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using D = System.Collections.Generic.Dictionary<string, object>;

/// <summary>
/// Every role shares this one static class. The backend's changing state (threads, mode, paths,
/// roots, goal) lives in static fields that Backend seeds and Change alters, so one process plays
/// one scripted scenario at a time.
/// </summary>
static class Fixtures
{
  /// <summary>
  /// UTF-8 without a byte-order mark, so the first line written or read carries no BOM in front of
  /// its JSON.
  /// </summary>
  static readonly Encoding Utf8 = new UTF8Encoding(false);
  /// <summary>
  /// MaxJsonLength is raised to int.MaxValue so that large messages are not refused by the
  /// serializer's default length limit.
  /// </summary>
  static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  /// <summary>
  /// AutoFlush sends each line out at once, so the reader sees replies without waiting for a buffer
  /// to fill. NewLine "\n" ends every message with a single line feed.
  /// </summary>
  static readonly StreamWriter Out = new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true, NewLine = "\n" };
  /// <summary>
  /// The lock keeps lines written by background Later threads and by the main loop from
  /// interleaving. The large-history reply writes under the same lock.
  /// </summary>
  static void Line(string text) { lock (Out) Out.WriteLine(text); }
  static void Send(object value) { Line(Serializer.Serialize(value)); }
  /// <summary>
  /// Every error reply carries the same message text and differs only by its id and code.
  /// </summary>
  static void Fail(object id, int code) { Send(new { id, error = new { code, message = "rawserversecret fake-access" } }); }
  /// <summary>
  /// Returns null for a null map as well as for a missing key, so callers can pass on a result that
  /// may not be a dictionary.
  /// </summary>
  static object Get(D map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value : null; }
  /// <summary>
  /// Converts with the invariant culture, so a numeric id 1 becomes "1". App relies on this when it
  /// waits for the reply with id "1".
  /// </summary>
  static string Str(D map, string key) { object value = Get(map, key); return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture); }
  /// <summary>
  /// A background thread polls every 20 ms until file exists, then sleeps delay ms and runs then.
  /// With a null file it only waits the delay; for example, slow-hydration passes null and 1500 and
  /// answers 1.5 s later. Because the thread is a background thread, it does not keep the process
  /// alive.
  /// </summary>
  static void Later(string file, int delay, Action then) { new Thread(() => { while (file != null && !File.Exists(file)) Thread.Sleep(20); Thread.Sleep(delay); then(); }) { IsBackground = true }.Start(); }

  /// <summary>
  /// The role comes from the executable's own file name, so the four copies differ only by name.
  /// </summary>
  static int Main(string[] args)
  {
    string role = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName), line;
    // The desktop app needs the marker path in args[0]. Its mode is optional and defaults to an
    // empty string.
    if (role == "FakeDesktopApp") return App(args[0], args.Length > 1 ? args[1] : "");
    var input = new StreamReader(Console.OpenStandardInput(), Utf8);
    if (role == "FakeUsageCodex") return Usage(input);
    // FakeCodex always runs in "login" mode. FakeManagedBackend takes its mode from the first
    // argument, or "idle" when none is given.
    mode = role == "FakeCodex" ? "login" : args.Length > 0 ? args[0] : "idle";
    // Seeding happens before any request is read, so the first initialize already reports the
    // active turns.
    Backend();
    while ((line = input.ReadLine()) != null) Request(Serializer.DeserializeObject(line) as D ?? new D());
    // Standard input ended (the bridge's EOF); the mode decides how the process ends.
    if (mode == "slow-exit") Thread.Sleep(1000);
    // In this mode the process never returns after EOF and ends only when it is killed.
    if (mode == "stubborn-owner-exit") Thread.Sleep(Timeout.Infinite);
    // "bad-exit" ends with code 7, the same code that test/crash exits with.
    return mode == "bad-exit" ? 7 : 0;
  }

  // FakeCodex's sign-in completes at once: auth.json for test@example.com goes to CODEX_HOME.
  static void Login(object id)
  {
    // The reply goes out before auth.json is written and the completion notification after it, so
    // whoever handles the notification finds the file already in place.
    Send(new { id, result = new { type = "chatgpt", loginId = "fake-login", authUrl = "https://auth.openai.com/test-only" } });
    var claims = new D { { "email", "test@example.com" }, { "https://api.openai.com/auth", new D { { "chatgpt_user_id", "fake-user" } } } };
    // Encodes the claims JSON in base64url: the padding is trimmed and '+' and '/' become '-' and
    // '_'. The result forms the middle segment of the three-part id_token.
    string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Serializer.Serialize(claims))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    // Without CODEX_HOME the file goes to the current directory.
    File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME") ?? ".", "auth.json"), Serializer.Serialize(new { auth_mode = "chatgpt", tokens = new { id_token = "fake." + payload + ".signature", access_token = "fake-login-access", account_id = "fake-workspace" } }));
    Send(new { method = "account/login/completed", @params = new { loginId = "fake-login", success = true } });
  }

  // FakeUsageCodex: the sign-in's account id names the scenario. It writes its pid beside
  // CODEX_HOME and exits with 3 when its home or environment is not isolated.
  static int Usage(TextReader input)
  {
    // The pid file goes in the parent folder of CODEX_HOME. It is written before the isolation
    // check, so it exists even when the process exits with 3.
    string home = Environment.GetEnvironmentVariable("CODEX_HOME"), scenario = null, line;
    object waiting = null;
    File.WriteAllText(Path.Combine(Path.GetDirectoryName(home), "fake-usage.pid"), Process.GetCurrentProcess().Id.ToString());
    // Isolation means the working directory equals CODEX_HOME, compared ignoring case, and none of
    // the listed variables is present.
    if (!string.Equals(home, Environment.CurrentDirectory, StringComparison.OrdinalIgnoreCase) || new[] { "OPENAI_API_KEY", "CODEX_API_KEY", "CODEX_ACCESS_TOKEN", "OPENAI_BASE_URL", "OPENAI_IDENTITY_TOKEN_FILE", "OPENAI_FEDERATION_RULE_ID" }.Any(name => Environment.GetEnvironmentVariable(name) != null)) return 3;
    while ((line = input.ReadLine()) != null)
    {
      // m and p are null for a line that is not a JSON object. Get and Str accept null maps.
      D m = Serializer.DeserializeObject(line) as D, p = Get(m, "params") as D;
      string method = Str(m, "method");
      object id = Get(m, "id");
      bool limits = method == "account/rateLimits/read";
      // initialize gets an empty result in every scenario.
      if (method == "initialize") Send(new { id, result = new { } });
      else if (method == "account/login/start")
      {
        // A sign-in carrying a refresh token ends the process like "eof".
        scenario = Str(p, "chatgptAccountId");
        // The scenario is remembered from the sign-in and decides how later rate-limit reads are
        // answered. A params key containing "refresh", in any case, ends the process as well.
        if (scenario == "eof" || p.Keys.Any(key => key.IndexOf("refresh", StringComparison.OrdinalIgnoreCase) >= 0)) return 0;
        // This writes a raw line that is not JSON and has no id.
        if (scenario == "malformed") Line("not json rawserversecret");
        else if (scenario == "login-error-with-secret") Fail(id, -32000);
        else if (scenario == "refresh-request") Send(new { id = "refresh-1", method = "account/chatgptAuthTokens/refresh", @params = new { reason = "unauthorized" } });
        else if (scenario != "wait") Send(new { id, result = new { type = "chatgptAuthTokens" } });
      }
      else if (limits && scenario == "rpc-error-with-secret") Fail(id, -32603);
      else if (limits && scenario == "unknown-server-request") { waiting = id; Send(new { id = "server-1", method = "fake/unknownRequest", @params = new { } }); }
      else if (limits || (method == null && waiting != null && Equals(id, "server-1")))
      {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // "wrong-account" reports a different account and "invalid-account-id" reports a number.
        // Every other scenario echoes its own name as accountId.
        object account = scenario == "wrong-account" ? "other-account" : scenario == "invalid-account-id" ? (object)42 : scenario;
        // When a held rate-limit read is being answered, waiting's id replaces the id of the
        // client's answer. The primary window is 40% of 300 minutes and resets in an hour; the
        // secondary is 75% of 10080 minutes and resets in a day.
        Send(new { id = waiting ?? id, result = new { accountId = account, rateLimits = new { primary = new { usedPercent = 40, windowDurationMins = 300, resetsAt = now + 3600 }, secondary = new { usedPercent = 75, windowDurationMins = 10080, resetsAt = now + 86400 } } } });
      }
    }
    return 0;
  }

  // FakeManagedBackend. A is the conversation the continuation tests name.
  const string A = "11111111-1111-4111-8111-111111111111", B = "33333333-3333-4333-8333-333333333333";
  /// <summary>
  /// Each Chat holds a single turn, Turn, whose Status and Error describe it. Terminals is how many
  /// background terminals the second listing page returns.
  /// </summary>
  sealed class Chat { public string Id, Turn = "22222222-2222-4222-8222-222222222222", Status = "completed", Error; public bool Active; public int Terminals; }
  static readonly List<Chat> threads = new List<Chat>();
  /// <summary>
  /// Both the read path and the resume path start at this file in the temp folder; Change can
  /// redirect either one.
  /// </summary>
  static readonly string tmp = Path.GetTempPath(), rollout = Path.Combine(tmp, "original-fixture-rollout.jsonl");
  /// <summary>
  /// These are the values the metadata reports until test/continuation-change alters them.
  /// </summary>
  static string mode, model = "fake-model", listed = "fake-model", email = "fake@example.com", approval = "never", readPath = rollout, resumePath = rollout;
  /// <summary>
  /// roots starts as a string array, and roots-order relies on that when it casts roots back to
  /// reverse it.
  /// </summary>
  static object roots = new[] { Path.Combine(tmp, "fixture-root-a"), Path.Combine(tmp, "fixture-root-b") }, environments = new object[0], collaboration, disabled = new object[0], goal;
  /// <summary>
  /// Counts the requests whose string id starts with "__cas_control_"; test/query-count reports the
  /// count.
  /// </summary>
  static int queries;

  static void Backend()
  {
    // "continuation-quota-unbound" starts with "continuation-quota", so quota is true and A is
    // failed with usageLimitExceeded. "continuation-active" sets running, so A is active and
    // inProgress.
    bool quota = mode.StartsWith("continuation-quota"), running = mode == "active" || mode == "continuation-active" || mode == "continuation-goal" || mode == "continuation-multi";
    if (mode == "background" || mode == "active" || mode.StartsWith("continuation"))
      threads.Add(new Chat { Id = A, Active = running, Status = running ? "inProgress" : quota || mode == "continuation-policy" ? "failed" : "completed", Error = quota ? "usageLimitExceeded" : mode == "continuation-policy" ? "sandboxError" : null });
    // In background mode A gets one terminal and an idle thread B follows, so listing the loaded
    // threads takes two pages.
    if (mode == "background") { threads[0].Terminals = 1; threads.Add(new Chat { Id = B }); }
    if (mode == "continuation-multi") threads.Add(new Chat { Id = B, Active = true, Status = "inProgress" });
    if (mode == "continuation-goal") goal = new D { { "threadId", A }, { "status", "active" } };
    // Null environments make Describe report "environments" as null.
    if (mode == "continuation-quota-unbound") environments = null;
  }

  static void Request(D m)
  {
    object id;
    // A message counts as a request only when it has an id key; an id key holding null still
    // counts.
    bool hasId = m.TryGetValue("id", out id);
    string method = Str(m, "method");
    D p = Get(m, "params") as D ?? new D();
    // A client's answer to a server request, or a client notification other than initialized.
    if (method == null) { if (Equals(id, "callback-1")) Send(new { method = "test/callback-accepted" }); return; }
    // Each notification other than initialized is echoed back as test/notification-forwarded,
    // naming its method.
    if (!hasId) { if (method != "initialized") Send(new { method = "test/notification-forwarded", @params = new { method } }); return; }
    if (id is string && ((string)id).StartsWith("__cas_control_", StringComparison.Ordinal)) queries++;
    // testHoldMarker delays the answer until that file exists; slow-hydration delays turns by 1.5 s.
    string hold = Str(p, "testHoldMarker");
    // A testHoldMarker makes the reply wait for that file with no extra delay. Under
    // slow-hydration, a request with includeTurns true waits 1.5 s with no file. Delayed replies
    // run on their own thread, so later requests can be answered first.
    if (hold != null || (mode == "slow-hydration" && Equals(Get(p, "includeTurns"), true))) Later(hold, hold == null ? 1500 : 0, () => Reply(id, method, p));
    else Reply(id, method, p);
  }

  static D Describe(string id, Chat thread, string path)
  {
    // The status follows Active; an unknown thread reports idle.
    return new D { { "id", id }, { "status", new { type = thread != null && thread.Active ? "active" : "idle" } }, { "ephemeral", false }, { "path", path }, { "environments", environments } };
  }

  static void Reply(object id, string method, D p)
  {
    // thread is null when params have no threadId or name a thread that is not known.
    Chat thread = threads.FirstOrDefault(item => item.Id == Str(p, "threadId"));
    string cursor = Str(p, "cursor");
    // The default result is an empty object, which is also what any method outside the switch
    // gets.
    object result = new D();
    switch (method)
    {
      case "initialize":
        if (mode == "initialize-error") { Fail(id, -32600); return; }
        Send(new { id, result });
        // After the reply, each active thread announces its running turn, so a client learns about
        // busy work right after it initializes.
        foreach (var busy in threads.Where(item => item.Active)) Send(new { method = "turn/started", @params = new { threadId = busy.Id, turn = new { id = busy.Turn, status = busy.Status } } });
        return;
      case "thread/loaded/list":
        if (mode == "query-error") { Fail(id, -32603); return; }
        // The cursor is the index of the next thread, and each page holds one thread. With A and
        // B, no cursor gives A with nextCursor "1", and cursor "1" gives B with a null nextCursor.
        int page = int.Parse(cursor ?? "0");
        result = new { data = threads.Skip(page).Take(1).Select(item => item.Id), nextCursor = page + 1 < threads.Count ? (page + 1).ToString() : null };
        break;
      case "thread/backgroundTerminals/list":
        // Terminals are listed only on a second page.
        int count = thread == null ? 0 : thread.Terminals;
        // The first page lists nothing but points to "later" when terminals exist; the page
        // requested with a cursor lists them all and ends. In background mode, A yields an empty
        // page and then one terminal.
        result = new { data = Enumerable.Repeat("fixture-terminal", cursor == null ? 0 : count), nextCursor = cursor == null && count > 0 ? "later" : null };
        break;
      case "thread/read":
      case "test/large":
        if (mode == "large-history")
        {
          // The reply is written directly as one line, bypassing the serializer, with a preview of
          // 32 MiB plus one character.
          lock (Out) { Out.Write("{\"id\":" + Serializer.Serialize(id) + ",\"result\":{\"thread\":{\"id\":\"fake-thread-a\",\"preview\":\""); Out.Write(new string('x', 32 * 1024 * 1024 + 1)); Out.WriteLine("\"}}}"); }
          return;
        }
        // Outside large-history, test/large answers with the empty default result.
        if (method == "thread/read") result = new D { { "thread", Describe(Str(p, "threadId"), thread, readPath) } };
        break;
      case "thread/resume":
        // A resume without excludeTurns set to true is refused with code -32602.
        if (!Equals(Get(p, "excludeTurns"), true)) { Fail(id, -32602); return; }
        result = new D { { "thread", Describe(Str(p, "threadId"), thread, resumePath) }, { "cwd", tmp }, { "model", model }, { "modelProvider", "fake-provider" }, { "reasoningEffort", "medium" }, { "approvalPolicy", approval }, { "approvalsReviewer", "user" }, { "sandbox", new { type = "readOnly" } }, { "runtimeWorkspaceRoots", roots }, { "disabledPluginIds", disabled }, { "collaborationMode", collaboration } };
        break;
      case "account/login/start": Login(id); return;
      case "thread/start": result = new { thread = new { id = A } }; break;
      // Lists only the requested thread's single turn. An error appears as an object carrying
      // codexErrorInfo.
      case "thread/turns/list": result = new { data = threads.Where(item => item == thread).Select(item => new { id = item.Turn, status = item.Status, error = item.Error == null ? null : new { codexErrorInfo = item.Error } }) }; break;
      case "thread/goal/get": result = new D { { "goal", goal } }; break;
      case "account/read": result = new { account = new { type = "chatgpt", email } }; break;
      case "model/list": result = new { data = new[] { new { id = listed, model = listed } } }; break;
      case "turn/start":
        // The notification goes out before the turn reply.
        Send(new { method = "test/continuation-accepted" });
        result = new { turn = new { id = "fixture-continued-turn", status = "inProgress" } };
        break;
      case "turn/interrupt":
        // Interrupting an unknown or idle thread just answers with the empty result.
        if (thread == null || !thread.Active) break;
        thread.Active = false; thread.Status = "interrupted";
        Send(new { method = "turn/completed", @params = new { threadId = thread.Id, turn = new { id = thread.Turn, status = thread.Status } } });
        break;
      case "test/echo": result = p; break;
      // Exits at once with code 7 and sends no reply.
      case "test/crash": Environment.Exit(7); break;
      case "test/query-count": result = new { count = queries }; break;
      // Adds an idle thread whose id is not ASCII, with no terminals.
      case "test/unicode-thread": threads.Add(new Chat { Id = "執行緒-ü-😀" }); break;
      case "test/callback": Send(new { id = "callback-1", method = "test/callback" }); break;
      case "test/watch-activity": Later(Str(p, "marker"), 0, () => Send(new { method = "thread/status/changed", @params = new { threadId = A, status = new { type = "idle" } } })); break;
      case "test/watch-corruption": Later(Str(p, "marker"), 0, () => Line("synthetic-invalid-backend")); break;
      case "test/continuation-change": Change(Str(p, "kind")); break;
      case "test/backend-environment":
        // Each check compares a variable with the expected value from params, so both being null
        // also matches. The cwd comparison trims trailing separators and is otherwise exact, case
        // included.
        Func<string, string, bool> same = (name, key) => Environment.GetEnvironmentVariable(name) == Str(p, key);
        result = new { pipeMatches = same("CODEX_APP_TOOLS_PIPE_PATH", "expectedPipe"), nodeMatches = same("CODEX_MCP_NODE_PATH", "expectedNode"), cliMatches = same("CODEX_CLI_PATH", "expectedCli"), cwdMatches = p.ContainsKey("expectedCwd") && Str(p, "expectedCwd").TrimEnd('\\', '/') == Environment.CurrentDirectory.TrimEnd('\\', '/') };
        break;
    }
    // Every case that breaks out of the switch ends here and replies with result.
    Send(new { id, result });
  }

  // test/continuation-change: what A's metadata reports from now on.
  static void Change(string kind)
  {
    // A must already exist; only the background, active and continuation modes add it.
    Chat thread = threads.First(item => item.Id == A);
    string changed = Path.Combine(tmp, "changed-fixture-rollout.jsonl");
    // "tail" gives the turn B's value as its id and marks it completed with no error.
    if (kind == "tail") { thread.Turn = B; thread.Status = "completed"; thread.Error = null; }
    if (kind == "background") thread.Terminals = 1;
    if (kind == "permissions") approval = "on-request";
    if (kind == "account") email = "other@example.com";
    if (kind == "model") model = "other-model";
    if (kind == "unavailable-model") listed = "other-model";
    // Goal kinds take their status from the text after "goal-", so "goal-paused" gives A a paused
    // goal. "goal-wrong-thread" points a paused goal at B.
    if (kind.StartsWith("goal-")) goal = new { threadId = kind == "goal-wrong-thread" ? B : A, status = kind == "goal-wrong-thread" ? "paused" : kind.Substring(5) };
    if (kind.StartsWith("collab-")) collaboration = new { mode = kind.Substring(7) };
    if (kind == "disabled-plugins") disabled = new[] { "fixture-plugin" };
    if (kind == "roots") roots = new[] { Path.Combine(tmp, "fixture-root-c") };
    if (kind == "roots-order") roots = ((string[])roots).Reverse().ToArray();
    // "roots-relative" gives a relative name and "roots-drive-relative" a drive-relative one; any
    // other roots kind ending in "relative" gives a root-relative path.
    if (kind.EndsWith("relative") && kind.StartsWith("roots")) roots = new[] { kind == "roots-relative" ? "relative-root" : kind == "roots-drive-relative" ? "C:relative-root" : @"\root-relative" };
    // Produces 65 roots, named fixture-root-0 through fixture-root-64.
    if (kind == "roots-many") roots = Enumerable.Range(0, 65).Select(index => Path.Combine(tmp, "fixture-root-" + index)).ToArray();
    if (kind == "rollout" || kind == "rollout-mismatch") readPath = changed;
    if (kind == "rollout-missing" || kind == "rollout-read-missing") readPath = null;
    // "rollout-relative" gives a bare relative name; any other rollout kind ending in "relative"
    // prefixes "C:".
    if (kind.EndsWith("relative") && kind.StartsWith("rollout")) readPath = (kind == "rollout-relative" ? "" : "C:") + "relative-rollout.jsonl";
    if (kind == "rollout-verbatim") readPath = @"\\?\" + rollout;
    // Apart from verbatim-resume, every rollout kind makes resume report the same path as read,
    // except mismatch and read-missing, where only the read path changes.
    if (kind == "rollout-verbatim-resume") resumePath = @"\\?\" + rollout;
    else if (kind.StartsWith("rollout") && kind != "rollout-mismatch" && kind != "rollout-read-missing") resumePath = readPath;
    if (!kind.StartsWith("env-")) return;
    // The entry takes the current roots value, so a roots change made before an env kind is
    // carried into it.
    var local = new D { { "environmentId", kind == "env-remote" ? "remote" : "local" }, { "cwd", kind == "env-cwd" ? Path.Combine(tmp, "other-cwd") : tmp }, { "runtimeWorkspaceRoots", roots } };
    if (kind == "env-unknown-key") local["extra"] = true;
    // "env-unbound" gives null and "env-multiple" two identical entries.
    environments = kind == "env-unbound" ? null : kind == "env-multiple" ? new[] { local, local } : new[] { local };
  }

  // FakeDesktopApp <marker> <mode> joins CODEX_APP_SERVER_WS_URL and sends the App's initialize.
  // "pending" adds a request left unanswered; only "desktop-handshake" keeps the socket open. It
  // creates the marker and runs until <marker>.stop exists; a failure writes <marker>.error.
  // "integration" relays lines between the socket and one loopback TCP client instead, whose port
  // it writes to <marker>/fake-app.port.
  static ClientWebSocket socket;

  static int App(string marker, string appMode)
  {
    try
    {
      var endpoint = new Uri(Environment.GetEnvironmentVariable("CODEX_APP_SERVER_WS_URL"));
      socket = new ClientWebSocket();
      // The URL's user info, unescaped, becomes a Basic Authorization header, and the connection
      // is made to the URL with that user info removed.
      socket.Options.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(endpoint.UserInfo))));
      socket.ConnectAsync(new UriBuilder(endpoint) { UserName = "", Password = "" }.Uri, CancellationToken.None).Wait();
      string text;
      if (appMode == "integration")
      {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string portFile = Path.Combine(marker, "fake-app.port");
        // The port is written to a .tmp file and then moved into place, so a reader never sees a
        // partly written port.
        File.WriteAllText(portFile + ".tmp", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        File.Move(portFile + ".tmp", portFile);
        // Only one client is accepted. A background thread forwards socket frames to it as lines,
        // while its lines are sent as frames until it closes.
        var client = listener.AcceptTcpClient().GetStream();
        var writer = new StreamWriter(client, Utf8) { AutoFlush = true, NewLine = "\n" };
        new Thread(() => { string frame; while ((frame = Receive()) != null) writer.WriteLine(frame); client.Close(); }) { IsBackground = true }.Start();
        var reader = new StreamReader(client, Utf8);
        while ((text = reader.ReadLine()) != null) Transmit(text);
        return 0;
      }
      Transmit(Serializer.Serialize(new { id = 1, method = "initialize", @params = new { clientInfo = new { name = "Codex Desktop", title = (string)null, version = "fixture" }, capabilities = new { experimentalApi = true } } }));
      // Skips incoming messages until one has id "1"; a null text means the socket closed first.
      while ((text = Receive()) != null && Str(Serializer.DeserializeObject(text) as D, "id") != "1") { }
      if (text == null) throw new IOException("No initialize reply.");
      if (appMode == "pending") Transmit(Serializer.Serialize(new { id = 2, method = "test/hold-request", @params = new { testHoldMarker = marker + ".release" } }));
      // Close waits at most 5 s, and a failing close is ignored.
      if (appMode != "desktop-handshake") try { socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000); } catch (AggregateException) { }
      // The marker is created only after the handshake, so its existence tells the test the App
      // has connected; the file holds the mode.
      File.WriteAllText(marker, appMode);
      while (!File.Exists(marker + ".stop")) Thread.Sleep(20);
      return 0;
    }
    catch (Exception error)
    {
      // Only the exception's type name is written.
      File.WriteAllText(marker + ".error", error.GetType().Name);
      return 1;
    }
  }

  /// <summary>
  /// Each message goes out as one complete text frame.
  /// </summary>
  static void Transmit(string text) { socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }

  static string Receive()
  {
    var message = new MemoryStream();
    var buffer = new byte[65536];
    // Collects fragments until EndOfMessage, appending each one as the loop's step after it is
    // received. A close frame returns null.
    for (WebSocketReceiveResult part = null; part == null || !part.EndOfMessage; message.Write(buffer, 0, part.Count))
      if ((part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result).MessageType == WebSocketMessageType.Close) return null;
    return Encoding.UTF8.GetString(message.ToArray());
  }
}
