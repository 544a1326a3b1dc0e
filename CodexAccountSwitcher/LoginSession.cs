/*
 * Runs a sign-in helper as a child process that speaks line-delimited JSON over standard input and
 * output, then reads back the credential file it writes into a private temporary folder and
 * deletes that folder. Finds the installed packaged desktop app by listing the packages of one
 * family, newest version first. For each package it reads AppxManifest.xml to find a declared
 * desktop executable, then turns that executable into an application user model ID so it can be
 * started through package activation instead of directly. The two process classes at the end only
 * hold data. A LoginSession is single-use, because Login always disposes it on exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Owns one helper process and one temporary folder for a single login attempt; Dispose kills
    /// the process and deletes the folder, and Login calls Dispose on every exit path, so an
    /// instance cannot be reused.
    /// </summary>
    public sealed class LoginSession : IDisposable
    {
        /// <summary>
        /// Serializes stdin writes in Send with Kill in Stop, because Stop can run on the
        /// cancellation callback thread while the login loop is sending.
        /// </summary>
        readonly object gate=new object();
        Process process;
        string folder;
        public async Task<string> Login(string cli, string storage, Action<string> link, CancellationToken cancellation)
        {
            if(cli==null)throw new UserError("找不到 Codex 登入工具，請先安裝並啟動 Codex 桌面 App。");
            // A fresh GUID-named folder per attempt keeps credential files from separate or
            // leftover attempts apart; it becomes the helper's working directory, and auth.json is
            // later read from it.
            folder=Path.Combine(storage,"login-"+Guid.NewGuid().ToString("N"));
            Files.PrivateDirectory(folder);
            var info=new ProcessStartInfo(cli,"app-server --stdio -c cli_auth_credentials_store=\"file\"")
            {
                UseShellExecute=false,
                CreateNoWindow=true,
                RedirectStandardInput=true,
                RedirectStandardOutput=true,
                RedirectStandardError=true,
                StandardOutputEncoding=System.Text.Encoding.UTF8,
                StandardErrorEncoding=System.Text.Encoding.UTF8,
                WorkingDirectory=folder
            };
            LocalCodexSnapshot.IsolateHelper(info,folder);
            // Strips these inherited variables from the child's environment so none of them
            // reaches the helper.
            foreach(var name in new[]{"OPENAI_API_KEY","CODEX_API_KEY","CODEX_ACCESS_TOKEN","OPENAI_IDENTITY_TOKEN_FILE","OPENAI_FEDERATION_RULE_ID"})info.EnvironmentVariables.Remove(name);
            try
            {
                process=new Process{StartInfo=info};
                // The empty handler plus BeginErrorReadLine keeps standard error drained, so a
                // full error pipe cannot stall the helper while only standard output is read.
                process.ErrorDataReceived+=delegate{};
                if(!process.Start())throw new UserError("無法啟動登入工具。");
                process.BeginErrorReadLine();
                // Cancellation kills the helper, which ends the pending read; the catch below then
                // turns the resulting failure into a cancellation.
                using(cancellation.Register(Stop))
                {
                    // Handshake order: request 1 initialize; on its reply send the initialized
                    // notification and request 2 to start a chatgpt login; the reply to 2 carries
                    // authUrl and loginId; then wait for a completed notification with that
                    // loginId.
                    Send(new{id=1,method="initialize",@params=new{clientInfo=new{name="codex_account_switcher",title="Codex Roster",version="1.0.0"}}});
                    bool initialized=false;
                    string loginId=null;
                    while(true)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var line=await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                        // A null line means the helper closed its output before the login
                        // finished.
                        if(line==null)throw new UserError("登入程序已結束，請重新新增帳號。");
                        var message=Json.Object(line);
                        // Any message carrying an error, whether a reply to request 1 or to
                        // request 2, aborts the whole login.
                        if(message.ContainsKey("error"))throw new UserError("Codex 無法開始登入。請確認網路連線，並關閉其他正在進行的登入視窗後重試。");
                        // Convert.ToString compares the id whatever numeric type the JSON reader
                        // produced; the initialized flag stops a repeated reply 1 from sending the
                        // start request twice.
                        if(message.ContainsKey("id")&&Convert.ToString(message["id"])=="1"&&!initialized)
                        {
                            initialized=true;
                            Send(new{method="initialized"});
                            Send(new{id=2,method="account/login/start",@params=new{type="chatgpt"}});
                        }
                        else if(message.ContainsKey("id")&&Convert.ToString(message["id"])=="2")
                        {
                            var result=Json.Map(message,"result");
                            var url=Json.Str(result,"authUrl");
                            loginId=Json.Str(result,"loginId");
                            Uri official;
                            // The URL goes to the link callback only when it is absolute, uses
                            // https and its host equals one of three fixed names exactly; plain
                            // http or any other host, including a subdomain, is rejected.
                            if(!Uri.TryCreate(url,UriKind.Absolute,out official)||official.Scheme!="https"||(official.Host!="auth.openai.com"&&official.Host!="auth0.openai.com"&&official.Host!="chatgpt.com"))throw new UserError("登入工具回傳了不支援的網址，請更新此工具。");
                            link(url);
                        }
                        else if(Json.Str(message,"method")=="account/login/completed")
                        {
                            var result=Json.Map(message,"params");
                            object success;
                            // Completion notices that arrive before request 2 is answered, or that
                            // carry another loginId, are skipped and the loop keeps reading.
                            if(loginId==null||Json.Str(result,"loginId")!=loginId)continue;
                            // success must be a boolean true; a missing value or the string "true"
                            // fails Equals and ends the login.
                            if(!result.TryGetValue("success",out success)||!Equals(success,true))throw new UserError("登入未完成，請重試並完成官方瀏覽器登入。");
                            var json=Files.ReadAuth(Path.Combine(folder,"auth.json"));
                            if(json==null)throw new UserError("登入未產生檔案快取，可能有系統登入儲存政策限制。");
                            // The parse result is discarded; the raw JSON text is what Login
                            // returns.
                            Account.Parse(json);
                            return json;
                        }
                    }
                }
            }
            catch(Exception)
            {
                // If cancellation caused the failure, this raises the cancellation instead of the
                // error that the killed process produced, such as the null-line message.
                cancellation.ThrowIfCancellationRequested();
                throw;
            }
            finally{Dispose();}
        }
        void Send(object obj)
        {
            // Each message goes out as one JSON line, flushed at once so the helper sees it
            // without waiting for a buffer to fill.
            lock(gate){process.StandardInput.WriteLine(Json.Encode(obj));process.StandardInput.Flush();}
        }
        void Stop()
        {
            // Errors are swallowed because the process can exit between the HasExited check and
            // Kill; the wait is capped at three seconds.
            lock(gate)
                try{if(process!=null&&!process.HasExited){process.Kill();process.WaitForExit(3000);}}
                catch{}
        }
        public void Dispose()
        {
            Stop();
            // Nulling process and folder makes a second Dispose call do nothing.
            if(process!=null){process.Dispose();process=null;}
            if(folder!=null&&Directory.Exists(folder))
            {
                // The delete is recursive; if it fails, the UserError gives the user the folder
                // path to remove by hand.
                try{Directory.Delete(folder,true);}catch{throw new UserError("登入暫存資料無法清除。請關閉本工具後刪除資料夾："+folder);}
                folder=null;
            }
        }
    }

    /// <summary>
    /// When AppUserModelId is null, Launch starts Executable directly instead of activating a
    /// package.
    /// </summary>
    public sealed class DesktopLaunchTarget
    {
        public string Executable{get;set;}
        public string AppUserModelId{get;set;}
    }

    public static class DesktopLauncher
    {
        /// <summary>
        /// Compared with a full package name's first and last underscore-separated parts by
        /// IsCodexPackage, and used as the prefix, before "!", of accepted application IDs.
        /// </summary>
        const string CodexPackageFamily="OpenAI.Codex_2p2nqsd0c76g0";
        [DllImport("kernel32.dll",ExactSpelling=true,CharSet=CharSet.Unicode)]
        static extern int PackageFamilyNameFromFullName(string fullName,ref uint length,StringBuilder familyName);
        [DllImport("kernel32.dll",ExactSpelling=true,CharSet=CharSet.Unicode)]
        static extern int GetPackagesByPackageFamily(string familyName,ref uint count,IntPtr fullNames,ref uint bufferLength,IntPtr buffer);

        internal static string InstalledExecutable()
        {
            return InstalledExecutable(RegisteredPackages(),DesktopNative.PackagePath);
        }

        static IList<string> RegisteredPackages()
        {
            // Two-call pattern: the size query with no buffers must return 122 with a nonzero
            // count and length. Then buffers are allocated and the call is repeated. A second 122
            // means the package set changed in between, so it retries, at most three times. Any
            // other result gives an empty list, never an exception.
            for(int attempt=0;attempt<3;attempt++)
            {
                uint count=0,length=0;
                int query=GetPackagesByPackageFamily(CodexPackageFamily,ref count,IntPtr.Zero,ref length,IntPtr.Zero);
                if(query==0&&count==0)return new List<string>();
                // Caps of 128 names and 131072 characters bound the allocations below.
                if(query!=122||count==0||count>128||length==0||length>131072)return new List<string>();
                IntPtr package=IntPtr.Zero,buffer=IntPtr.Zero;
                try
                {
                    uint retrievedCount=count;
                    package=Marshal.AllocHGlobal(checked((int)count*IntPtr.Size));
                    // length counts UTF-16 characters, hence two bytes each; the name pointers
                    // point into this buffer, so strings are copied out before finally frees it.
                    buffer=Marshal.AllocHGlobal(checked((int)length*2));
                    query=GetPackagesByPackageFamily(CodexPackageFamily,ref count,package,ref length,buffer);
                    if(query==122)continue;
                    // A count larger than the first one would read past the end of the pointer
                    // array.
                    if(query!=0||count>retrievedCount)return new List<string>();
                    var result=new List<string>();
                    for(int i=0;i<(int)count;i++)
                    {
                        var name=Marshal.ReadIntPtr(package,i*IntPtr.Size);
                        if(name!=IntPtr.Zero)result.Add(Marshal.PtrToStringUni(name));
                    }
                    return result;
                }
                finally
                {
                    if(buffer!=IntPtr.Zero)Marshal.FreeHGlobal(buffer);
                    if(package!=IntPtr.Zero)Marshal.FreeHGlobal(package);
                }
            }
            return new List<string>();
        }

        static Version PackageVersion(string fullName)
        {
            var parts=(fullName??"").Split('_');
            Version version;
            return parts.Length==5&&Version.TryParse(parts[1],out version)?version:new Version(0,0);
        }

        internal static string InstalledExecutable(IEnumerable<string> packages,Func<string,string> packagePath)
        {
            // Packages are tried newest first. packagePath maps a full name to its install folder,
            // and a throw or blank result skips the package. The first declared executable whose
            // resolved ID starts with the family plus "!" is returned; otherwise the result is
            // null.
            foreach(var package in packages.OrderByDescending(PackageVersion))
            {
                if(!IsCodexPackage(package))continue;
                string root;
                try{root=packagePath(package);}catch{continue;}
                if(string.IsNullOrWhiteSpace(root))continue;
                foreach(var executable in DeclaredDesktopExecutables(root))
                {
                    try
                    {
                        if(!File.Exists(executable))continue;
                        var target=Resolve(executable);
                        if(target.AppUserModelId!=null&&target.AppUserModelId.StartsWith(CodexPackageFamily+"!",StringComparison.Ordinal))return target.Executable;
                    }
                    catch{}
                }
            }
            return null;
        }

        static bool IsCodexPackage(string fullName)
        {
            var parts=(fullName??"").Split('_');
            return parts.Length==5&&string.Equals(parts[0]+"_"+parts[4],CodexPackageFamily,StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up from the executable to the nearest folder named like a full package name of the
        /// family. That folder must equal the package's registered install path, and the file must
        /// be one of its declared executables. Any exception yields false.
        /// </summary>
        internal static bool IsRegisteredExecutable(string executable,Func<string,string> packagePath)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(executable)||!Path.IsPathRooted(executable)||!File.Exists(executable))return false;
                var file=Path.GetFullPath(executable);
                var path=new DirectoryInfo(Path.GetDirectoryName(file));
                while(path!=null&&!IsCodexPackage(path.Name))path=path.Parent;
                if(path==null||!string.Equals(Path.GetFullPath(packagePath(path.Name)).TrimEnd('\\'),path.FullName,StringComparison.OrdinalIgnoreCase))return false;
                return DeclaredDesktopExecutables(path.FullName).Contains(file,StringComparer.OrdinalIgnoreCase);
            }
            catch{return false;}
        }

        static XmlNodeList ManifestApplications(string root)
        {
            // With DTDs prohibited and no resolver, loading the manifest fetches no external
            // entities.
            var document=new XmlDocument{XmlResolver=null};
            using(var reader=XmlReader.Create(Path.Combine(root,"AppxManifest.xml"),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);
            // Only Application elements in the root element's namespace are matched.
            return document.GetElementsByTagName("Application",document.DocumentElement.NamespaceURI);
        }

        /// <summary>
        /// Keeps Application entries that have an Id and whose Executable is named ChatGPT.exe or
        /// Codex.exe. Entries with a "resources" path segment are dropped, as are those whose full
        /// path leaves root: "..\x\Codex.exe" resolves outside and is dropped. The trailing
        /// separator on prefix stops a sibling folder with a longer name from matching. An
        /// exception returns whatever was collected so far.
        /// </summary>
        static IEnumerable<string> DeclaredDesktopExecutables(string root)
        {
            var results=new List<string>();
            try
            {
                var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
                foreach(XmlElement application in ManifestApplications(root))
                {
                    if(string.IsNullOrWhiteSpace(application.GetAttribute("Id")))continue;
                    var relative=application.GetAttribute("Executable").Replace('/',Path.DirectorySeparatorChar);
                    var segments=relative.Split(new[]{Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar},StringSplitOptions.RemoveEmptyEntries);
                    if(segments.Any(segment=>string.Equals(segment,"resources",StringComparison.OrdinalIgnoreCase)))continue;
                    var name=Path.GetFileName(relative);
                    if(!string.Equals(name,"ChatGPT.exe",StringComparison.OrdinalIgnoreCase)&&!string.Equals(name,"Codex.exe",StringComparison.OrdinalIgnoreCase))continue;
                    var path=Path.GetFullPath(Path.Combine(prefix,relative));
                    if(path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))results.Add(path);
                }
            }
            catch{}
            return results;
        }

        /// <summary>
        /// Walks up to the nearest folder that has a manifest and looks there for the Application
        /// whose Executable resolves to this file. The ID is built as family name + "!" + Id, with
        /// the family name derived from the folder name. Only that nearest manifest is consulted:
        /// no match or a failed lookup throws instead of climbing further.
        /// </summary>
        public static DesktopLaunchTarget Resolve(string executable)
        {
            if(string.IsNullOrWhiteSpace(executable)||!File.Exists(executable))
                throw new UserError("找不到 Codex 桌面程式。帳號已套用，可從開始功能表開啟 Codex。");
            var file=Path.GetFullPath(executable);
            for(var directory=new DirectoryInfo(Path.GetDirectoryName(file));directory!=null;directory=directory.Parent)
            {
                var manifest=Path.Combine(directory.FullName,"AppxManifest.xml");
                if(!File.Exists(manifest))continue;
                foreach(XmlElement application in ManifestApplications(directory.FullName))
                {
                    var relative=application.GetAttribute("Executable").Replace('/',Path.DirectorySeparatorChar);
                    if(string.IsNullOrEmpty(relative))continue;
                    var path=Path.GetFullPath(Path.Combine(directory.FullName,relative));
                    if(!string.Equals(path,file,StringComparison.OrdinalIgnoreCase))continue;
                    var appId=application.GetAttribute("Id");
                    if(string.IsNullOrWhiteSpace(appId))break;
                    uint length=0;
                    // Size query with a null buffer: 122 with a length up to 1024 characters,
                    // terminator included, is required before the real call.
                    int nameLookup=PackageFamilyNameFromFullName(directory.Name,ref length,null);
                    if(nameLookup!=122||length==0||length>1024)break;
                    var name=new StringBuilder(checked((int)length));
                    if(PackageFamilyNameFromFullName(directory.Name,ref length,name)!=0)break;
                    return new DesktopLaunchTarget{Executable=file,AppUserModelId=name+"!"+appId};
                }
                throw new UserError("無法辨識 Codex 套件的啟動項目。帳號已套用，請從開始功能表開啟 Codex。");
            }
            // With no manifest anywhere above it, a file under a WindowsApps folder is an error,
            // while any other path launches directly without an ID.
            if(file.IndexOf("\\WindowsApps\\",StringComparison.OrdinalIgnoreCase)>=0)
                throw new UserError("無法讀取 Codex 套件資訊。帳號已套用，請從開始功能表開啟 Codex。");
            return new DesktopLaunchTarget{Executable=file};
        }

        public static uint Launch(DesktopLaunchTarget target,Func<string,uint> activatePackage,Func<string,uint> startExecutable)
        {
            // Both launch routes are passed in by the caller; a non-empty ID always selects
            // activatePackage.
            if(string.IsNullOrEmpty(target.AppUserModelId)) return startExecutable(target.Executable);
            return activatePackage(target.AppUserModelId);
        }

        [ComImport,Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IApplicationActivationManager
        {
            [PreserveSig]int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)]string appUserModelId,[MarshalAs(UnmanagedType.LPWStr)]string arguments,uint options,out uint processId);
            [PreserveSig]int ActivateForFile([MarshalAs(UnmanagedType.LPWStr)]string appUserModelId,IntPtr items,[MarshalAs(UnmanagedType.LPWStr)]string verb,out uint processId);
            [PreserveSig]int ActivateForProtocol([MarshalAs(UnmanagedType.LPWStr)]string appUserModelId,IntPtr items,out uint processId);
        }

        public static uint ActivatePackage(string appUserModelId)
        {
            object manager=null;
            try
            {
                manager=Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C"),true));
                uint processId;
                // The returned HRESULT becomes an exception; a COMException is rethrown as a
                // UserError showing its code as eight hex digits.
                int hr=((IApplicationActivationManager)manager).ActivateApplication(appUserModelId,null,2,out processId);
                Marshal.ThrowExceptionForHR(hr);
                return processId;
            }
            catch(COMException error)
            {
                throw new UserError("Windows 未能啟動 Codex 套件（0x"+error.ErrorCode.ToString("X8")+"）。帳號已套用，可從開始功能表開啟。");
            }
            finally
            {
                // FinalReleaseComObject frees the COM object now instead of leaving it for
                // finalization.
                if(manager!=null&&Marshal.IsComObject(manager))Marshal.FinalReleaseComObject(manager);
            }
        }
    }

    /// <summary>
    /// Plain data record of one process; CreationTime is kept as a string.
    /// </summary>
    public sealed class ProcessSnapshot
    {
        public int Pid{get;set;}
        public int ParentPid{get;set;}
        public int SessionId{get;set;}
        public string Name{get;set;}
        public string ExecutablePath{get;set;}
        public string ParentName{get;set;}
        public string CreationTime{get;set;}
    }

    /// <summary>
    /// Plain data record describing a running process; Kind and Description are free strings.
    /// </summary>
    public sealed class ProcessBlocker
    {
        public int Pid{get;set;}
        public string Kind{get;set;}
        public string Name{get;set;}
        public string Description{get;set;}
        public string CreationTime{get;set;}
        /// <summary>
        /// Whether the process guards the Codex sign-in, and whether it can be asked to quit.
        /// </summary>
        public bool IsProtected{get;set;}
        public bool ProcessCanQuit{get;set;}
    }
}
