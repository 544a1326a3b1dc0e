/*
 * Declares a shutdown commit that takes a may-continue callback and a millisecond budget and
 * returns a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    internal interface IDesktopSessionBoundedCommit
    {
        Dictionary<string, object> CommitForShutdown(Func<bool> mayContinue, int budgetMs);
    }
}
