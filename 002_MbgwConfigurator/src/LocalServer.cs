/*
 * Hosts the settings pages and their API on a free loopback port. The constructor unpacks the
 * embedded web.zip into memory, patches the firmware page and starts AcceptLoop. Serve reads one
 * HTTP/1.1 request per connection within time and size limits, checks Host and Origin and, for
 * /api/ paths, the session token, then serves a file or hands off to DeviceApi or FirmwareApi.
 * connectionRevision and configRevision, guarded by transportSync, let every stage detect a
 * replaced transport or stale page data, and deviceGate lets only one device operation run at a
 * time. Every response closes the connection.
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
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MbgwConfigurator
{
    public sealed partial class LocalServer : System.IDisposable
    {
        /// <summary>
        /// Strict UTF-8 without a BOM: invalid byte sequences throw instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
        /// <summary>
        /// Authenticated is set once a request carries a valid session token. AcceptLoop evicts
        /// only clients that are not authenticated.
        /// </summary>
        sealed class ClientState{
            public TcpClient Client;public bool Authenticated;
        }
        /// <summary>
        /// Line and Body share one buffer, so body bytes that arrive together with the headers are
        /// not lost.
        /// </summary>
        sealed class RequestReader{
            readonly NetworkStream stream;byte[] buffer=new byte[4096];int offset,count;
            public RequestReader(NetworkStream stream){this.stream=stream;}
            /// <summary>
            /// Returns the text before LF and drops a trailing CR. It throws when the line reaches
            /// limit bytes, or EndOfStreamException when the peer closes first.
            /// </summary>
            public async Task<string> Line(int limit){
                using(var bytes=new MemoryStream()){
                    while(true){
                        if(offset==count){
                            count=await stream.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false);offset=0;
                            if(count==0)throw new EndOfStreamException();
                        }
                        byte value=buffer[offset++];
                        if(value==10)return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                        bytes.WriteByte(value);
                        if(bytes.Length>=limit)throw new IOException("Слишком длинный заголовок");
                    }
                }
            }
            /// <summary>
            /// Reads exactly size bytes, using buffered bytes first. A size of 0 returns an empty
            /// array without reading the stream.
            /// </summary>
            public async Task<byte[]> Body(int size){
                byte[] result=new byte[size];int done=0;
                while(done<size){
                    if(offset==count){count=await stream.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false);offset=0;if(count==0)throw new EndOfStreamException();}
                    int chunk=Math.Min(size-done,count-offset);Array.Copy(buffer,offset,result,done,chunk);offset+=chunk;done+=chunk;
                }return result;
            }
        }
        /// <summary>
        /// The first constructor serializes an object. The second passes a raw device JSON reply
        /// through unchanged with code 200.
        /// </summary>
        sealed class ApiResult{
            public int Code;public string Body;
            public ApiResult(int code,object value){Code=code;Body=Json().Serialize(value);}
            public ApiResult(string body){Code=200;Body=body;}
        }
        /// <summary>
        /// Carries the HTTP code to use; DeviceApi turns it into a Failure reply.
        /// </summary>
        sealed class ConfigFailure:Exception{
            public readonly int Code;
            public ConfigFailure(int code,string text):base(text){Code=code;}
        }
        sealed class PlannedWrite{public string Path,Body;}
        /// <summary>
        /// connectionRevision starts at 0 without a transport and at 1 with one, and rises on every
        /// SetTransport and on Dispose.
        /// </summary>
        IDeviceTransport transport;int connectionRevision;readonly bool demo;string connectionName;
        readonly TcpListener listener;readonly int requestReadTimeoutMs;volatile bool stopped;readonly Action<string> log;
        int firmwarePercent,firmwareRevision;CancellationTokenSource firmwareCancel;bool firmwareRunning;
        /// <summary>
        /// configFingerprint is null until a snapshot or read_config records one. configRevision
        /// starts at 1 and only increases.
        /// </summary>
        string configFingerprint;int configRevision=1;
        public string Origin{get;private set;}
        readonly object transportSync=new object();
        readonly Dictionary<string,byte[]> files=new Dictionary<string,byte[]>(StringComparer.Ordinal);
        readonly List<ClientState> clients=new List<ClientState>();
        readonly object clientsSync=new object();
        internal int PendingClientCount{get{lock(clientsSync)return clients.Count;}}
        static bool Bcmbus(IDeviceTransport value){SerialTransport serial=value as SerialTransport;return serial!=null&&serial.IsBcmbus;}
        /// <summary>
        /// The session token travels in the URL fragment, which browsers do not send to the server.
        /// The page path depends on the device type.
        /// </summary>
        public string StartUrl{get{lock(transportSync)return Origin+(Bcmbus(transport)?"/bcmbus/index.html":"/settings.html")+"#mbgw="+token;}}
        /// <summary>
        /// 32 random bytes written as 64 lowercase hex characters.
        /// </summary>
        readonly string token=CreateToken();
        readonly object firmwareSync=new object();
        string firmwarePhase="idle",firmwareMessage="";
        readonly SemaphoreSlim deviceGate=new SemaphoreSlim(1,1);
        readonly CancellationTokenSource serverLifetime=new CancellationTokenSource();

        /// <summary>
        /// Builds a new serializer on each call, with a length limit and a nesting depth of 64.
        /// </summary>
        static JavaScriptSerializer Json(){
            return new JavaScriptSerializer{MaxJsonLength=ConfigurationMax,RecursionLimit=64};
        }

        public LocalServer(IDeviceTransport transport,Action<string> log,bool demo=false,string connectionName="RS-485",int requestReadTimeoutMs=2000){
            // The read timeout must be between 50 and 10000 ms.
            if(requestReadTimeoutMs<50||requestReadTimeoutMs>10000)throw new ArgumentOutOfRangeException("requestReadTimeoutMs");
            this.requestReadTimeoutMs=requestReadTimeoutMs;
            this.transport=transport;connectionRevision=transport==null?0:1;this.log=log;this.demo=demo;this.connectionName=connectionName;
            using(var package=Assembly.GetExecutingAssembly().GetManifestResourceStream("web.zip")){
                if(package==null)throw new IOException("В приложении отсутствуют страницы настроек");
                using(var zip=new ZipArchive(package,ZipArchiveMode.Read)){
                    foreach(var entry in zip.Entries){
                        // Directory entries are skipped. Files are stored under "/" plus their
                        // archive path with forward slashes, which is the key form Serve looks up.
                        if(entry.FullName.EndsWith("/"))continue;
                        using(var input=entry.Open()){using(var output=new MemoryStream()){input.CopyTo(output);files["/"+entry.FullName.Replace('\\','/')]=output.ToArray();}}
                    }
                }
            }
            foreach(string name in new[]{"desktop-session.js","desktop-connection.js"}){
                // desktop-connection.js is served under the URL /local-service.js.
                using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){using(var output=new MemoryStream()){input.CopyTo(output);files[name=="desktop-session.js"?"/desktop-session.js":"/local-service.js"]=output.ToArray();}}
            }
            string firmwarePage=Utf8.GetString(files["/firmware.html"]);
            // Everything from the main-content marker onward is replaced with fixed markup. A
            // missing marker makes the constructor throw.
            int main=firmwarePage.IndexOf("<main class=\"main-content\">",StringComparison.Ordinal);
            if(main<0)throw new IOException("В странице обновления отсутствует основная область");
            files["/firmware.html"]=Utf8.GetBytes(firmwarePage.Substring(0,main)+@"<main class='main-content'>
    <div class='page-header'>
      <h1 class='page-title'>Обновление ПО</h1>
      <p class='page-subtitle'>Обновление прошивки MBGW15</p>
    </div>
    <div class='card' data-firmware-updater></div>
  </main>
</div>
<script src='/js/app.js'></script>
</body>
</html>");
            // Port 0 lets the system choose a free port. Origin is built from it and later
            // compared with the Host and Origin headers.
            listener=new TcpListener(IPAddress.Loopback,0);
            listener.ExclusiveAddressUse=true;
            listener.Start();
            Origin="http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(new Action(AcceptLoop));
        }
        static string CreateToken(){
            byte[] bytes=new byte[32];using(var generator=RandomNumberGenerator.Create())generator.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Raising both revisions and clearing the fingerprint makes in-flight operations and open
        /// pages detect the change. Calling this after Dispose throws.
        /// </summary>
        public void SetTransport(IDeviceTransport value,string name){
            lock(transportSync){
                if(stopped)throw new ObjectDisposedException("LocalServer");
                transport=value;connectionName=name;connectionRevision++;
                configRevision++;configFingerprint=null;
            }
        }
        bool IsCurrent(IDeviceTransport value,int revision){
            // Returns false after Dispose, because stopped is checked under the same lock.
            lock(transportSync)return !stopped&&ReferenceEquals(transport,value)&&connectionRevision==revision;
        }
        static void Unavailable(Stream stream){Reply(stream,503,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Нет связи с модулем. Подключитесь в программе MBGW15.\"}"),"");}
        /// <summary>
        /// Accepts one client at a time. Serve is async void, so the loop continues when Serve
        /// reaches its first await. With 32 clients open, the first unauthenticated one in the list
        /// is closed; if all are authenticated, the new client is closed instead.
        /// </summary>
        void AcceptLoop(){
            while(!stopped){
                try{
                    var state=new ClientState{Client=listener.AcceptTcpClient()};
                    lock(clientsSync){
                        if(stopped){state.Client.Close();continue;}
                        if(clients.Count>=32){
                            ClientState unauthenticated=clients.Find(delegate(ClientState item){return !item.Authenticated;});
                            if(unauthenticated==null){state.Client.Close();continue;}
                            clients.Remove(unauthenticated);unauthenticated.Client.Close();
                        }
                        clients.Add(state);
                    }
                    Serve(state);
                }catch(SocketException){if(!stopped)log("Локальный интерфейс недоступен");break;}catch(ObjectDisposedException){break;}
            }
        }
        static void Reply(Stream stream,int code,string type,byte[] body,string extra){
            string reason=code==200?"OK":code==303?"See Other":code==404?"Not Found":code==403?"Forbidden":code==409?"Conflict":code==502?"Bad Gateway":code==503?"Service Unavailable":"Bad Request";
            string head="HTTP/1.1 "+code+" "+reason+"\r\nContent-Type: "+type+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'self'; connect-src 'self'; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'\r\n"+extra+"\r\n";
            byte[] headers=Encoding.ASCII.GetBytes(head);stream.Write(headers,0,headers.Length);stream.Write(body,0,body.Length);
        }
        static string ContentType(string path){
            switch(Path.GetExtension(path)){case ".html":return "text/html; charset=utf-8";case ".js":return "application/javascript; charset=utf-8";case ".css":return "text/css; charset=utf-8";case ".svg":return "image/svg+xml";case ".png":return "image/png";case ".ico":return "image/x-icon";default:return "application/octet-stream";}
        }
        /// <summary>
        /// XORs every character pair and checks the total at the end, so the time taken does not
        /// depend on where the first mismatch is. A different length returns false at once.
        /// </summary>
        static bool TokenMatches(string value,string expected){
            if(value==null||value.Length!=expected.Length)return false;
            int difference=0;for(int i=0;i<expected.Length;i++)difference|=value[i]^expected[i];return difference==0;
        }
        /// <summary>
        /// Handles exactly one request per connection. Any exception ends it silently, and the
        /// finally block always removes the client from the list.
        /// </summary>
        async void Serve(ClientState state){
            NetworkStream stream=null;string[] request=null;
            try{
                using(var client=state.Client){
                    stream=client.GetStream();client.SendTimeout=2000;
                    string expectedConnection=null,expectedConfig=null;
                    byte[] body=null;
                    // When the read timeout fires, the client is closed, which makes the pending
                    // read fail.
                    using(var cancel=new CancellationTokenSource(requestReadTimeoutMs))
                    using(cancel.Token.Register(delegate{client.Close();})){
                        var reader=new RequestReader(stream);
                        string first=await reader.Line(4096).ConfigureAwait(false);
                        request=first.Split(' ');
                        // Only GET and POST with three request-line parts and a path starting with
                        // a single slash are accepted.
                        if(request.Length!=3||(request[0]!="GET"&&request[0]!="POST")||!request[1].StartsWith("/")||request[1].StartsWith("//"))throw new IOException("Неверный запрос");
                        var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);int headerBytes=0;
                        while(true){
                            string line=await reader.Line(8192).ConfigureAwait(false);
                            // headerBytes counts characters without CRLF and is capped at 16384 in
                            // total. A repeated header name is rejected.
                            headerBytes+=line.Length;if(headerBytes>16384)throw new IOException("Слишком большой заголовок");
                            if(line=="")break;
                            int separator=line.IndexOf(':');if(separator<=0)throw new IOException("Неверный заголовок");
                            string name=line.Substring(0,separator);if(headers.ContainsKey(name))throw new IOException("Повторный заголовок");
                            headers[name]=line.Substring(separator+1).Trim();
                        }
                        string host;
                        // Host must equal Origin without its scheme. An Origin header, when
                        // present, must match exactly; a request without Origin passes.
                        bool trustedRequest=headers.TryGetValue("Host",out host)&&"http://"+host==Origin;
                        string origin;
                        if(headers.TryGetValue("Origin",out origin)&&origin!=Origin)trustedRequest=false;
                        if(!trustedRequest){Reply(stream,403,"text/plain",new byte[0],"");return;}
                        bool api=request[1].StartsWith("/api/",StringComparison.Ordinal);
                        if(api){
                            string session;
                            if(!headers.TryGetValue("X-MBGW-Session",out session)||!TokenMatches(session,token)){
                                Reply(stream,403,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Откройте настройки кнопкой в приложении MBGW15.\"}"),"");
                                return;
                            }
                        }
                        if(api)lock(clientsSync)state.Authenticated=true;
                        headers.TryGetValue("X-MBGW-Connection",out expectedConnection);
                        headers.TryGetValue("X-MBGW-Config",out expectedConfig);
                        // Chunked bodies are rejected. The body comes only from Content-Length,
                        // and a missing Content-Length means an empty body.
                        if(headers.ContainsKey("Transfer-Encoding"))throw new IOException("Неподдерживаемый способ передачи");
                        int length=0;
                        // Body limits are 786432 bytes for a firmware POST, ConfigurationMax for a
                        // config POST, and 32768 bytes for everything else.
                        int maximumBody=request[0]=="POST"&&request[1]=="/api/desktop/firmware"?786432:request[0]=="POST"&&request[1]=="/api/desktop/config"?ConfigurationMax:32768;
                        if(headers.ContainsKey("Content-Length")&&(!int.TryParse(headers["Content-Length"],out length)||length<0||length>maximumBody))throw new IOException("Недопустимый размер запроса");
                        body=await reader.Body(length).ConfigureAwait(false);
                        // Catches a timeout that fired while the last read was finishing.
                        if(cancel.IsCancellationRequested)return;
                    }
                    if(stopped)return;
                    // Connection details are returned without a device or a revision header, so a
                    // page can learn the revision it must send.
                    if(request[0]=="GET"&&request[1]=="/api/desktop"){
                        string description;
                        lock(transportSync)description=new JavaScriptSerializer().Serialize(new{demo=demo,connected=transport!=null,revision=connectionRevision,config_revision=configRevision,connection=connectionName,
                            model=Bcmbus(transport)?"BCMBUS":"MBGW15",transport="RS-485",service_baudrate=115200});
                        Reply(stream,200,"application/json; charset=utf-8",Utf8.GetBytes(description),"");return;
                    }
                    if(request[1].StartsWith("/api/",StringComparison.Ordinal)){
                        IDeviceTransport active;int revision;
                        lock(transportSync){active=transport;revision=connectionRevision;}
                        if(active==null){Unavailable(stream);return;}
                        int requestedRevision;
                        // X-MBGW-Connection must equal the current connectionRevision, or the
                        // request gets a 409.
                        if(!int.TryParse(expectedConnection,out requestedRevision)||requestedRevision!=revision){
                            Reply(stream,409,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Подключение изменилось. Обновите данные страницы.\"}"),"");
                            return;
                        }
                        if(request[1]=="/api/desktop/firmware"||request[1]=="/api/desktop/firmware/cancel"){
                            ApiResult firmwareResult=await FirmwareApi(active,revision,request[0],request[1],body).ConfigureAwait(false);
                            Reply(stream,firmwareResult.Code,"application/json; charset=utf-8",Utf8.GetBytes(firmwareResult.Body),"");
                            return;
                        }
                        // The body is decoded as strict UTF-8. Invalid bytes throw here, and the
                        // catch blocks below end the connection without a reply.
                        ApiResult result=await DeviceApi(active,revision,request[0],request[1],Utf8.GetString(body),expectedConfig).ConfigureAwait(false);
                        if(stopped)return;
                        // A result from a transport that has since been replaced is dropped. A
                        // config save gets its own 503 text saying the Flash write was not
                        // confirmed.
                        if(!IsCurrent(active,revision)){
                            if(request[0]=="POST"&&request[1]=="/api/desktop/config")
                                Reply(stream,503,"application/json; charset=utf-8",Utf8.GetBytes("{\"status\":\"error\",\"message\":\"Связь изменилась во время сохранения. Сохранение во Flash не подтверждено. Часть параметров могла измениться в рабочей памяти прежнего модуля. После восстановления связи загрузите настройки заново.\"}"),"");
                            else Unavailable(stream);
                            return;
                        }
                        int resultRevision;
                        lock(transportSync)resultRevision=configRevision;
                        // Every API reply carries the current config revision in X-MBGW-Config.
                        Reply(stream,result.Code,"application/json; charset=utf-8",Utf8.GetBytes(result.Body),"X-MBGW-Config: "+resultRevision+"\r\n");return;
                    }
                    // The query string is removed and "/" maps to /index.html. Only GET requests
                    // for stored files are served.
                    string routePath=request[1].Split('?')[0];
                    string file=routePath=="/"?"/index.html":routePath;byte[] data;
                    if(request[0]!="GET"||!files.TryGetValue(file,out data)){Reply(stream,404,"text/plain",new byte[0],"");return;}
                    if(file=="/bcmbus/index.html"){
                        string html=Utf8.GetString(data);int head=html.IndexOf("<head>",StringComparison.Ordinal);
                        // Scripts are inserted right after <head>, and only for the Bcmbus index
                        // page.
                        if(head>=0)html=html.Insert(head+6,"<script src='/desktop-firmware.js'></script><script src='/bcmbus/desktop.js'></script>");
                        data=Utf8.GetBytes(html);
                    }else if(file.EndsWith(".html",StringComparison.Ordinal)){
                        // Other HTML pages get two scripts at the start of the head and a deferred
                        // script just before it closes.
                        string page=Utf8.GetString(data)
                            .Replace("<head>","<head><script src='/desktop-firmware.js'></script><script src='/desktop-session.js'></script>")
                            .Replace("</head>","<script src='/local-service.js' defer></script></head>");
                        data=Utf8.GetBytes(page);
                    }
                    Reply(stream,200,ContentType(file),data,"");
                }
            }
            catch(IOException){}
            catch(SocketException){}
            catch(ObjectDisposedException){}
            catch(Exception){}
            finally{lock(clientsSync)clients.Remove(state);}
        }
        public void Dispose(){
            ClientState[] items;
            // Setting stopped and raising the revision first makes IsCurrent false for every
            // operation still running. After that, the lifetime token is cancelled, the listener
            // is stopped to end AcceptLoop, and open clients are closed.
            lock(transportSync){stopped=true;transport=null;connectionRevision++;}
            serverLifetime.Cancel();
            listener.Stop();lock(clientsSync){items=clients.ToArray();clients.Clear();}
            foreach(var item in items){try{item.Client.Close();}catch(SocketException){}catch(ObjectDisposedException){}}
        }
        /// <summary>
        /// Waits for deviceGate so only one device operation runs at a time, and runs the blocking
        /// transport calls on a pool thread. ConfigFailure becomes its own code, cancellation or a
        /// stale connection becomes a 503, and any other error becomes a 502, logged only while the
        /// connection is still current.
        /// </summary>
        async Task<ApiResult> DeviceApi(IDeviceTransport active,int revision,string method,string path,string body,string requestedConfig){
            await deviceGate.WaitAsync(serverLifetime.Token).ConfigureAwait(false);
            try{
                return await Task.Run(delegate{
                    try{
                        RequireCurrent(active,revision);
                        // Bcmbus devices go entirely through BcmbusApi; other devices reject
                        // /api/bcmbus/ paths.
                        if(Bcmbus(active))return BcmbusApi(active,revision,method,path,body,requestedConfig);
                        if(path.StartsWith("/api/bcmbus/",StringComparison.Ordinal))return Failure(400,"Подключён MBGW15. Откройте его настройки кнопкой в приложении.");
                        if(path=="/api/desktop/config-snapshot"&&method=="GET")return new ApiResult(200,new{status="ok",snapshot=Snapshot(active,revision)});
                        if(path=="/api/desktop/config-export"&&method=="GET")return ExportConfiguration(active,revision);
                        if(path=="/api/desktop/config"&&method=="POST")return WriteConfiguration(active,revision,body);
                        bool authenticationCommand=path.StartsWith("/api/auth/",StringComparison.Ordinal);
                        // Command POSTs other than /api/auth/ need the page's config revision and
                        // invalidate the loaded settings before they are sent. Direct section
                        // writes and save_config are refused, so changes go only through
                        // WriteConfiguration.
                        if(method=="POST"&&!authenticationCommand){
                            if(ConfigPath(path)||path=="/api/save_config")return Failure(409,"Сохраняйте настройки кнопкой «Сохранить настройки» или через импорт. Отдельные записи из вкладок запрещены.");
                            int expectedRevision;
                            if(!int.TryParse(requestedConfig,out expectedRevision))return Failure(409,"Обновите данные страницы перед выполнением команды.");
                            CheckConfigRevision(expectedRevision);InvalidateConfiguration();
                        }
                        string response=active.Request(method,path,body);RequireCurrent(active,revision);
                        var data=Json().Deserialize<Dictionary<string,object>>(response);
                        object reboot;
                        // A true service_reboot flag in the reply triggers Reboot on the
                        // transport, and the revision is checked again after it.
                        if(data!=null&&data.TryGetValue("service_reboot",out reboot)&&reboot is bool&&(bool)reboot)active.Reboot();
                        RequireCurrent(active,revision);
                        return new ApiResult(response);
                    }
                    catch(ConfigFailure bad){return Failure(bad.Code,bad.Message);}
                    catch(OperationCanceledException){return Failure(503,"Подключение изменилось. Подключитесь к модулю заново.");}
                    catch(Exception error){if(IsCurrent(active,revision))log(error.Message);return Failure(502,error.Message);}
                }).ConfigureAwait(false);
            }finally{deviceGate.Release();}
        }
    }
}
