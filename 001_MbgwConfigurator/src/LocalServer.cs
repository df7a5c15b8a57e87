/*
 * Serves bundled web pages and a JSON API on a loopback port, and relays API calls to the device
 * behind the current IDeviceTransport. The constructor loads every page into memory and starts
 * AcceptLoop, which hands each connection to Serve. Serve reads one request, checks host, origin
 * and session token, and answers either from the in-memory files or through DeviceApi and
 * FirmwareApi. Two counters shared under transportSync tie the parts together: connectionRevision
 * changes whenever the transport changes, and configRevision changes whenever the device settings
 * may have changed, so requests from a page with old values get 409. deviceGate lets only one
 * device operation or firmware upload run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace MbgwConfigurator {
/// <summary>
/// Owns the listener, the client list and the background firmware task; Dispose stops all of them
/// and makes every in-flight device call fail its IsCurrent check.
/// </summary>
public sealed class LocalServer : IDisposable {
    /// <summary>
    /// Utf8 writes no byte-order mark and throws on invalid byte sequences, so a body that is not
    /// valid UTF-8 fails to decode instead of being silently repaired.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, true); private sealed class ClientState { public TcpClient Client; public bool Authenticated; }
    /// <summary>
    /// Holds one 4096-byte read buffer for both Line and Body, so bytes already read past the blank
    /// header line are not lost and become the start of the body.
    /// </summary>
    sealed class RequestReader { NetworkStream stream; int offset, count; byte[] buffer=new byte[4096];
      /// <summary>
      /// Returns the bytes before the next LF as ASCII with a trailing CR removed; it throws
      /// IOException once limit bytes pass without an LF, and EndOfStreamException when the peer
      /// closes first.
      /// </summary>
      public RequestReader(NetworkStream stream){this.stream=stream;} public async Task<string> Line(int limit){ using(var output=new MemoryStream()){ while(output.Length<limit){ if(offset==count){count=await stream.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false); offset=0; if(count==0) throw new EndOfStreamException();} byte value=buffer[offset++]; if(value==10) return Encoding.ASCII.GetString(output.ToArray()).TrimEnd('\r'); output.WriteByte(value);}} throw new IOException("Слишком длинный заголовок"); }
      /// <summary>
      /// Copies exactly size bytes, first from what is left in the buffer and then from further
      /// reads; a size of zero returns an empty array without reading.
      /// </summary>
      public async Task<byte[]> Body(int size){ var body=new byte[size]; int read=0; while(read<size){ if(offset==count){count=await stream.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false); offset=0; if(count==0) throw new EndOfStreamException();} int part=Math.Min(size-read,count-offset); Array.Copy(buffer,offset,body,read,part); offset+=part; read+=part;} return body; }
    }
    /// <summary>
    /// connectionRevision starts at 1 when a transport is given and at 0 otherwise; files maps
    /// request paths such as "/index.html" to page bytes.
    /// </summary>
    IDeviceTransport transport; readonly object transportSync = new object(); int connectionRevision; readonly bool demo; string connectionName; readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    /// <summary>
    /// The token is created once per instance and is needed in the X-MBGW-Session header of every
    /// /api/ request.
    /// </summary>
    readonly TcpListener listener; readonly string token = CreateToken(); readonly int requestReadTimeoutMs;
    /// <summary>
    /// clients lists open connections, used both to cap their number and to close them in Dispose;
    /// stopped is volatile because the accept thread and request tasks read it without a lock.
    /// </summary>
    readonly List<ClientState> clients=new List<ClientState>(); readonly object clientsSync=new object(); volatile bool stopped;
    /// <summary>
    /// The firmware fields are written by the upload task and read by status polls, always under
    /// firmwareSync; firmwareRevision keeps a status from one connection from being reported to a
    /// page on another.
    /// </summary>
    readonly object firmwareSync=new object(); string firmwarePhase="idle", firmwareMessage=""; int firmwarePercent, firmwareRevision;
    CancellationTokenSource firmwareCancel; bool firmwareRunning;
    /// <summary>
    /// deviceGate has a single permit shared by DeviceApi and the firmware upload, so settings
    /// traffic and an upload never use the device together; serverLifetime is cancelled in Dispose
    /// to end waits on it.
    /// </summary>
    readonly SemaphoreSlim deviceGate=new SemaphoreSlim(1,1); readonly CancellationTokenSource serverLifetime = new CancellationTokenSource(); readonly Action<string> log;
    public string Origin { get; private set; }
    internal int PendingClientCount { get { lock(clientsSync) return clients.Count; } }
    /// <summary>
    /// configRevision starts at 1 and configFingerprint stays null until a settings snapshot is
    /// taken; ConfigurationMax also caps config bodies and JSON lengths.
    /// </summary>
    const int ConfigurationMax=1048576; int configRevision=1; string configFingerprint;
    /// <summary>
    /// True only for a SerialTransport whose IsBcmbus is set; any other transport, or null, counts
    /// as the default model.
    /// </summary>
    static bool Bcmbus(IDeviceTransport value){ var serial=value as SerialTransport; return serial!=null && serial.IsBcmbus; }
    /// <summary>
    /// The token goes in the URL fragment, which browsers do not send in requests; the page is
    /// chosen from the current transport under the same lock that SetTransport takes.
    /// </summary>
    public string StartUrl { get { lock(transportSync) return Origin + (Bcmbus(transport)?"/bcmbus/index.html":"/settings.html") + "#mbgw=" + token; } }
    public LocalServer(IDeviceTransport transport, Action<string> log, bool demo=false, string connectionName="RS-485", int requestReadTimeoutMs=2000){
      // The read timeout covers only receiving one request, and is limited to 50–10000 ms.
      if(requestReadTimeoutMs<50 || requestReadTimeoutMs>10000) throw new ArgumentOutOfRangeException("requestReadTimeoutMs");
      this.requestReadTimeoutMs=requestReadTimeoutMs; this.transport=transport; this.connectionRevision=transport!=null?1:0; this.log=log; this.demo=demo; this.connectionName=connectionName;
      // Every file entry of the embedded web.zip is copied into memory under "/" plus its path
      // with backslashes made forward slashes; directory entries are skipped and a repeated name
      // keeps the last copy.
      using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("web.zip")){ if(stream==null) throw new IOException("В приложении отсутствуют страницы настроек"); using(var archive=new ZipArchive(stream, ZipArchiveMode.Read)) foreach(var entry in archive.Entries){ if(entry.FullName.EndsWith("/")) continue; using(Stream input=entry.Open()) using(var memory=new MemoryStream()){ input.CopyTo(memory); files["/"+entry.FullName.Replace('\\','/')]=memory.ToArray(); } } }
      // The embedded desktop-connection.js is served as "/local-service.js", and
      // desktop-session.js keeps its own name.
      foreach(string name in new[]{"desktop-session.js","desktop-connection.js"}) using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using(var memory=new MemoryStream()){ stream.CopyTo(memory); files[name=="desktop-session.js"?"/desktop-session.js":"/local-service.js"]=memory.ToArray(); }
      // firmware.html must contain the exact main-content marker; everything from that marker on
      // is replaced, so the page keeps only its original head and layout up to that point.
      string firmwarePage=Utf8.GetString(files["/firmware.html"]); int firmwareMain=firmwarePage.IndexOf("<main class=\"main-content\">",StringComparison.Ordinal);
      if(firmwareMain<0) throw new IOException("В странице обновления отсутствует основная область");
      // The replacement body holds an empty element marked data-firmware-updater and loads
      // /js/app.js.
      files["/firmware.html"]=Utf8.GetBytes(firmwarePage.Substring(0,firmwareMain)+"<main class='main-content'>\r\n    <div class='page-header'>\r\n      <h1 class='page-title'>Обновление ПО</h1>\r\n      <p class='page-subtitle'>Обновление прошивки MBGW15</p>\r\n    </div>\r\n    <div class='card' data-firmware-updater></div>\r\n  </main>\r\n</div>\r\n<script src='/js/app.js'></script>\r\n</body>\r\n</html>");
      // Port 0 makes the system pick a free port, and Origin is built from it so the Host and
      // Origin checks in Serve can compare with it exactly; AcceptLoop then runs on the thread
      // pool.
      listener = new TcpListener(IPAddress.Loopback, 0); listener.ExclusiveAddressUse=true; listener.Start(); Origin = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; Task.Run(AcceptLoop);
    }
    /// <summary>
    /// Produces 64 lowercase hex characters from 32 random bytes, for example bytes 0A FF give
    /// "0aff".
    /// </summary>
    static string CreateToken(){ var bytes=new byte[32]; using(var random=RandomNumberGenerator.Create()) random.GetBytes(bytes); return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Keeps at most 32 connections: when full, the oldest connection that has not yet shown the
    /// session token is closed to make room, and if every connection is authenticated the new one
    /// is refused. Serve runs only until its first await, so accepting resumes right away.
    /// </summary>
    void AcceptLoop(){ while(!stopped){ try{ var state=new ClientState{Client=listener.AcceptTcpClient()}; lock(clientsSync){ if(stopped){state.Client.Close();continue;} if(clients.Count>=32){ var spare=clients.Find(item=>!item.Authenticated); if(spare==null){state.Client.Close();continue;} clients.Remove(spare); spare.Client.Close(); } clients.Add(state); } Serve(state); }
      catch(SocketException) {if(!stopped)log("Локальный интерфейс недоступен");break;} catch(ObjectDisposedException){break;} } }
    /// <summary>
    /// Bumping both revisions and clearing the fingerprint makes every open page get 409 until it
    /// re-reads the connection state and reloads the settings.
    /// </summary>
    public void SetTransport(IDeviceTransport value, string name){ lock(transportSync){ if(stopped) throw new ObjectDisposedException("LocalServer"); transport=value; connectionName=name; connectionRevision++; configRevision++; configFingerprint=null; } }
    /// <summary>
    /// Device work captures the transport and revision at its start and calls this after each step
    /// to learn whether that connection is still the one in use.
    /// </summary>
    bool IsCurrent(IDeviceTransport value, int revision){ lock(transportSync) return !stopped && transport==value && connectionRevision==revision; }
    /// <summary>
    /// Sends 503 with a JSON error body, used when no transport is set or the connection changed
    /// during a call.
    /// </summary>
    static void Unavailable(Stream stream){ Reply(stream,503,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Нет связи с модулем. Подключитесь в программе MBGW15.\"}"),""); }
    /// <summary>
    /// Codes not named here keep their number but get the phrase Bad Request; every response closes
    /// the connection, is never cached and carries a restrictive content security policy. extra
    /// must be empty or whole header lines ending in CRLF.
    /// </summary>
    static void Reply(Stream stream,int code,string type,byte[] body,string extra){ string reason=code==200?"OK":code==404?"Not Found":code==403?"Forbidden":code==303?"See Other":code==409?"Conflict":code==502?"Bad Gateway":code==503?"Service Unavailable":"Bad Request"; string head="HTTP/1.1 "+code+" "+reason+"\r\nContent-Type: "+type+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'self'; connect-src 'self'; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'\r\n"+extra+"\r\n"; byte[] data=Encoding.ASCII.GetBytes(head); stream.Write(data,0,data.Length); stream.Write(body,0,body.Length); }
    /// <summary>
    /// Unknown extensions are served as application/octet-stream, which with nosniff keeps browsers
    /// from guessing a type.
    /// </summary>
    static string ContentType(string path){ switch(Path.GetExtension(path)){ case ".html": return "text/html; charset=utf-8"; case ".js": return "application/javascript; charset=utf-8"; case ".css": return "text/css; charset=utf-8"; case ".svg": return "image/svg+xml"; case ".png": return "image/png"; case ".ico": return "image/x-icon"; default: return "application/octet-stream"; } }
    /// <summary>
    /// Returns false on null or a length difference, otherwise ORs the XOR of every character pair
    /// into bad and so compares every position even after a mismatch; only all-equal characters
    /// leave bad at zero.
    /// </summary>
    static bool TokenMatches(string value, string expected){ if(value==null || value.Length!=expected.Length) return false; int bad=0; for(int i=0;i<expected.Length;i++) bad|=value[i]^expected[i]; return bad==0; }
    /// <summary>
    /// Handles exactly one request per connection and always removes its client entry when done;
    /// every exception ends the connection without a reply.
    /// </summary>
    async void Serve(ClientState state){
      TcpClient client=state.Client;
      // Writes time out after two seconds; the revision and config values from the headers are
      // kept for the API checks after the read phase.
      try{ using(client) using(NetworkStream stream=client.GetStream()){ client.SendTimeout=2000; string requestedRevision=null, requestedConfig=null; string[] request; int headerSize; byte[] body;
          // If the request is not fully read within requestReadTimeoutMs, the registration closes
          // the client, which makes the pending read throw and ends Serve.
          using(var deadline=new CancellationTokenSource(requestReadTimeoutMs)){ CancellationToken time=deadline.Token; using(time.Register(() => client.Close())){
            // Accepts only GET or POST with exactly three space-separated parts and a path
            // starting with a single slash; the request line may not exceed 4096 bytes.
            var reader=new RequestReader(stream); request=(await reader.Line(4096).ConfigureAwait(false)).Split(' '); if(request.Length!=3 || (request[0]!="GET" && request[0]!="POST") || !request[1].StartsWith("/") || request[1].StartsWith("//")) throw new IOException("Неверный запрос");
            var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); headerSize=0;
            // Sums header line lengths, without line ends, to at most 16384; a line without a name
            // before its colon, or any header sent twice, rejects the whole request, so two Host
            // or Origin lines cannot be given.
            while(true){ string line=await reader.Line(8192).ConfigureAwait(false); headerSize+=line.Length; if(headerSize>16384) throw new IOException("Слишком большой заголовок"); if(line=="") break; int split=line.IndexOf(':'); if(split<=0) throw new IOException("Неверный заголовок"); string header=line.Substring(0,split); if(headers.ContainsKey(header)) throw new IOException("Повторный заголовок"); headers[header]=line.Substring(split+1).Trim(); }
            bool local=headers.TryGetValue("Host",out string host) && "http://"+host==Origin; if(headers.TryGetValue("Origin",out string requestOrigin) && requestOrigin!=Origin) local=false;
            if(!local){Reply(stream,403,"text/plain",new byte[0],"");return;}
            bool api=request[1].StartsWith("/api/",StringComparison.Ordinal);
            // Only /api/ paths need the session token; static files pass with the host check
            // alone.
            if(api && (!headers.TryGetValue("X-MBGW-Session",out string session) || !TokenMatches(session,token))) {Reply(stream,403,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Откройте настройки кнопкой в приложении MBGW15.\"}"),""); return;}
            // Marks the connection so that AcceptLoop evicts it only after all unauthenticated
            // ones.
            if(api) lock(clientsSync) state.Authenticated=true;
            headers.TryGetValue("X-MBGW-Connection",out requestedRevision); headers.TryGetValue("X-MBGW-Config",out requestedConfig);
            // Only Content-Length framing is read, so chunked bodies are refused.
            if(headers.ContainsKey("Transfer-Encoding")) throw new IOException("Неподдерживаемый способ передачи");
            // The body limit is 786432 bytes for firmware POSTs, ConfigurationMax for config POSTs
            // and 32768 for everything else; with no Content-Length the body is empty.
            int size=0; int maximum=request[0]=="POST" && request[1]=="/api/desktop/firmware"?786432:(request[0]=="POST" && request[1]=="/api/desktop/config"?ConfigurationMax:32768);
            if(headers.TryGetValue("Content-Length",out string length)) { if(!int.TryParse(length,out size) || size<0 || size>maximum) throw new IOException("Недопустимый размер запроса"); }
            body=await reader.Body(size).ConfigureAwait(false);
          // A deadline that fired while the last bytes arrived closes the client, so nothing is
          // sent.
          if(time.IsCancellationRequested) return;
        }}
      if(stopped) return;
      // Reports the connection without touching the device; revision here is the value a page must
      // then send as X-MBGW-Connection.
      if(request[0]=="GET" && request[1]=="/api/desktop") {
        string description; lock(transportSync) description=new JavaScriptSerializer().Serialize(new{demo,connected=transport!=null,revision=connectionRevision,config_revision=configRevision,connection=connectionName,model=Bcmbus(transport)?"BCMBUS":"MBGW15",transport="RS-485",service_baudrate=115200});
        Reply(stream,200,"application/json; charset=utf-8",Utf8.GetBytes(description),""); return;
      }
      if(request[1].StartsWith("/api/",StringComparison.Ordinal)){
        // The transport and its revision are taken together under the lock so all later checks
        // compare against one consistent pair.
        IDeviceTransport active; int revision; lock(transportSync){active=transport;revision=connectionRevision;} if(active==null){Unavailable(stream);return;}
        // A missing or non-numeric X-MBGW-Connection fails the parse and gets 409 just like an old
        // revision.
        if(!int.TryParse(requestedRevision,out int requested) || requested!=revision){Reply(stream,409,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Подключение изменилось. Обновите данные страницы.\"}"),"");return;}
        // Firmware calls answer right after FirmwareApi returns and skip the stale-connection
        // check below, since the upload reports its own state.
        if(request[1]=="/api/desktop/firmware" || request[1]=="/api/desktop/firmware/cancel"){ var firmware=await FirmwareApi(active,revision,request[0],request[1],body).ConfigureAwait(false); Reply(stream,firmware.Code,"application/json; charset=utf-8",Utf8.GetBytes(firmware.Body),""); return; }
        var result=await DeviceApi(active,revision,request[0],request[1],Utf8.GetString(body),requestedConfig).ConfigureAwait(false);
        if(stopped) return;
        // A result obtained from a replaced transport is never sent; a settings save gets a longer
        // message because some sections may already have been written.
        if(!IsCurrent(active,revision)) { if(request[0]=="POST" && request[1]=="/api/desktop/config") { Reply(stream, 503, "application/json; charset=utf-8", Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Связь изменилась во время сохранения. Сохранение во Flash не подтверждено. Часть параметров могла измениться в рабочей памяти прежнего модуля. После восстановления связи загрузите настройки заново.\"}"), ""); return; } Unavailable(stream); return; }
        int currentConfig; lock(transportSync) currentConfig=configRevision;
        // X-MBGW-Config carries the settings revision read after the call, which the page must
        // send back on its next write.
        Reply(stream,result.Code,"application/json; charset=utf-8",Utf8.GetBytes(result.Body),"X-MBGW-Config: "+currentConfig+"\r\n");return;}
      // The query string is dropped and "/" is served as /index.html; any method other than GET,
      // or an unknown path, gets 404.
      string path=request[1].Split('?')[0]; if(path=="/") path="/index.html"; byte[] file; if(request[0]!="GET" || !files.TryGetValue(path,out file)) Reply(stream,404,"text/plain",new byte[0],"");
      else { if(path=="/bcmbus/index.html"){ string page=Utf8.GetString(file); int head=page.IndexOf("<head>",StringComparison.Ordinal); if(head>=0) page=page.Insert(head+6,"<script src='/desktop-firmware.js'></script><script src='/bcmbus/desktop.js'></script>"); file=Utf8.GetBytes(page); } else if(path.EndsWith(".html",StringComparison.Ordinal)) { string page=Utf8.GetString(file).Replace("<head>","<head><script src='/desktop-firmware.js'></script><script src='/desktop-session.js'></script>").Replace("</head>","<script src='/local-service.js' defer></script></head>"); file=Utf8.GetBytes(page); } Reply(stream,200,ContentType(path),file,""); }
      }}
      catch(IOException) {}
      catch(SocketException) {}
      catch(ObjectDisposedException) {}
      catch(Exception) {}
      finally{ lock(clientsSync) clients.Remove(state); }
    }
    /// <summary>
    /// Marking the server stopped and bumping the revision in one lock makes IsCurrent false for
    /// all running work; cancelling serverLifetime ends gate and firmware waits, stopping the
    /// listener ends AcceptLoop, and open clients are closed last.
    /// </summary>
    public void Dispose(){ ClientState[] pending; lock(transportSync){stopped=true;transport=null;connectionRevision++;} serverLifetime.Cancel(); listener.Stop(); lock(clientsSync){pending=clients.ToArray();clients.Clear();} foreach(var state in pending){ try{state.Client.Close();}catch(SocketException){}catch(ObjectDisposedException){}} }
    internal static string FirmwareVersion(byte[] image){ return image[8]+"."+image[9]+"."+image[10]+"."+image[11]; }
    /// <summary>
    /// The object constructor serializes its value with the shared settings; the string constructor
    /// passes a device reply through as-is with status 200.
    /// </summary>
    sealed class ApiResult { public int Code; public string Body; public ApiResult(int code,object value){Code=code;Body=Json().Serialize(value);} public ApiResult(string body){Code=200;Body=body;}}
    /// <summary>
    /// Bcmbus devices report their version as entry "0" of devices_json and others in /api/status;
    /// a missing entry throws KeyNotFoundException.
    /// </summary>
    static Dictionary<string,object> ReadFirmwareIdentity(SerialTransport serial)
    {
      var raw=serial.Request("GET",serial.IsBcmbus?"/api/bcmbus/devices_json":"/api/status",null);
      var data=Json().Deserialize<Dictionary<string,object>>(raw);
      return serial.IsBcmbus ? (Dictionary<string,object>)data["0"] : data;
    }
    static string IdentityVersion(Dictionary<string,object> data)
    {
      // A missing field throws KeyNotFoundException, so callers treat an incomplete reply as not
      // yet readable.
      string[] names=new[]{"sw_major","sw_minor","sw_year","sw_month"}; var parts=new List<string>();
      foreach(string name in names) parts.Add(Convert.ToInt32(data[name]).ToString());
      return string.Join(".",parts.ToArray());
    }
    /// <summary>
    /// Runs on the upload task and blocks with sleeps: three seconds after the upload, then a probe
    /// every 1.5 s for up to 90 s. It returns only after setting the complete phase, and throws
    /// otherwise.
    /// </summary>
    void WaitForFirmware(SerialTransport serial,IDeviceTransport active,int revision,byte[] image,string beforeVersion,double beforeUptime,Stopwatch elapsed) {
      string expected=FirmwareVersion(image); string last="";
      var wait=Stopwatch.StartNew(); lock(firmwareSync){firmwarePhase="restarting";firmwareMessage="Модуль перезагружается. Не отключайте питание. Ожидаем версию "+expected+"…";}
      Thread.Sleep(3000);
      while(wait.ElapsedMilliseconds<90000){ serverLifetime.Token.ThrowIfCancellationRequested();
        if(!IsCurrent(active,revision)) throw new IOException("Связь изменилась. Завершение установки не подтверждено. Подключитесь и проверьте версию в обзоре.");
        // IOException and KeyNotFoundException while the device restarts only mean another round;
        // anything else ends the wait.
        if(serial.ProbeConnection()==LinkProbe.Alive){ try{
          var info=ReadFirmwareIdentity(serial); last=IdentityVersion(info);
          // The device counts as rebooted when its uptime is more than three seconds below the
          // expected value: 1000 s before and 60 s elapsed expect about 1060, so 20 counts and
          // 1058 does not.
          object uptime; bool rebooted=info.TryGetValue("uptime",out uptime) && Convert.ToDouble(uptime)<beforeUptime+elapsed.Elapsed.TotalSeconds-3.0;
          // Needs the image version plus proof of a restart, either a changed version or a lower
          // uptime, so flashing the same version again can still be confirmed.
          if(last==expected && (last!=beforeVersion || rebooted)) { lock(firmwareSync){firmwarePercent=100;firmwarePhase="complete";firmwareMessage="Обновление завершено. Установлена версия "+last+". Связь восстановлена. Можно продолжить настройку или выключить питание и перевести модуль в Run.";} return; }
        } catch(IOException){} catch(KeyNotFoundException){} }
        Thread.Sleep(1500);
      }
      // Names the last version seen when the device answered, otherwise reports that it never came
      // back within 90 seconds.
      throw new IOException(last!=""?"Установка не подтверждена: модуль сообщает версию "+last+", ожидалась "+expected+". Проверьте устройство.":"За 90 секунд связь после обновления не восстановилась. Не запускайте передачу повторно: проверьте индикацию и версию устройства.");
    }
    /// <summary>
    /// A cancel needs POST; a GET reports progress or probes support; a POST validates the image,
    /// takes deviceGate and starts the upload in the background.
    /// </summary>
    async Task<ApiResult> FirmwareApi(IDeviceTransport active,int revision,string method,string path,byte[] image) {
      var serial=active as SerialTransport; if(serial==null) return Failure(400,"Обновление недоступно без реального модуля.");
      // Cancel only acts while an upload for this connection is still sending; otherwise it does
      // nothing and still answers ok.
      if(path.EndsWith("/cancel",StringComparison.Ordinal)) { if(method!="POST") return Failure(405,"Метод не поддерживается."); lock(firmwareSync) if(firmwareRunning && firmwareRevision==revision && firmwarePhase=="uploading") firmwareCancel.Cancel(); return new ApiResult(200,new{status="ok"}); }
      // Once an upload for this revision has run, its last phase, including complete or error, is
      // reported until the next upload replaces it.
      if(method=="GET") { lock(firmwareSync) if(firmwareRevision==revision && firmwarePhase!="idle") return new ApiResult(200,new{status="ok",phase=firmwarePhase,progress=firmwarePercent,message=firmwareMessage,supported=true});
        // The probe never waits for the gate; when another operation holds it, the page is told to
        // wait and poll again.
        if(!deviceGate.Wait(0)) return new ApiResult(200,new{status="ok",phase="waiting",progress=0,supported=false,message="Подключение к модулю…"});
        try{ bool supported=await Task.Run(() => serial.FirmwareSupported()).ConfigureAwait(false); return new ApiResult(200,new{status="ok",phase="idle",progress=0,supported,message=supported?"":"Первое обновление для поддержки RS-485 выполните через Ethernet или программатор."}); }
        catch(Exception ex){ return new ApiResult(200,new{status="error",phase="probe_error",progress=0,supported=false,message="Не удалось проверить поддержку обновления: "+ex.Message}); }
        finally{ deviceGate.Release(); } }
      if(method!="POST") return Failure(405,"Метод не поддерживается.");
      // The image is checked against the device type before the gate is taken, so a bad file is
      // refused without waiting.
      try { SerialTransport.ValidateFirmware(image,serial.DeviceType); } catch(Exception ex){ return Failure(400,ex.Message); }
      // Waits at most five seconds for other device work to finish.
      if(!await deviceGate.WaitAsync(5000,serverLifetime.Token).ConfigureAwait(false)) return Failure(409,"Предыдущая операция ещё выполняется. Дождитесь её завершения.");
      // The gate was acquired, so it must be released on this path before returning.
      if(!IsCurrent(active,revision)) { deviceGate.Release(); return Failure(409,"Подключение изменилось. Откройте страницу заново."); }
      var cancel=new CancellationTokenSource();
      // Setting the state before the task starts means a GET arriving right after the 202 already
      // sees the uploading phase.
      lock(firmwareSync) { firmwareRunning=true; firmwareRevision=revision; firmwarePhase="uploading"; firmwarePercent=0; firmwareMessage="Подготовка…"; firmwareCancel=cancel; }
      // The task owns the gate and the cancel source from here on and releases both in its
      // finally, whether it ends in success, error or cancellation.
      Task.Run(() => { string beforeVersion=null; object beforeUptime=null; Stopwatch elapsed=null;
        try {
          var beforeInfo = ReadFirmwareIdentity(serial); beforeVersion=IdentityVersion(beforeInfo);
          // Without uptime a restart to the same version could not be told from no restart, so the
          // upload is refused before anything is sent.
          if(!beforeInfo.TryGetValue("uptime",out beforeUptime)) throw new IOException("Модуль не сообщил время работы: невозможно подтвердить перезагрузку после обновления.");
          // elapsed starts right after the uptime is read so WaitForFirmware can estimate the
          // uptime the device would have without a restart.
          double before = Convert.ToDouble(beforeUptime); elapsed=Stopwatch.StartNew();
          // Shown progress never reaches 100 before confirmation: 97 shows as 97 with phase
          // verifying, 100 as 98 with phase restarting. Throwing from the callback stops the
          // upload when the connection changes.
          serial.UploadFirmware(image,(percent,message) => { if(!IsCurrent(active,revision)) throw new IOException("Подключение изменилось. Обновление прервано."); lock(firmwareSync){ firmwarePercent=percent>=100?98:percent; firmwareMessage=message; firmwarePhase=percent>=100?"restarting":percent>=96?"verifying":"uploading"; } },cancel.Token);
          WaitForFirmware(serial,active,revision,image,beforeVersion,before,elapsed);
        } catch(Exception ex) { lock(firmwareSync){ firmwarePhase="error"; firmwareMessage=ex is OperationCanceledException?"Передача отменена. Повторите обновление с начала.":ex.Message; } }
        finally { lock(firmwareSync){ firmwareRunning=false; firmwareCancel=null; } cancel.Dispose(); deviceGate.Release(); }
      });
      // 202 means only that the upload started; its result is read by polling GET.
      return new ApiResult(202,new{status="ok",phase="uploading"});
    }
    /// <summary>
    /// A new serializer per call, allowing strings up to ConfigurationMax and nesting 64 levels
    /// deep.
    /// </summary>
    static JavaScriptSerializer Json(){ return new JavaScriptSerializer{MaxJsonLength=ConfigurationMax,RecursionLimit=64}; }
    static ApiResult Failure(int code,string text){ return new ApiResult(code,new{status="error",message=text}); }
    sealed class ConfigFailure : Exception { public readonly int Code; public ConfigFailure(int code,string text):base(text){Code=code;} }
    sealed class PlannedWrite { public string Path,Body; }
    /// <summary>
    /// Allows 17 paths: network, security, mbtcp/0–4, serial/0–4 and serial/0–4/poll-table,
    /// matching the section limit in WriteConfiguration.
    /// </summary>
    static bool ConfigPath(string path){ return path=="/api/network" || path=="/api/security" || Regex.IsMatch(path,"^/api/(mbtcp/[0-4]|serial/[0-4](/poll-table)?)$"); }
    static bool IsIpv4(object value){ string text=value as string; if(text==null || !Regex.IsMatch(text,"^(0|[1-9][0-9]{0,2})(\\.(0|[1-9][0-9]{0,2})){3}$")) return false; foreach(string part in text.Split('.')){int number; if(!int.TryParse(part,out number) || number>255) return false;} return true; }
    /// <summary>
    /// An absent key passes; a present one must be a bool or the integer 0 or 1.
    /// </summary>
    static void CheckFlag(Dictionary<string,object> data,string key){ object value; if(data.TryGetValue(key,out value) && !(value is bool) && !(value is int && ((int)value==0 || (int)value==1))) throw new ConfigFailure(400,"Поле «"+key+"» должно быть 0 или 1."); }
    /// <summary>
    /// An absent list passes; a present one must be a list of at most maximum strings, each a valid
    /// IPv4 address.
    /// </summary>
    static void CheckIpList(Dictionary<string,object> data,string key,int maximum){ object value; if(!data.TryGetValue(key,out value)) return; var list=value as System.Collections.IList; if(list==null || list.Count>maximum) throw new ConfigFailure(400,"Некорректный список «"+key+"» (максимум "+maximum+")."); foreach(object item in list) if(!IsIpv4(item)) throw new ConfigFailure(400,"Неверный IPv4-адрес в списке «"+key+"».");
    }
    static void ValidateSettings(string path,Dictionary<string,object> data){ if(data.ContainsKey("status")) throw new ConfigFailure(400,"Вместо настроек получен служебный ответ. Повторите экспорт с устройства."); object value; if(path=="/api/network"){ foreach(string key in new[]{"ip","subnet","gateway"}) if(data.TryGetValue(key,out value) && !IsIpv4(value)) throw new ConfigFailure(400,"Неверный IPv4-адрес в поле «"+key+"»."); if(data.TryGetValue("subnet",out value)){ uint mask=0; foreach(string part in ((string)value).Split('.')) mask=(mask<<8)|uint.Parse(part); if((~mask & (~mask + 1U))!=0) throw new ConfigFailure(400,"Маска подсети должна содержать непрерывную последовательность единиц."); } CheckFlag(data,"dhcp"); if(data.TryGetValue("hostname",out value) && (!(value is string) || !Regex.IsMatch((string)value,"^$|^[A-Za-z0-9]([A-Za-z0-9-]{0,29}[A-Za-z0-9])?$"))) throw new ConfigFailure(400,"Hostname: до 31 латинской буквы, цифры или дефиса; без дефиса по краям.");
      } else if(path=="/api/security") { foreach(string key in new[]{"http_auth_enabled","web_access_mode","ip_whitelist_enabled"}) CheckFlag(data,key); foreach(string key in new[]{"admin_user","admin_pass","user_user","user_pass","viewer_user","viewer_pass"}) if(data.TryGetValue(key,out value) && (!(value is string) || ((string)value).IndexOf('\0')>=0 || Utf8.GetByteCount((string)value)>15)) throw new ConfigFailure(400,"Поле «"+key+"»: не более 15 байт UTF-8, без нулевого символа. Настройки не отправлены."); CheckIpList(data,"ip_whitelist",16);
      } else if(Regex.IsMatch(path,"^/api/serial/[0-4]$")) CheckIpList(data,"ip_filter",8);
    }
    /// <summary>
    /// Turns a changed connection into OperationCanceledException, which DeviceApi answers with
    /// 503.
    /// </summary>
    void RequireCurrent(IDeviceTransport active,int revision){ if(!IsCurrent(active,revision)) throw new OperationCanceledException(); }
    /// <summary>
    /// Checks the connection before and after the request, then requires a JSON object: a status of
    /// "error" throws with the device message, and a POST must answer with status "ok" to count as
    /// done.
    /// </summary>
    Dictionary<string,object> DeviceJson(IDeviceTransport active,int revision,string method,string path,string body=null){ RequireCurrent(active,revision); string raw=active.Request(method,path,body); RequireCurrent(active,revision); var data=Json().Deserialize<Dictionary<string,object>>(raw); if(data==null) throw new IOException("Модуль вернул пустой ответ."); object status; if(data.TryGetValue("status",out status) && Convert.ToString(status)=="error"){ object message; data.TryGetValue("message",out message); throw new IOException(path+": "+(message??"Раздел отклонён модулем.")); } if(method=="POST"){ if(!data.TryGetValue("status",out status) || Convert.ToString(status)!="ok") throw new IOException(path+": нет подтверждения выполнения команды."); } return data; }
    /// <summary>
    /// Sorts object keys ordinally and recurses into lists, so the same settings in a different key
    /// order give the same text: {"b":1,"a":[2]} becomes {"a":[2],"b":1}.
    /// </summary>
    static string Canonical(object value){ var dictionary=value as System.Collections.Generic.IDictionary<string,object>; if(dictionary!=null){ var keys=new System.Collections.Generic.List<string>(dictionary.Keys); keys.Sort(StringComparer.Ordinal); List<string> parts=new System.Collections.Generic.List<string>(); foreach(string key in keys) parts.Add(Json().Serialize(key)+":"+Canonical(dictionary[key])); return "{"+string.Join(",",parts.ToArray())+"}"; } var rows=value as System.Collections.IEnumerable; if(value!=null && !(value is string) && rows!=null){ List<string> parts=new System.Collections.Generic.List<string>(); foreach(object item in rows) parts.Add(Canonical(item)); return "["+string.Join(",",parts.ToArray())+"]"; } return Json().Serialize(value); }
    /// <summary>
    /// Reads all 17 sections in a fixed order; a missing required key, a failed validation or a
    /// poll table without an entries list aborts the whole read.
    /// </summary>
    Dictionary<string,object> ReadConfiguration(IDeviceTransport active,int revision) { var result=new Dictionary<string,object>(StringComparer.Ordinal); var paths=new System.Collections.Generic.List<string>{"/api/network","/api/security"}; for(int port=0;port<5;port++){paths.Add("/api/mbtcp/"+port);paths.Add("/api/serial/"+port);paths.Add("/api/serial/"+port+"/poll-table");} foreach(string path in paths){ var data=DeviceJson(active,revision,"GET",path); string[] required=path=="/api/network"?new[]{"ip","subnet","gateway","dhcp","mac","hostname"}:path=="/api/security"?new[]{"http_auth_enabled","web_access_mode","admin_user","user_user","viewer_user","ip_whitelist_enabled","ip_whitelist"}:path.EndsWith("/poll-table")?new[]{"entries"}:path.StartsWith("/api/mbtcp/")?new[]{"tcp_port","timeout","max_connections"}:new[]{"enabled","mode","baudrate","databits","parity","stopbits","master_curtx_offset"}; foreach(string key in required) if(!data.ContainsKey(key)) throw new IOException("Не удалось полностью прочитать "+path+". Нажмите «Отменить изменения» для повторной загрузки."); ValidateSettings(path,data); if(path.EndsWith("/poll-table") && !(data["entries"] is System.Collections.IList)) throw new IOException("Некорректный ответ таблицы опроса "+path+".");
        result[path]=data; } return result; }
    /// <summary>
    /// The revision goes up only when an earlier fingerprint exists and differs: at revision 3 with
    /// fingerprint A, reading B gives 4. After InvalidateConfiguration cleared the fingerprint, the
    /// next read just records it.
    /// </summary>
    object Snapshot(IDeviceTransport active,int revision) { var settings=ReadConfiguration(active,revision); string fingerprint; using(var sha=SHA256.Create()) fingerprint=Convert.ToBase64String(sha.ComputeHash(Utf8.GetBytes(Canonical(settings)))); lock(transportSync){ RequireCurrent(active,revision); if(configFingerprint!=null && configFingerprint!=fingerprint) configRevision++; configFingerprint=fingerprint; return new{revision=configRevision,sections=settings}; } }
    /// <summary>
    /// Compares with the revision the page last received in X-MBGW-Config; any change in between
    /// gives 409.
    /// </summary>
    void CheckConfigRevision(int expected){ lock(transportSync) if(expected!=configRevision) throw new ConfigFailure(409,"Настройки изменились в другой вкладке или на устройстве. Нажмите «Отменить изменения», загрузите актуальные данные и повторите правки."); }
    /// <summary>
    /// Used before writes so that every page holding the old revision must reload before writing
    /// again.
    /// </summary>
    void InvalidateConfiguration(){ lock(transportSync){ configRevision++; configFingerprint=null; } }
    /// <summary>
    /// Arranges the serial and Modbus TCP sections as arrays indexed by port 0–4, keeps only the
    /// entries list of each poll table, and stamps the export in round-trip UTC format.
    /// </summary>
    ApiResult ExportConfiguration(IDeviceTransport active,int revision){ var settings=ReadConfiguration(active,revision); var serial=new List<object>();var tcp=new List<object>();var table=new List<object>(); for(int i=0;i<5;i++){serial.Add(settings["/api/serial/"+i]);tcp.Add(settings["/api/mbtcp/"+i]);table.Add(((Dictionary<string,object>)settings["/api/serial/"+i+"/poll-table"])["entries"]);} return new ApiResult(200,new{status="ok",configuration=new{_meta=new{device="IXMEVIA-MBGW15-H7",serial_ports=5,exported=DateTime.UtcNow.ToString("o")},network=settings["/api/network"],security=settings["/api/security"],serial,mbtcp=tcp,poll_table=table}}); }
    /// <summary>
    /// Checks everything before writing: each section must be an allowed, unique path with an
    /// object body, at most 32768 bytes as sent, valid settings, and at most 17 sections. It then
    /// re-reads the device, so a change made since the page loaded raises the revision and fails
    /// the second check. Security is moved to the end, the revision is invalidated, each section is
    /// posted and save_config confirms it. A write failure returns 502 with the count of accepted
    /// sections; a changed connection is rethrown so DeviceApi answers 503.
    /// </summary>
    ApiResult WriteConfiguration(IDeviceTransport active,int revision,string body) { Dictionary<string,object> payload; try{payload=Json().Deserialize<Dictionary<string,object>>(body);}catch(ArgumentException){return Failure(400,"Некорректный набор настроек.");}catch(InvalidOperationException){return Failure(400,"Некорректный набор настроек.");} object expectedValue,listValue; int expected; if(payload==null || !payload.TryGetValue("revision",out expectedValue) || !int.TryParse(Convert.ToString(expectedValue),out expected) || !payload.TryGetValue("requests",out listValue) || !(listValue is object[])&&!(listValue is System.Collections.ArrayList)) return Failure(400,"Не указаны версия и разделы настроек."); var planned=new List<PlannedWrite>(); var seen=new HashSet<string>(StringComparer.Ordinal); foreach(object item in (System.Collections.IEnumerable)listValue) { var entry=item as Dictionary<string,object>; object pathValue,dataValue; if(entry==null || !entry.TryGetValue("path",out pathValue) || !(pathValue is string) || !ConfigPath((string)pathValue) || !entry.TryGetValue("data",out dataValue) || !(dataValue is Dictionary<string,object>)) return Failure(400,"Недопустимый раздел настроек."); string path=(string)pathValue; if(!seen.Add(path)) return Failure(400,"Раздел настроек указан повторно."); string text=Json().Serialize(dataValue); if(Utf8.GetByteCount("POST\n"+path+"\n"+text)>Protocol.RequestMax) return Failure(400,"Раздел превышает допустимый размер 32 КБ."); ValidateSettings(path,(Dictionary<string,object>)dataValue); planned.Add(new PlannedWrite{Path=path,Body=text}); if(planned.Count>17) return Failure(400,"Слишком много разделов настроек."); } if(planned.Count==0) return Failure(400,"Нет настроек для сохранения."); CheckConfigRevision(expected); lock(transportSync) if(configFingerprint==null) throw new ConfigFailure(409,"Сначала загрузите настройки кнопкой «Отменить изменения»."); Snapshot(active,revision); CheckConfigRevision(expected); var security=planned.Find(item=>item.Path=="/api/security"); if(security!=null) { planned.Remove(security); planned.Add(security); } InvalidateConfiguration(); int written=0; try { foreach(PlannedWrite item in planned) { DeviceJson(active,revision,"POST",item.Path,item.Body); written++; } DeviceJson(active,revision,"POST","/api/save_config"); } catch(Exception ex) { if(ex is OperationCanceledException) throw; return new ApiResult(502,new{status="error",message="Сохранение во Flash не подтверждено. "+ex.Message+" Часть параметров могла измениться в рабочей памяти. Чтобы вернуть сохранённые настройки, перезагрузите модуль без сохранения. После восстановления связи загрузите данные заново.",accepted_sections=written,save_confirmed=false}); } object snapshot=null; try{snapshot=Snapshot(active,revision);}catch(Exception ex){if(ex is OperationCanceledException) throw;} int currentConfig; lock(transportSync)currentConfig=configRevision; return new ApiResult(200,new{status="ok",revision=currentConfig,snapshot,demo}); }
    /// <summary>
    /// Throws 400 when the named part is missing or is not a JSON object.
    /// </summary>
    static Dictionary<string,object> BcSection(Dictionary<string,object> root,string name) { object value; Dictionary<string,object> section=root.TryGetValue(name,out value)?value as Dictionary<string,object>:null; if(section==null) throw new ConfigFailure(400,"Отсутствует раздел BCMBUS «"+name+"»."); return section; }
    /// <summary>
    /// Accepts numbers or numeric strings within the range and writes the parsed integer back into
    /// the section, so the payload sent later holds numbers.
    /// </summary>
    static int BcNumber(Dictionary<string,object> section,string key,int minimum,int maximum) { object value; int number; if(!section.TryGetValue(key,out value) || !int.TryParse(Convert.ToString(value),out number) || number<minimum || number>maximum) throw new ConfigFailure(400,"Недопустимое значение BCMBUS «"+key+"»."); section[key]=number; return number; }
    /// <summary>
    /// Addresses are arrays of four integers from 0 to 255, combined as in ValidateSettings so the
    /// subnet must be contiguous ones. The baud rate must be one of the listed values, and the
    /// whitelist and admin user must be present.
    /// </summary>
    static void ValidateBcmbus(Dictionary<string,object> root) { Dictionary<string,object> network=BcSection(root,"network"),io=BcSection(root,"io"),security=BcSection(root,"security"),rtu=BcSection(root,"rtu"),modbus=BcSection(root,"modbus"); BcNumber(network,"ip_method",0,2); foreach(string key in new[]{"ip","subnet","gateway"}) { object value; System.Collections.IList parts=network.TryGetValue(key,out value)?value as System.Collections.IList:null; if(parts==null || parts.Count!=4) throw new ConfigFailure(400,"Некорректный адрес «"+key+"»."); uint number=0; foreach(object part in parts) { if(!(part is int) || (int)part<0 || (int)part>255) throw new ConfigFailure(400,"Некорректный адрес «"+key+"»."); number=(number<<8)|(uint)(int)part; } if(key=="subnet" && (~number & (~number+1U))!=0) throw new ConfigFailure(400,"Некорректная маска подсети."); } object name; if(network.TryGetValue("hostname",out name) && (!(name is string) || !Regex.IsMatch((string)name,"^$|^[A-Za-z0-9]([A-Za-z0-9-]{0,29}[A-Za-z0-9])?$"))) throw new ConfigFailure(400,"Hostname: до 31 латинской буквы, цифры или дефиса."); BcNumber(io,"io_timeout_enabled",0,1); BcNumber(io,"source_type",1,2); BcNumber(io,"timeout_ms",1,int.MaxValue); BcNumber(security,"auth_enabled",0,1); BcNumber(security,"wl_enabled",0,1); CheckIpList(security,"wl",16); if(!security.ContainsKey("wl")) throw new ConfigFailure(400,"Не загружен список разрешённых IP-адресов."); foreach(string key in new[]{"admin_user","admin_pass"}) { object text; if(security.TryGetValue(key,out text) && (!(text is string) || Utf8.GetByteCount((string)text)>15 || Regex.IsMatch((string)text,"[\\x00-\\x1f\"\\\\]"))) throw new ConfigFailure(400,"Поле «"+key+"»: до 15 байт, без кавычек, обратной косой черты и управляющих символов."); } if(!security.ContainsKey("admin_user")) throw new ConfigFailure(400,"Не загружено имя администратора."); int baud=BcNumber(rtu,"baudRate",2400,115200); if(Array.IndexOf(new[]{2400,4800,9600,19200,38400,57600,115200},baud)<0) throw new ConfigFailure(400,"Недопустимая скорость RS-485."); BcNumber(rtu,"parity",0,2); BcNumber(rtu,"stopBits",1,2); BcNumber(modbus,"port",1,65535); BcNumber(modbus,"timeout",1000,60000); BcNumber(modbus,"max_connections",1,5); }
    /// <summary>
    /// Works on a deep copy made by serializing and parsing, and drops the modbus num_connections
    /// and clients fields so that changes in them alone do not change the fingerprint.
    /// </summary>
    static string BcFingerprint(Dictionary<string,object> data) { Dictionary<string,object> copy=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(data)); Dictionary<string,object> modbus=BcSection(copy,"modbus"); foreach(string key in new[]{"num_connections","clients"}) modbus.Remove(key); using(var sha=SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Utf8.GetBytes(Canonical(copy)))); }
    /// <summary>
    /// Copies only the listed fields of the five groups, leaving out fields absent from the input,
    /// and sends ip_method as a string.
    /// </summary>
    static Dictionary<string,object> BcWritable(Dictionary<string,object> settings) { Dictionary<string,object> result=new Dictionary<string,object>(); string[][] groups={new[]{"network","hostname","ip_method","ip","subnet","gateway"},new[]{"io","io_timeout_enabled","source_type","timeout_ms"},new[]{"security","admin_user","admin_pass","auth_enabled","wl_enabled","wl"},new[]{"rtu","baudRate","parity","stopBits"},new[]{"modbus","port","timeout","max_connections"}}; foreach(string[] group in groups) { Dictionary<string,object> source=BcSection(settings,group[0]),part=new Dictionary<string,object>(); for(int i=1;i<group.Length;i++) if(source.ContainsKey(group[i])) part[group[i]]=source[group[i]]; result[group[0]]=part; } BcSection(result,"network")["ip_method"]=Convert.ToString(BcSection(result,"network")["ip_method"]); return result; }
    /// <summary>
    /// Lets through only listed endpoints, such as io_json/0 to io_json/99 or table/ followed by up
    /// to 31 word characters. Every POST needs an X-MBGW-Config value and a loaded fingerprint.
    /// write_config also validates the payload, compares the device's current settings with the
    /// fingerprint, and refuses serial line changes when rtu reports locked.
    /// </summary>
    ApiResult BcmbusApi(IDeviceTransport active,int revision,string method,string path,string body,string requestedConfig) { if(!path.StartsWith("/api/bcmbus/",StringComparison.Ordinal)) return Failure(400,"Подключён BCMBUS. Откройте его настройки кнопкой в приложении."); string endpoint=path.Substring("/api/bcmbus/".Length); if(!((method=="GET" && (endpoint=="auth_status" || endpoint=="read_config" || endpoint=="devices_json" || Regex.IsMatch(endpoint,"^(io_json/[0-9]{1,2}|(config_)?table/[A-Za-z0-9_]{1,31})$"))) || (method=="POST" && (endpoint=="write_config" || endpoint=="modules_ref_save" || endpoint=="device_reset" || endpoint=="factory_reset")))) return Failure(400,"Операция недоступна через RS-485."); if(method=="POST") { int expected; if(!int.TryParse(requestedConfig,out expected) || configFingerprint==null) return Failure(409,"Сначала загрузите настройки устройства."); CheckConfigRevision(expected); if(endpoint=="write_config") { Dictionary<string,object> payload; try{payload=Json().Deserialize<Dictionary<string,object>>(body);}catch(Exception){return Failure(400,"Некорректный файл настроек BCMBUS.");} if(payload==null) return Failure(400,"Пустые настройки BCMBUS."); ValidateBcmbus(payload); Dictionary<string,object> current=Json().Deserialize<Dictionary<string,object>>(active.Request("GET","/api/bcmbus/read_config",null)); RequireCurrent(active,revision); if(current==null || BcFingerprint(current)!=configFingerprint) { InvalidateConfiguration(); return Failure(409,"Настройки изменились на устройстве. Загрузите их заново."); } Dictionary<string,object> rtu=BcSection(current,"rtu"); object locked; if(rtu.TryGetValue("locked",out locked) && (Convert.ToString(locked)=="1" || locked is bool && (bool)locked)) { foreach(string key in new[]{"baudRate","parity","stopBits"}) if(Convert.ToString(BcSection(payload,"rtu")[key])!=Convert.ToString(rtu[key])) return Failure(409,"Параметры RS-485 заданы переключателем CFG. Установите CFG = 0 при выключенном питании и загрузите настройки заново."); } body=Json().Serialize(BcWritable(payload)); } }
      string raw=active.Request(method,path,body); RequireCurrent(active,revision);
      // Table replies are passed on without being parsed.
      if(endpoint.StartsWith("table/",StringComparison.Ordinal) || endpoint.StartsWith("config_table/",StringComparison.Ordinal)) return new ApiResult(raw);
      // A reply with an error key, or one that parses to null, becomes 502.
      Dictionary<string,object> data=Json().Deserialize<Dictionary<string,object>>(raw); if(data==null || data.ContainsKey("error")) return Failure(502,"Модуль отклонил запрос BCMBUS.");
      // A read_config reply must contain every group and field that BcWritable would send, apart
      // from the password; its fingerprint then updates the revision as Snapshot does.
      if(endpoint=="read_config") { foreach(string[] group in new[]{new[]{"network","hostname","ip_method","ip","subnet","gateway"},new[]{"io","io_timeout_enabled","source_type","timeout_ms"},new[]{"security","admin_user","auth_enabled","wl_enabled","wl"},new[]{"rtu","baudRate","parity","stopBits"},new[]{"modbus","port","timeout","max_connections"}}) { Dictionary<string,object> section=BcSection(data,group[0]); for(int i=1;i<group.Length;i++) if(!section.ContainsKey(group[i])) return Failure(502,"Не удалось полностью прочитать настройки BCMBUS. Повторите загрузку."); } string fingerprint=BcFingerprint(data); lock(transportSync) { RequireCurrent(active,revision); if(configFingerprint!=null && configFingerprint!=fingerprint) configRevision++; configFingerprint=fingerprint; } }
      // A POST counts only with status or result equal to "OK" in capitals; success invalidates
      // the settings revision and may restart the service connection.
      if(method=="POST") { object status; bool ok=(data.TryGetValue("status",out status) && Convert.ToString(status)=="OK") || (data.TryGetValue("result",out status) && Convert.ToString(status)=="OK"); if(!ok) return Failure(502,"Выполнение команды BCMBUS не подтверждено. Загрузите настройки заново."); InvalidateConfiguration(); if(data.TryGetValue("service_reboot",out status) && status is bool && (bool)status) active.Reboot(); }
      return new ApiResult(raw); }
    /// <summary>
    /// All device calls run one at a time under deviceGate and on the thread pool, since transport
    /// requests block. Dispatch goes to BcmbusApi for Bcmbus transports, otherwise to the settings
    /// handlers or a plain pass-through.
    /// </summary>
    async Task<ApiResult> DeviceApi(IDeviceTransport active,int revision,string method,string path,string body,string requestedConfig){ await deviceGate.WaitAsync(serverLifetime.Token).ConfigureAwait(false); try { return await Task.Run(() => { try {
      RequireCurrent(active,revision);
      if(Bcmbus(active)) return BcmbusApi(active,revision,method,path,body,requestedConfig);
      if(path.StartsWith("/api/bcmbus/",StringComparison.Ordinal)) return Failure(400,"Подключён MBGW15. Откройте его настройки кнопкой в приложении.");
      if(path=="/api/desktop/config-snapshot" && method=="GET") return new ApiResult(200,new{status="ok",snapshot=Snapshot(active,revision)});
      if(path=="/api/desktop/config-export" && method=="GET") return ExportConfiguration(active,revision);
      if(path=="/api/desktop/config" && method=="POST") return WriteConfiguration(active,revision,body);
      bool local=path.StartsWith("/api/auth/",StringComparison.Ordinal);
      // Section writes and save_config must go through WriteConfiguration; other POSTs outside
      // /api/auth/ need the current settings revision and invalidate it before sending.
      if(method=="POST" && !local) { if(ConfigPath(path) || path=="/api/save_config") return Failure(409,"Сохраняйте настройки кнопкой «Сохранить настройки» или через импорт. Отдельные записи из вкладок запрещены."); int expected; if(!int.TryParse(requestedConfig,out expected)) return Failure(409,"Обновите данные страницы перед выполнением команды."); CheckConfigRevision(expected); InvalidateConfiguration(); }
      string raw=active.Request(method,path,body);
      RequireCurrent(active,revision);
      var data=Json().Deserialize<Dictionary<string,object>>(raw);
      object restart;
      // A true service_reboot in the reply makes the transport reboot before the connection is
      // checked again.
      if(data!=null && data.TryGetValue("service_reboot",out restart) && restart is bool && (bool)restart) active.Reboot();
      RequireCurrent(active,revision);
      // Passes the raw device reply on with status 200 when the connection is unchanged.
      return new ApiResult(raw);
    } catch(ConfigFailure error) { return Failure(error.Code,error.Message); } catch(OperationCanceledException) { return Failure(503,"Подключение изменилось. Подключитесь к модулю заново."); } catch(Exception ex){ if(IsCurrent(active,revision)) log(ex.Message); return Failure(502,ex.Message); } }).ConfigureAwait(false); }
    finally { deviceGate.Release(); } }
}
}
