/*
 * Holds the shared JSON helpers, an exception type whose message is meant for the user, and a
 * plain diagnostic record. Json builds a new JavaScriptSerializer on every call, so the helpers
 * keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Management;
using System.Runtime.Versioning;

namespace CodexAccountSwitcher
{
    public static class Json
    {
        public static string Encode(object value) { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value); }
        /// <summary>
        /// Only decoding raises MaxJsonLength, to 4194304 characters; Encode keeps the serializer's
        /// default limit.
        /// </summary>
        public static T Decode<T>(string text) { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4194304 }.Deserialize<T>(text); }
        public static Dictionary<string, object> Object(string text) { return Decode<Dictionary<string, object>>(text); }
        /// <summary>
        /// Returns an empty string, never null, when the object is null, the key is absent or the
        /// value is not a string.
        /// </summary>
        public static string Str(Dictionary<string, object> obj, string key) { object v; return obj != null && obj.TryGetValue(key, out v) ? v as string ?? "" : ""; }
        /// <summary>
        /// Returns null in the same cases, and also when the value is not a nested object.
        /// </summary>
        public static Dictionary<string, object> Map(Dictionary<string, object> obj, string key) { object v; return obj != null && obj.TryGetValue(key, out v) ? v as Dictionary<string, object> : null; }
    }
    public sealed class UserError : Exception { public UserError(string message) : base(message) { } }

    internal sealed class OperationDiagnostic
    {
        public int Version { get; set; }
        public string Utc { get; set; }
        public string Operation { get; set; }
        public string Category { get; set; }
        public string HResult { get; set; }
        public int? Win32Code { get; set; }
        public string Reason { get; set; }
        public string Origin { get; set; }
        public string Code { get; set; }
    }

}
