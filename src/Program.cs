/*
 * Launches a WinForms game window that talks to a game service: a local server process by default,
 * or a remote HTTPS service when a client.json next to the exe names one. Main first lets the
 * updater take over helper command lines. It then loads the connection settings, which rewrite the
 * shared statics ServiceUrl, RemoteServer, WindowTitle and LogDirectory, so they must run before
 * anything logs or connects. In remote mode the client may download a newer build to the temp
 * folder and hand off to it; that copy waits for this process to exit, swaps the exe, and
 * relaunches it with a cleanup command. EnsureServer probes /health and, in local mode, starts the
 * server exe and polls until it answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenvoVia {
  static class Program {
    internal const string GamePath = "/www_ralrorex/start.html";
    /// <summary>
    /// Zeroes margin and padding on the html and body elements, fixes both to 1000x560 and hides
    /// overflow.
    /// </summary>
    internal const string ViewportScript =
        "(function(){var nodes=[document.documentElement,document.body];for(var i=0;i<nodes.length;i++){var s=nodes[i].style;s.margin='0';s.padding='0';s.width='1000px';s.height='560px';s.overflow='hidden';}})();";
    /// <summary>
    /// 64 MiB, or 67,108,864 bytes. ParseUpdate applies it to the advertised size and Download
    /// applies it to the running byte count.
    /// </summary>
    const long MaximumClientBytes = 64L * 1024L * 1024L;
    internal static string ServiceUrl = "http://127.0.0.1:8765";
    internal static bool RemoteServer;
    internal static string WindowTitle = "神将世界 · 本地版";
    /// <summary>
    /// Two directories above the exe's folder, so an exe in game\client\bin gives game. It is
    /// readonly and stays this value in remote mode, whereas LogDirectory is reassigned by
    /// LoadConnectionSettings.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
    internal static string LogDirectory = Path.Combine(Root, "logs", "client");
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    internal static class ClientUpdater {
      /// <summary>
      /// Properties are named after the keys of the update JSON so the serializer can fill them.
      /// </summary>
      internal sealed class UpdateInfo {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
      }

      /// <summary>
      /// Returns true only for a three-argument --apply-update, which tells Main to stop. It
      /// returns true even when the process id fails to parse and nothing is applied.
      /// --cleanup-update runs Cleanup and returns false, so the relaunched client cleans up and
      /// then starts normally.
      /// </summary>
      internal static bool HandleCommandLine(string[] args) {
        if(args.Length==3 && args[0]=="--apply-update") {
          int processId; if(int.TryParse(args[2],out processId)) ApplyUpdate(args[1],processId);
          return true;
        }
        if(args.Length==3 && args[0]=="--cleanup-update") Cleanup(args[1],args[2]);
        return false;
      }

      /// <summary>
      /// Returns false only after the helper process has been started, so Main exits and frees the
      /// exe. Every other outcome (no update, user declines, any exception) returns true and
      /// startup continues. installing marks that the user already agreed. It decides whether a
      /// failure also shows a warning or is only logged.
      /// </summary>
      internal static bool CheckAndInstall() {
        var installing=false; string temporary=null;
        try {
          var currentHash=Hash(Application.ExecutablePath); var currentVersion=CurrentVersion(); var origin=new Uri(ServiceUrl);
          const string endpoint = "/client-update.json?version=%VERSION%&sha256=%SHA256%";
          // The hash is lowercase hex and needs no escaping. The version can be empty when the
          // assembly lacks the attribute.
          var url=ServiceUrl+endpoint.Replace("%VERSION%",Uri.EscapeDataString(currentVersion)).Replace("%SHA256%",currentHash);
          // Reads at most 16385 characters. A body longer than the 16384 limit then arrives one
          // character too long, and ParseUpdate rejects it instead of parsing a truncated prefix.
          var info=WithProgress("正在检查客户端更新…",delegate { var request=(HttpWebRequest)WebRequest.Create(url); request.Proxy=null; request.AllowAutoRedirect=false; request.Timeout=request.ReadWriteTimeout=8000; using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())) { if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("无法读取客户端更新信息。"); var body=new char[16385]; var count=reader.ReadBlock(body,0,body.Length); return ParseUpdate(new string(body,0,count),origin); } });
          if(!NeedsUpdate(info,currentVersion,currentHash)) return true;
          var message="发现客户端新版本。\n"+(String.IsNullOrWhiteSpace(info.notes)?"现在更新后自动重启游戏。":info.notes)+"\n\n是否立即更新？";
          if(MessageBox.Show(message,"神将世界 · 客户端更新",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes) return true;
          // The ShenjiangClient- prefix and the temp-folder location are what Cleanup later
          // requires before it will delete this file.
          installing=true; temporary=Path.Combine(Path.GetTempPath(),"ShenjiangClient-"+Guid.NewGuid().ToString("N")+".exe");
          WithProgress("正在下载并校验更新，请稍候…",delegate { Download(new Uri(origin,info.url),temporary,info.size,info.sha256); return true; });
          // The downloaded exe receives the quoted path of this exe and this process id, matching
          // the --apply-update form in HandleCommandLine.
          var helper=new ProcessStartInfo(temporary,"--apply-update "+Quote(Application.ExecutablePath)+" "+Process.GetCurrentProcess().Id); helper.UseShellExecute=false; helper.WorkingDirectory=Path.GetDirectoryName(Application.ExecutablePath); helper.CreateNoWindow=true; Process.Start(helper);
          return false;
        } catch(Exception error) {
          Program.Log("update-"+(installing?"install":"check")+"-failed",error.ToString()); if(temporary!=null) { try { File.Delete(temporary); } catch {} }
          if(installing) MessageBox.Show("客户端更新失败，将继续启动当前版本。\n\n"+error.Message,"神将世界 · 更新失败",MessageBoxButtons.OK,MessageBoxIcon.Warning);
          return true;
        }
      }

      /// <summary>
      /// The url may be relative and is resolved against the service origin. The result must be
      /// https, with the same host and port as the origin, and carry no user info or fragment. A
      /// url of /files/client.exe passes, while one naming another host fails. The original url is
      /// returned, and CheckAndInstall resolves it again the same way.
      /// </summary>
      internal static UpdateInfo ParseUpdate(string json,Uri origin) {
        if(json.Length>16384) throw new InvalidOperationException("客户端更新信息过大。");
        var update=new JavaScriptSerializer().Deserialize<UpdateInfo>(json);
        if(update==null || String.IsNullOrWhiteSpace(update.version) || String.IsNullOrWhiteSpace(update.url) || !ValidHash(update.sha256) || update.size<=0 || update.size>MaximumClientBytes) throw new InvalidOperationException("服务器返回了无效的客户端更新信息。");
        Uri target; if(!Uri.TryCreate(origin,update.url,out target) || target.Scheme!=Uri.UriSchemeHttps || !String.Equals(target.Authority,origin.Authority,StringComparison.OrdinalIgnoreCase) || !String.IsNullOrEmpty(target.UserInfo) || !String.IsNullOrEmpty(target.Fragment)) throw new InvalidOperationException("客户端更新地址无效。");
        return update;
      }

      /// <summary>
      /// Both the version and the hash must differ. A build whose hash matches the current exe is
      /// not offered, even under a new version string. Comparisons ignore case, so uppercase hex
      /// from the server still matches.
      /// </summary>
      internal static bool NeedsUpdate(UpdateInfo info,string currentVersion,string currentHash) {
        return !String.Equals(info.version,currentVersion,StringComparison.OrdinalIgnoreCase) && !String.Equals(info.sha256,currentHash,StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Runs action on the thread pool behind a modal marquee dialog. The dialog blocks the caller
      /// and keeps the UI responsive. The Shown handler starts the work only once the dialog is
      /// visible. FormClosing cancels every close until finished is set, so the user cannot dismiss
      /// it early. A failure is captured and rethrown after the dialog is disposed, with the
      /// original as inner exception.
      /// </summary>
      static T WithProgress<T>(string message,Func<T> action) {
        var result=default(T); Exception failure=null;
        using(var dialog=new Form { Text="神将世界 · 客户端更新", ClientSize=new System.Drawing.Size(360,100), FormBorderStyle=FormBorderStyle.FixedDialog, ControlBox=false, StartPosition=FormStartPosition.CenterScreen }) {
        dialog.Controls.Add(new Label { Text=message, AutoSize=true, Location=new System.Drawing.Point(20,20) });
        dialog.Controls.Add(new ProgressBar { Style=ProgressBarStyle.Marquee, Location=new System.Drawing.Point(20,55), Size=new System.Drawing.Size(320,20) });
        var finished=false;
        dialog.FormClosing+=delegate(object sender,FormClosingEventArgs e) { if(!finished) e.Cancel=true; };
        dialog.Shown+=async delegate { try { result=await Task.Run(action); } catch(Exception error) { failure=error; } finally { finished=true; dialog.Close(); } };
        dialog.ShowDialog();
        }
        if(failure!=null) throw new InvalidOperationException(failure.Message,failure);
        return result;
      }

      /// <summary>
      /// Aborts once two minutes have passed, or when the running total exceeds either the cap or
      /// the expected size. The finished file must then match the expected length exactly and its
      /// SHA-256 must match. The output file exists before any check, and CheckAndInstall deletes
      /// it on failure.
      /// </summary>
      internal static void Download(Uri url,string path,long expected,string expectedHash) {
        var request=(HttpWebRequest)WebRequest.Create(url); request.Proxy=null; request.AllowAutoRedirect=false; request.Timeout=request.ReadWriteTimeout=30000; using(var response=(HttpWebResponse)request.GetResponse())using(var input=response.GetResponseStream())using(var output=File.Create(path)) {
          if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("更新下载未返回有效文件。");
          var buffer=new byte[81920]; long total=0; var clock=Stopwatch.StartNew(); int count;
          while((count=input.Read(buffer,0,buffer.Length))>0) { if(clock.Elapsed>TimeSpan.FromMinutes(2)) throw new IOException("下载更新超时，请稍后再试。"); total+=count; if(total>MaximumClientBytes || total>expected) throw new InvalidOperationException("更新文件大小不正确，已取消更新。"); output.Write(buffer,0,count); }
        }
        if(expected>0 && new FileInfo(path).Length!=expected) throw new InvalidOperationException("更新文件大小不正确，已取消更新。");
        if(!String.Equals(Hash(path),expectedHash,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("更新文件校验失败，已取消更新。");
      }

      /// <summary>
      /// Runs inside the downloaded copy; target is the old exe path passed on the command line.
      /// </summary>
      static void ApplyUpdate(string target,int processId) {
        try {
          target=Path.GetFullPath(target);
          // The old client must exit before its exe can be replaced. GetProcessById throws
          // ArgumentException when that process is already gone, which counts as exited. HasExited
          // is polled because Mono's WaitForExit returns at once for a process it did not start.
          try { using(var old=Process.GetProcessById(processId)) { for(var clock=Stopwatch.StartNew();!old.HasExited;Thread.Sleep(100)) if(clock.ElapsedMilliseconds>30000) throw new InvalidOperationException("等待旧客户端退出超时。"); } } catch(ArgumentException) {}
          // Source is this temp copy. The restart callback launches the replaced exe with the temp
          // path and backup path, so the new client removes both via Cleanup.
          ReplaceAndRestart(Application.ExecutablePath,target,delegate(string backup) { using(var process=Process.Start(new ProcessStartInfo(target,"--cleanup-update "+Quote(Application.ExecutablePath)+" "+Quote(backup)) { UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(target), CreateNoWindow=true })) { if(process==null) throw new IOException("新版客户端未能启动。"); } });
        } catch(Exception error) {
          // The relaunch below uses --skip-update-once, so the restored client starts without
          // immediately retrying the update.
          MessageBox.Show("更新未能完成，将重新打开可用版本。请关闭同一目录中的其他游戏窗口，并确认目录可写后再试。\n\n"+error.Message,"神将世界 · 更新失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
          try { if(File.Exists(target)) Process.Start(new ProcessStartInfo(target,"--skip-update-once") { UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(target), CreateNoWindow=true }); } catch {}
        }
      }

      /// <summary>
      /// The copy is made beside target as .new-token so File.Replace works within one folder. The
      /// old exe is kept as .old-token. If restart throws after the swap, the backup is moved back
      /// and the error rethrown. The finally step removes a leftover .new file when the copy or
      /// replace failed.
      /// </summary>
      internal static void ReplaceAndRestart(string source,string target,Action<string> restart) {
        var token=Guid.NewGuid().ToString("N"); var replacement=target+".new-"+token; var backup=target+".old-"+token; var exchanged=false;
        try {
          File.Copy(source,replacement); File.Replace(replacement,target,backup,true); exchanged=true;
          restart(backup);
        } catch { if(exchanged) File.Replace(backup,target,null,true); throw; }
        finally { try { if(File.Exists(replacement)) File.Delete(replacement); } catch(IOException) {} }
      }

      /// <summary>
      /// Deletes only paths shaped like the ones the update created. The temporary file must lie in
      /// the temp folder with the ShenjiangClient- prefix. The backup must be this exe's path plus
      /// .old- and a 32-digit GUID. The temp file may still be locked by the exiting helper, so
      /// deletion is retried up to 20 times at 100 ms.
      /// </summary>
      static void Cleanup(string temporary,string backup) {
        var target=Path.GetFullPath(Application.ExecutablePath); var temporaryDirectory=Path.GetFullPath(Path.GetTempPath()); temporary=Path.GetFullPath(temporary); backup=Path.GetFullPath(backup);
        Guid token; var prefix=target+".old-";
        if(!temporary.StartsWith(temporaryDirectory,StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(temporary).StartsWith("ShenjiangClient-",StringComparison.OrdinalIgnoreCase) || !backup.StartsWith(prefix,StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(backup.Substring(prefix.Length),"N",out token)) return;
        for(int attempt=0;attempt<20;attempt++) { try { if(File.Exists(temporary)) File.Delete(temporary); break; } catch(IOException) { Thread.Sleep(100); } catch(UnauthorizedAccessException) { break; } }
        try { if(File.Exists(backup)) File.Delete(backup); } catch {}
      }

      static bool ValidHash(string value) {
        // Accepts exactly 64 hex digits in either case, the length of a hex SHA-256 digest.
        if(String.IsNullOrEmpty(value) || value.Length!=64) return false;
        foreach(char c in value) if(!((c>='0' && c<='9') || (c>='a' && c<='f') || (c>='A' && c<='F'))) return false;
        return true;
      }
      static string CurrentVersion() { var values=System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute),false); return values.Length==1 ? ((System.Reflection.AssemblyInformationalVersionAttribute)values[0]).InformationalVersion : ""; }
      static string Quote(string value){return "\""+value.Replace("\"","\\\"")+"\"";}
      /// <summary>
      /// Produces lowercase hex, which is why callers compare hashes ignoring case.
      /// </summary>
      static string Hash(string path) {
        using(var sha=SHA256.Create())using(var stream=File.OpenRead(path)) { var bytes=sha.ComputeHash(stream); var builder=new StringBuilder(); foreach(var b in bytes) builder.Append(b.ToString("x2")); return builder.ToString(); }
      }
    }

    [STAThread]
    static void Main(string[] args) {
      // Helper modes return here, before any UI or settings setup.
      if(ClientUpdater.HandleCommandLine(args)) return;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Must precede logging and connecting, since it may redirect LogDirectory and ServiceUrl.
      try { LoadConnectionSettings(); }
      catch(Exception error) { MessageBox.Show(error.Message,"神将世界 · 连接配置错误"); return; }
      // Set before the update check, the first HTTPS request.
      ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
      try {
        Directory.CreateDirectory(LogDirectory);
        if(!RemoteServer && !Directory.Exists(Path.Combine(Root,"www_ralrorex"))) throw new InvalidOperationException("未找到游戏资源。请从完整项目中的 client\\bin 目录启动客户端。");
        // Passed only by ApplyUpdate's failure path.
        var skipUpdateOnce=args.Length==1 && args[0]=="--skip-update-once";
        if(RemoteServer && !skipUpdateOnce && !ClientUpdater.CheckAndInstall()) return;
        CheckActiveX();
        // The value is keyed by the exe file name and lives under the current user.
        using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
          key.SetValue(Path.GetFileName(Application.ExecutablePath),11001,RegistryValueKind.DWord);
        Application.ThreadException+=delegate(object sender,ThreadExceptionEventArgs e){Log("ui-error",e.Exception.ToString());MessageBox.Show(e.Exception.Message,"本地客户端错误",MessageBoxButtons.OK,MessageBoxIcon.Error);};
        Log("start","IE11 / ActiveX; logical viewport 1000x560; window/fullscreen; service="+ServiceUrl);
        Application.Run(new GameWindow());
      } catch(Exception error) {
        Log("startup-error",error.ToString());MessageBox.Show(error.Message,"神将世界 · 启动失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
      }
    }

    static void LoadConnectionSettings() {
      var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"client.json");
      if(!File.Exists(path)) return;
      var settings=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
      object value;
      if(settings==null || !settings.TryGetValue("server_url",out value) || !(value is string)) throw new InvalidOperationException("client.json 中缺少 server_url。");
      Uri uri;
      if(!Uri.TryCreate((string)value,UriKind.Absolute,out uri) || uri.Scheme!="https" || uri.AbsolutePath!="/" || !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment) || !String.IsNullOrEmpty(uri.UserInfo)) throw new InvalidOperationException("云服地址必须是 HTTPS 地址，例如 https://nordedex.cloud。");
      ServiceUrl=uri.GetLeftPart(UriPartial.Authority);
      RemoteServer=true;
      WindowTitle="神将世界 · 云服";
      LogDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ShenjiangClient","logs",uri.Host);
    }

    /// <summary>
    /// Reads the 32-bit registry view for this class id, strips quotes and expands environment
    /// variables in the registered path, and requires that file to exist.
    /// </summary>
    static void CheckActiveX() {
      using(var com=RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,RegistryView.Registry32))
      using(var inprocess=com.OpenSubKey(@"CLSID\{D27CDB6E-AE6D-11cf-96B8-444553540000}\InprocServer32")) {
        var file=inprocess==null?null:inprocess.GetValue(null) as string;
        if(String.IsNullOrWhiteSpace(file) || !File.Exists(Environment.ExpandEnvironmentVariables(file.Trim('"')))) throw new InvalidOperationException("未找到已注册的 32 位 ActiveX Flash 插件。请先安装原版 Flash 项目使用的 ActiveX 插件，再重新启动。");
        Log("activex",file);
      }
    }

    /// <summary>
    /// Creates the folder on every call because LogDirectory can change after startup. IO and
    /// access errors are swallowed so logging never breaks startup or error reporting.
    /// </summary>
    internal static void Log(string kind,string detail) {
      try { Directory.CreateDirectory(LogDirectory); File.AppendAllText(Path.Combine(LogDirectory,"client.log"),DateTimeOffset.Now.ToString("o")+" "+kind+" "+detail+Environment.NewLine,Encoding.UTF8); }
      catch(IOException) {}
      catch(UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Remote mode never starts anything and fails if the first probe fails. Local mode starts the
    /// server with -root and polls 40 times at 250 ms, about ten seconds. It fails early if the
    /// process exits.
    /// </summary>
    internal static async Task EnsureServer() {
      bool running=await Task.Run(()=>CheckServer());
      if(running) return;
      if(RemoteServer) throw new InvalidOperationException("暂时无法连接游戏服务器，请稍后重试。服务器地址："+ServiceUrl);
      var exe=Path.Combine(Root,"server","bin","ralrorex-server.exe");
      if(!File.Exists(exe)) throw new InvalidOperationException("服务端尚未编译。请双击项目根目录的“启动游戏.cmd”完成首次构建。");
      var start=new ProcessStartInfo(exe,"-root \""+Root+"\"");
      start.WorkingDirectory=Root;start.UseShellExecute=false;start.CreateNoWindow=true;start.WindowStyle=ProcessWindowStyle.Hidden;
      using(var process=Process.Start(start)) {
        Log("server-start","pid="+process.Id);
        for(int attempt=0;attempt<40;attempt++) {
          await Task.Delay(250);
          if(process.HasExited) throw new InvalidOperationException("Go 服务启动失败（退出码 "+process.ExitCode+"）。请运行 server\\run.ps1 查看原因，检查游戏端口是否已被占用。");
          running=await Task.Run(()=>CheckServer());
          if(running) return;
        }
      }
      throw new InvalidOperationException("等待本地服务超时。请检查 logs\\go-runtime，或运行 server\\run.ps1 查看服务状态。");
    }

    /// <summary>
    /// Returns true only when the JSON names the expected implementation, service, and a login_mode
    /// matching the current mode. It returns false only on connect failure or timeout, which means
    /// not up yet. Any other web error or unexpected body throws. Timeouts are 10 s remote and 1 s
    /// local.
    /// </summary>
    static bool CheckServer() {
      var request=(HttpWebRequest)WebRequest.Create(ServiceUrl+"/health");
      request.Proxy=null;request.Timeout=RemoteServer?10000:1000;request.ReadWriteTimeout=RemoteServer?10000:1000;
      try { using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())) {
        var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
        if(data!=null && data.ContainsKey("implementation") && (string)data["implementation"]=="go" && data.ContainsKey("service") && (string)data["service"]=="ralrorex-phase-01" && data.ContainsKey("login_mode") && (string)data["login_mode"]==(RemoteServer?"online":"localplay")) return true;
        throw new InvalidOperationException("连接地址上的服务不是预期的神将世界服务，请检查客户端连接配置。");
      }} catch(WebException error) {
        if(error.Status==WebExceptionStatus.ConnectFailure || error.Status==WebExceptionStatus.Timeout) return false;
        throw new InvalidOperationException("游戏服务暂时无法访问，请检查 "+ServiceUrl+"/health。",error);
      }
    }
  }
}
