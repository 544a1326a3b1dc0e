/*
 * One saved ChatGPT login. Parse reads the text of an auth.json file: it must be a ChatGPT login
 * (not an API key) with an access token, an id token and a workspace. The claims in the id token's
 * middle segment give the user, e-mail and plan. Auth keeps the exact text that was parsed, because
 * a switch writes it back to auth.json unchanged. The vault stores accounts as JSON, so every
 * stored field is a plain settable property and the display-only ones are left out of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// The kind of login a roster account holds.
    /// </summary>
    public enum AuthMode { Chatgpt }

    public sealed class Account
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the JSON pair [user id, workspace], so two users who share a
        /// workspace, or one user in two workspaces, get different ids.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// The full auth.json text of this login.
        /// </summary>
        public string Auth { get; set; }
        public string Email { get; set; }
        public string Plan { get; set; }
        /// <summary>
        /// tokens.account_id, the ChatGPT workspace the login belongs to.
        /// </summary>
        public string Workspace { get; set; }
        /// <summary>
        /// The name the user gave the account; null until one is given.
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Local time the vault last stored this login, as text shown after "儲存於 ".
        /// </summary>
        public string SavedAt { get; set; }
        /// <summary>
        /// Set on a login added through the browser that has not yet been written to auth.json.
        /// </summary>
        public bool PendingLogin { get; set; }

        /// <summary>
        /// The label when one is set, otherwise the e-mail, otherwise the workspace; never empty
        /// for a parsed account, because AccountRow.Initial takes its first character.
        /// </summary>
        [ScriptIgnore]
        public string DisplayName { get { return !string.IsNullOrWhiteSpace(Label) ? Label : !string.IsNullOrEmpty(Email) ? Email : Workspace ?? ""; } }
        /// <summary>
        /// Second line of a row: the plan in capitals and the e-mail, when they are known.
        /// </summary>
        [ScriptIgnore]
        public string Detail { get { return string.Join(" · ", new[] { string.IsNullOrEmpty(Plan) ? null : Plan.ToUpperInvariant(), Email }.Where(part => !string.IsNullOrEmpty(part))); } }
        [ScriptIgnore]
        public string WorkspaceDisplay { get { return string.IsNullOrEmpty(Workspace) ? "" : "工作區 " + Workspace; } }
        /// <summary>
        /// Always a ChatGPT login, the only kind Parse accepts.
        /// </summary>
        [ScriptIgnore]
        public AuthMode Type { get { return AuthMode.Chatgpt; } }

        /// <summary>
        /// A copy of this login for the demo reset editor to put back in its row. The five-hour
        /// window, its reset source and time are not kept on an account here (usage lives on the
        /// row), so the copy carries none of them.
        /// </summary>
        public Account WithFiveHour(bool known, string source, string resetAt)
        {
            return (Account)MemberwiseClone();
        }

        /// <summary>
        /// Throws for text that is not JSON, an auth_mode other than "chatgpt" (an API key), or a
        /// login without an access token, user id or workspace. Label, SavedAt and PendingLogin are
        /// left for the vault to fill.
        /// </summary>
        public static Account Parse(string raw)
        {
            Dictionary<string, object> root = Json.Object(raw);
            if (root == null) throw new FormatException("The credentials are not a JSON object.");
            string mode = Json.Str(root, "auth_mode");
            if (root.ContainsKey("auth_mode") && mode != "chatgpt") throw new FormatException("Only ChatGPT logins can be saved.");
            Dictionary<string, object> tokens = Json.Map(root, "tokens");
            if (string.IsNullOrEmpty(Json.Str(tokens, "access_token"))) throw new FormatException("The login has no access token.");
            Dictionary<string, object> claims = ReadIdentityClaims(Json.Str(tokens, "id_token"));
            Dictionary<string, object> auth = Json.Map(claims, "https://api.openai.com/auth");
            string user = Json.Str(auth, "chatgpt_user_id"), workspace = Json.Str(tokens, "account_id");
            if (user.Length == 0 || workspace.Length == 0) throw new FormatException("The login has no user or workspace.");
            string id;
            using (SHA256 hash = SHA256.Create())
                id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Json.Encode(new[] { user, workspace })))).Replace("-", "").ToLowerInvariant();
            return new Account { Id = id, Auth = raw, Email = Json.Str(claims, "email"), Plan = Json.Str(auth, "chatgpt_plan_type"), Workspace = workspace };
        }

        /// <summary>
        /// Decodes the payload (middle) segment of a three-part id token from base64url into a JSON
        /// object. The signature is not checked: the token only names the login it came with.
        /// </summary>
        public static Dictionary<string, object> ReadIdentityClaims(string idToken)
        {
            string[] parts = (idToken ?? "").Split('.');
            if (parts.Length != 3) throw new FormatException("The id token is not a three-part token.");
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return Json.Object(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }
    }
}
