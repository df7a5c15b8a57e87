/*
 * Reads, checks, fingerprints, exports and writes device settings for the local server, and sends
 * every device call through DeviceJson, which checks the connection revision before and after each
 * transport request. ReadConfiguration fetches all seventeen settings sections. Snapshot hashes
 * their canonical JSON into configFingerprint and raises configRevision when the device content
 * changed, so pages get a number for optimistic concurrency. WriteConfiguration needs a matching
 * revision and an earlier snapshot, re-reads the device to catch outside changes, posts each
 * section with security last, then asks the device to save and snapshots again. BcmbusApi serves
 * the other device family with a path whitelist and its own body checks, and keeps the same
 * fingerprint/revision pair, all guarded by transportSync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MbgwConfigurator
{
    public sealed partial class LocalServer : System.IDisposable
    {
        /// <summary>
        /// Used both as the serializer's MaxJsonLength in Json() and as the body cap for POST
        /// /api/desktop/config in Serve.
        /// </summary>
        private const int ConfigurationMax = 1048576;

        /// <summary>
        /// Builds the {status:"error",message} object that the pages read, under the given HTTP
        /// code.
        /// </summary>
        static ApiResult Failure(int code,string text){
            return new ApiResult(code,new {status="error",message=text});
        }
        /// <summary>
        /// Accepts exactly the section paths that WriteConfiguration may post: network, security,
        /// and indices 0–4 of mbtcp, serial and serial poll-table. For example, "/api/serial/5" and
        /// "/api/mbtcp/0/x" are rejected.
        /// </summary>
        static bool ConfigPath(string path){
            return path.Equals("/api/network",StringComparison.Ordinal)||path.Equals("/api/security",StringComparison.Ordinal)||Regex.IsMatch(path,"^/api/(mbtcp/[0-4]|serial/[0-4](/poll-table)?)$");
        }
        static bool IsIpv4(object value){
            string text=value as string;
            if(text==null||!Regex.IsMatch(text,@"^(0|[1-9][0-9]{0,2})(\.(0|[1-9][0-9]{0,2})){3}$"))return false;
            foreach(string part in text.Split('.')){
                int number;
                if(!int.TryParse(part,out number)||number<0||number>255)return false;
            }
            return true;
        }
        /// <summary>
        /// A missing key passes. A present value must be a bool or the int 0 or 1, otherwise a 400
        /// ConfigFailure is thrown. JSON numbers such as 1 deserialize as int, so both true and 1
        /// are accepted.
        /// </summary>
        static void CheckFlag(Dictionary<string,object> data,string key){
            object value;
            if(!data.TryGetValue(key,out value))return;
            if(!(value is bool)&&(!(value is int)||((int)value!=0&&(int)value!=1)))throw new ConfigFailure(400,"Поле «"+key+"» должно быть 0 или 1.");
        }
        /// <summary>
        /// A missing key passes and an empty list passes. A value that is not a list, that has more
        /// than maximum entries, or that holds any entry failing IsIpv4 throws a 400.
        /// </summary>
        static void CheckIpList(Dictionary<string,object> data,string key,int maximum){
            object value;
            if(!data.TryGetValue(key,out value))return;
            var list=value as System.Collections.IList;
            if(list==null||list.Count>maximum)throw new ConfigFailure(400,"Некорректный список «"+key+"» (максимум "+maximum+").");
            foreach(var item in list)
                if(!IsIpv4(item))throw new ConfigFailure(400,"Неверный IPv4-адрес в списке «"+key+"».");
        }
        /// <summary>
        /// Shared by ReadConfiguration, which checks device replies, and WriteConfiguration, which
        /// checks page data. Only fields that are present are checked, so partial sections pass. A
        /// "status" key means an error or acknowledgement object was passed where settings were
        /// expected.
        /// </summary>
        static void ValidateSettings(string path,Dictionary<string,object> data){
            if(data.ContainsKey("status"))throw new ConfigFailure(400,"Вместо настроек получен служебный ответ. Повторите экспорт с устройства.");
            object value;
            if(path.Equals("/api/network",StringComparison.Ordinal)){
                foreach(string field in new[]{"ip","subnet","gateway"})
                    if(data.TryGetValue(field,out value)&&!IsIpv4(value))throw new ConfigFailure(400,"Неверный IPv4-адрес в поле «"+field+"».");
                // Splitting and parsing without guards is fine here because the loop above has
                // already proved that subnet is a valid dotted quad.
                if(data.TryGetValue("subnet",out value)){
                    uint mask=0;
                    foreach(string part in ((string)value).Split('.'))mask=(mask<<8)|uint.Parse(part);
                    uint inverted=~mask;
                    if((inverted&(inverted+1))!=0)
                        throw new ConfigFailure(400,"Маска подсети должна содержать непрерывную последовательность единиц.");
                }
                CheckFlag(data,"dhcp");
                // The empty string is allowed. Otherwise the name is 1–31 letters, digits or
                // hyphens: one alphanumeric, up to 29 middle characters, and an alphanumeric end,
                // so no hyphen at either edge.
                if(data.TryGetValue("hostname",out value)&&!(value is string&&Regex.IsMatch((string)value,@"^$|^[A-Za-z0-9]([A-Za-z0-9-]{0,29}[A-Za-z0-9])?$")))
                    throw new ConfigFailure(400,"Hostname: до 31 латинской буквы, цифры или дефиса; без дефиса по краям.");
            }else if(path.Equals("/api/security",StringComparison.Ordinal)){
                foreach(string key in new[]{"http_auth_enabled","web_access_mode","ip_whitelist_enabled"})CheckFlag(data,key);
                // Credentials must be strings with no NUL and at most 15 UTF-8 bytes. That allows
                // 15 ASCII characters but only 7 two-byte Cyrillic letters.
                foreach(string key in new[]{"admin_user","admin_pass","user_user","user_pass","viewer_user","viewer_pass"})
                    if(data.TryGetValue(key,out value)&&(!(value is string)||((string)value).IndexOf('\0')>=0||Utf8.GetByteCount((string)value)>15))
                        throw new ConfigFailure(400,"Поле «"+key+"»: не более 15 байт UTF-8, без нулевого символа. Настройки не отправлены.");
                CheckIpList(data,"ip_whitelist",16);
            }else if(Regex.IsMatch(path,"^/api/serial/[0-4]$"))CheckIpList(data,"ip_filter",8);
        }
        /// <summary>
        /// Throws OperationCanceledException when the transport was replaced or the server stopped.
        /// DeviceApi turns that into a 503.
        /// </summary>
        void RequireCurrent(IDeviceTransport active,int revision){
            if(!IsCurrent(active,revision))throw new OperationCanceledException();
        }
        /// <summary>
        /// The revision is checked both before and after the blocking request, so a reply from a
        /// replaced transport is never returned. A null parse, or status "error", becomes an
        /// IOException, which uses the device's message when it has one. Any POST must come back
        /// with status "ok", or it counts as unconfirmed.
        /// </summary>
        Dictionary<string,object> DeviceJson(IDeviceTransport active,int revision,string method,string path,string body=null){
            RequireCurrent(active,revision);
            string response=active.Request(method,path,body);
            RequireCurrent(active,revision);
            var data=Json().Deserialize<Dictionary<string,object>>(response);
            if(data==null)throw new System.IO.IOException("Модуль вернул пустой ответ.");
            object status;
            if(data.TryGetValue("status",out status)&&Convert.ToString(status)=="error"){
                object message;data.TryGetValue("message",out message);
                throw new System.IO.IOException(path+": "+(message??"Раздел отклонён модулем."));
            }
            if(method=="POST"&&(!data.TryGetValue("status",out status)||Convert.ToString(status)!="ok"))throw new System.IO.IOException(path+": нет подтверждения выполнения команды.");
            return data;
        }
        /// <summary>
        /// Produces deterministic JSON by sorting dictionary keys ordinally, keeping list order and
        /// serializing scalars. Two reads with the same content but different key order therefore
        /// hash the same. Strings are kept out of the enumerable branch because string implements
        /// IEnumerable.
        /// </summary>
        static string Canonical(object value){
            var dictionary=value as IDictionary<string,object>;
            if(dictionary!=null){
                var keys=new List<string>(dictionary.Keys);keys.Sort(StringComparer.Ordinal);
                var parts=new List<string>();
                foreach(string key in keys)parts.Add(Json().Serialize(key)+":"+Canonical(dictionary[key]));
                return "{"+string.Join(",",parts.ToArray())+"}";
            }
            var list=value as System.Collections.IEnumerable;
            if(value!=null&&!(value is string)&&list!=null){
                var parts=new List<string>();
                foreach(object item in list)parts.Add(Canonical(item));
                return "["+string.Join(",",parts.ToArray())+"]";
            }
            return Json().Serialize(value);
        }
        /// <summary>
        /// Reads the seventeen sections in a fixed order: network, security, then mbtcp, serial and
        /// poll-table for each index 0–4. A missing required field, a failed check or poll-table
        /// entries that are not a list aborts the whole read with an exception, so a partial map is
        /// never returned.
        /// </summary>
        Dictionary<string,object> ReadConfiguration(IDeviceTransport active,int revision){
            var data=new Dictionary<string,object>(StringComparer.Ordinal);
            var paths=new List<string>{"/api/network","/api/security"};
            for(int i=0;i<5;i++){paths.Add("/api/mbtcp/"+i);paths.Add("/api/serial/"+i);paths.Add("/api/serial/"+i+"/poll-table");}
            foreach(string path in paths){
                var item=DeviceJson(active,revision,"GET",path);
                // The serial field list is the final fallthrough, reached by "/api/serial/N" paths
                // without the poll-table suffix.
                string[] required=path=="/api/network"?new[]{"ip","subnet","gateway","dhcp","mac","hostname"}:path=="/api/security"?new[]{"http_auth_enabled","web_access_mode","admin_user","user_user","viewer_user","ip_whitelist_enabled","ip_whitelist"}:path.EndsWith("/poll-table")?new[]{"entries"}:path.StartsWith("/api/mbtcp/")?new[]{"tcp_port","timeout","max_connections"}:new[]{"enabled","mode","baudrate","databits","parity","stopbits","master_curtx_offset"};
                foreach(string field in required)if(!item.ContainsKey(field))throw new System.IO.IOException("Не удалось полностью прочитать "+path+". Нажмите «Отменить изменения» для повторной загрузки.");
                ValidateSettings(path,item);
                if(path.EndsWith("/poll-table")&&!(item["entries"] is System.Collections.IList))throw new System.IO.IOException("Некорректный ответ таблицы опроса "+path+".");
                data[path]=item;
            }
            return data;
        }
        /// <summary>
        /// Hashing happens before the lock, so the slow device reads do not hold transportSync.
        /// configRevision rises only when an earlier fingerprint exists and differs. The first
        /// snapshot after an invalidation just records the hash.
        /// </summary>
        object Snapshot(IDeviceTransport active,int revision){
            var data=ReadConfiguration(active,revision);string fingerprint;
            // SHA-256 over the UTF-8 bytes of the canonical JSON, encoded as base64.
            using(var hash=SHA256.Create())fingerprint=Convert.ToBase64String(hash.ComputeHash(Utf8.GetBytes(Canonical(data))));
            lock(transportSync){
                RequireCurrent(active,revision);
                if(configFingerprint!=null&&configFingerprint!=fingerprint)configRevision++;
                configFingerprint=fingerprint;
                return new {revision=configRevision,sections=data};
            }
        }
        void CheckConfigRevision(int expected){
            lock(transportSync){
                // Any mismatch between the page's revision and the current one gives a 409 telling
                // the user to reload.
                if(expected!=configRevision)throw new ConfigFailure(409,"Настройки изменились в другой вкладке или на устройстве. Нажмите «Отменить изменения», загрузите актуальные данные и повторите правки.");
            }
        }
        void InvalidateConfiguration(){
            lock(transportSync){
                // Raising the revision makes pages that hold the old value fail their next check.
                // Clearing the fingerprint makes WriteConfiguration demand a fresh snapshot.
                configRevision++;configFingerprint=null;
            }
        }
        /// <summary>
        /// Regroups the flat section map into per-index arrays for serial, mbtcp and poll_table;
        /// each poll table contributes only its entries list. The exported time uses the UTC
        /// round-trip "o" format.
        /// </summary>
        ApiResult ExportConfiguration(IDeviceTransport active,int revision){
            var data=ReadConfiguration(active,revision);
            var serial=new List<object>();var tcp=new List<object>();var tables=new List<object>();
            for(int i=0;i<5;i++){serial.Add(data["/api/serial/"+i]);tcp.Add(data["/api/mbtcp/"+i]);tables.Add(((Dictionary<string,object>)data["/api/serial/"+i+"/poll-table"])["entries"]);}
            return new ApiResult(200,new{status="ok",configuration=new{_meta=new{device="IXMEVIA-MBGW15-H7",serial_ports=5,exported=DateTime.UtcNow.ToString("o")},network=data["/api/network"],security=data["/api/security"],serial=serial,mbtcp=tcp,poll_table=tables}});
        }
        /// <summary>
        /// Every section is parsed and checked before the revision is checked, the snapshot is
        /// required, the device is re-read, and anything is sent. A single bad section therefore
        /// leaves the device untouched.
        /// </summary>
        ApiResult WriteConfiguration(IDeviceTransport active,int revision,string body){
            Dictionary<string,object> root;
            // JavaScriptSerializer reports malformed JSON with either of these two exception
            // types, and both become a 400.
            try{root=Json().Deserialize<Dictionary<string,object>>(body);}catch(ArgumentException){return Failure(400,"Некорректный набор настроек.");}catch(InvalidOperationException){return Failure(400,"Некорректный набор настроек.");}
            object value,requests;
            int expected;
            // The revision may arrive as a number or as a numeric string, because it goes through
            // Convert.ToString before int.TryParse.
            if(root==null||!root.TryGetValue("revision",out value)||!int.TryParse(Convert.ToString(value),out expected)||!root.TryGetValue("requests",out requests)||!(requests is object[]||requests is ArrayList))return Failure(400,"Не указаны версия и разделы настроек.");
            var planned=new List<PlannedWrite>();var seen=new HashSet<string>(StringComparer.Ordinal);
            foreach(object entry in (System.Collections.IEnumerable)requests){
                var item=entry as Dictionary<string,object>;object pathValue,data;
                if(item==null||!item.TryGetValue("path",out pathValue)||!(pathValue is string)||!ConfigPath((string)pathValue)||!item.TryGetValue("data",out data)||!(data is Dictionary<string,object>))return Failure(400,"Недопустимый раздел настроек.");
                // A repeated path is rejected, so no section is written twice in one request.
                string path=(string)pathValue;if(!seen.Add(path))return Failure(400,"Раздел настроек указан повторно.");
                // The 32768-byte limit applies to the method, path and serialized body joined with
                // newlines, not to the body alone.
                string json=Json().Serialize(data);if(Utf8.GetByteCount("POST\n"+path+"\n"+json)>Protocol.RequestMax)return Failure(400,"Раздел превышает допустимый размер 32 КБ.");
                ValidateSettings(path,(Dictionary<string,object>)data);
                planned.Add(new PlannedWrite{Path=path,Body=json});
                // Seventeen is one entry for each path that ConfigPath accepts; duplicates were
                // already rejected above.
                if(planned.Count>17)return Failure(400,"Слишком много разделов настроек.");
            }
            if(planned.Count==0)return Failure(400,"Нет настроек для сохранения.");
            CheckConfigRevision(expected);
            lock(transportSync){
                // A null fingerprint means no snapshot was taken since the last invalidation, so
                // the page's data cannot be compared with the device.
                if(configFingerprint==null)throw new ConfigFailure(409,"Сначала загрузите настройки кнопкой «Отменить изменения».");
            }
            // Re-reads the device. If its content changed since the page loaded, Snapshot raises
            // configRevision and the second check fails with a 409 before any write.
            Snapshot(active,revision);CheckConfigRevision(expected);
            var security=planned.Find(item=>item.Path.Equals("/api/security",StringComparison.Ordinal));
            // Moves the security section to the end, so every other section is posted before it.
            if(security!=null){planned.Remove(security);planned.Add(security);}
            // Invalidates before the first post, so even a write that fails part-way leaves pages
            // needing a reload.
            InvalidateConfiguration();
            int applied=0;
            try{
                // applied counts the sections the device acknowledged and is reported on failure.
                // save_config is sent only after all sections succeed.
                foreach(var item in planned){DeviceJson(active,revision,"POST",item.Path,item.Body);applied++;}
                DeviceJson(active,revision,"POST","/api/save_config");
            }catch(Exception error){
                // Cancellation goes up to DeviceApi as a 503. Any other failure becomes a 502 with
                // accepted_sections and save_confirmed=false.
                if(error is OperationCanceledException)throw;
                return new ApiResult(502,new{status="error",message="Сохранение во Flash не подтверждено. "+error.Message+" Часть параметров могла измениться в рабочей памяти. Чтобы вернуть сохранённые настройки, перезагрузите модуль без сохранения. После восстановления связи загрузите данные заново.",accepted_sections=applied,save_confirmed=false});
            }
            object snapshot=null;
            // The snapshot taken after the save restores the fingerprint. If it fails for any
            // reason other than cancellation, snapshot stays null and configFingerprint stays
            // cleared, so the next write needs a reload.
            try{snapshot=Snapshot(active,revision);}
            catch(Exception verificationError){if(verificationError is OperationCanceledException)throw;}
            int newRevision;
            // Because the fingerprint was cleared, Snapshot records without raising the revision,
            // so this is the value InvalidateConfiguration set.
            lock(transportSync)newRevision=configRevision;
            return new ApiResult(200,new{status="ok",revision=newRevision,snapshot=snapshot,demo=demo});
        }
        /// <summary>
        /// Returns the named object section, or throws a 400 when it is missing or is not an
        /// object.
        /// </summary>
        static Dictionary<string,object> BcSection(Dictionary<string,object> root,string name){
            object value;var section=root.TryGetValue(name,out value)?value as Dictionary<string,object>:null;
            if(section==null)throw new ConfigFailure(400,"Отсутствует раздел BCMBUS «"+name+"».");return section;
        }
        /// <summary>
        /// Accepts an int or a numeric string, checks the inclusive range, and writes the parsed
        /// int back. For example, "9600" becomes 9600, so the body serialized later carries
        /// numbers.
        /// </summary>
        static int BcNumber(Dictionary<string,object> section,string key,int minimum,int maximum){
            object value;int number;
            if(!section.TryGetValue(key,out value)||!int.TryParse(Convert.ToString(value),out number)||number<minimum||number>maximum)throw new ConfigFailure(400,"Недопустимое значение BCMBUS «"+key+"».");
            section[key]=number;return number;
        }
        /// <summary>
        /// Checks a complete settings document for Bcmbus devices. All five sections must exist,
        /// and addresses here are four-element int arrays rather than dotted strings.
        /// </summary>
        static void ValidateBcmbus(Dictionary<string,object> root){
            var network=BcSection(root,"network");var io=BcSection(root,"io");var security=BcSection(root,"security");var rtu=BcSection(root,"rtu");var modbus=BcSection(root,"modbus");
            BcNumber(network,"ip_method",0,2);
            foreach(string field in new[]{"ip","subnet","gateway"}){
                object value;var list=network.TryGetValue(field,out value)?value as System.Collections.IList:null;
                if(list==null||list.Count!=4)throw new ConfigFailure(400,"Некорректный адрес «"+field+"».");
                uint address=0;
                // Each octet must be an int from 0 to 255. The address is built big-endian so the
                // subnet can use the same contiguity test as ValidateSettings.
                foreach(object octet in list){if(!(octet is int)||(int)octet<0||(int)octet>255)throw new ConfigFailure(400,"Некорректный адрес «"+field+"».");address=(address<<8)|(uint)(int)octet;}
                if(field=="subnet"){uint inverted=~address;if((inverted&(inverted+1))!=0)throw new ConfigFailure(400,"Некорректная маска подсети.");}
            }
            object host;
            if(network.TryGetValue("hostname",out host)&&(!(host is string)||!Regex.IsMatch((string)host,@"^$|^[A-Za-z0-9]([A-Za-z0-9-]{0,29}[A-Za-z0-9])?$")))throw new ConfigFailure(400,"Hostname: до 31 латинской буквы, цифры или дефиса.");
            BcNumber(io,"io_timeout_enabled",0,1);BcNumber(io,"source_type",1,2);BcNumber(io,"timeout_ms",1,int.MaxValue);
            // CheckIpList allows a missing list, so presence of wl is required separately.
            BcNumber(security,"auth_enabled",0,1);BcNumber(security,"wl_enabled",0,1);CheckIpList(security,"wl",16);if(!security.ContainsKey("wl"))throw new ConfigFailure(400,"Не загружен список разрешённых IP-адресов.");
            foreach(string field in new[]{"admin_user","admin_pass"}){
                object value;
                // Beyond the 15-byte limit, these credentials must not contain control characters,
                // a double quote or a backslash.
                if(security.TryGetValue(field,out value)&&(!(value is string)||Utf8.GetByteCount((string)value)>15||Regex.IsMatch((string)value,@"[\x00-\x1f""\\]")))throw new ConfigFailure(400,"Поле «"+field+"»: до 15 байт, без кавычек, обратной косой черты и управляющих символов.");
            }
            if(!security.ContainsKey("admin_user"))throw new ConfigFailure(400,"Не загружено имя администратора.");
            // The range check comes first, then the value must exactly match one of the listed
            // rates, so a value such as 10000 is rejected.
            int speed=BcNumber(rtu,"baudRate",2400,115200);if(Array.IndexOf(new[]{2400,4800,9600,19200,38400,57600,115200},speed)<0)throw new ConfigFailure(400,"Недопустимая скорость RS-485.");
            BcNumber(rtu,"parity",0,2);BcNumber(rtu,"stopBits",1,2);BcNumber(modbus,"port",1,65535);BcNumber(modbus,"timeout",1000,60000);BcNumber(modbus,"max_connections",1,5);
        }
        /// <summary>
        /// Clones the data through a serialize/deserialize round trip, so removing keys does not
        /// touch the caller's dictionary. num_connections and clients are removed so the hash
        /// covers only settings that stay the same between reads.
        /// </summary>
        static string BcFingerprint(Dictionary<string,object>data){
            var copy=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(data));
            var modbus=BcSection(copy,"modbus");
            foreach(string volatileField in new[]{"num_connections","clients"})modbus.Remove(volatileField);
            using(var hash=SHA256.Create())return Convert.ToBase64String(hash.ComputeHash(Utf8.GetBytes(Canonical(copy))));
        }
        /// <summary>
        /// Copies only the listed fields of each section. Absent fields are left out rather than
        /// set to null.
        /// </summary>
        static Dictionary<string,object> BcWritable(Dictionary<string,object> settings){
            var result=new Dictionary<string,object>();
            string[][] sections={
                new[]{"network","hostname","ip_method","ip","subnet","gateway"},
                new[]{"io","io_timeout_enabled","source_type","timeout_ms"},
                new[]{"security","admin_user","admin_pass","auth_enabled","wl_enabled","wl"},
                new[]{"rtu","baudRate","parity","stopBits"},new[]{"modbus","port","timeout","max_connections"}
            };
            foreach(var spec in sections){
                var source=BcSection(settings,spec[0]);var target=new Dictionary<string,object>();
                for(int i=1;i<spec.Length;i++)if(source.ContainsKey(spec[i]))target[spec[i]]=source[spec[i]];
                result[spec[0]]=target;
            }
            // ValidateBcmbus has already turned ip_method into an int. It is sent as a string
            // here.
            BcSection(result,"network")["ip_method"]=Convert.ToString(BcSection(result,"network")["ip_method"]);
            return result;
        }

        /// <summary>
        /// Only /api/bcmbus/ paths pass: a fixed set of GET reads and four POST commands. Every
        /// POST needs the page's config revision and a fingerprint recorded by an earlier
        /// read_config.
        /// </summary>
        ApiResult BcmbusApi(IDeviceTransport active,int revision,string method,string path,string body,string requestedConfig){
            if(!path.StartsWith("/api/bcmbus/",StringComparison.Ordinal))
                return Failure(400,"Подключён BCMBUS. Откройте его настройки кнопкой в приложении.");
            string bcPath=path.Substring("/api/bcmbus/".Length);
            // io_json takes a one- or two-digit index. table and config_table take a name of 1–31
            // letters, digits or underscores.
            bool allowed=(method=="GET"&&(bcPath=="auth_status"||bcPath=="read_config"||bcPath=="devices_json"||Regex.IsMatch(bcPath,"^(io_json/[0-9]{1,2}|(config_)?table/[A-Za-z0-9_]{1,31})$")))
                ||(method=="POST"&&(bcPath=="write_config"||bcPath=="modules_ref_save"||bcPath=="device_reset"||bcPath=="factory_reset"));
            if(!allowed)return Failure(400,"Операция недоступна через RS-485.");
            if(method=="POST"){
                int expected;
                if(!int.TryParse(requestedConfig,out expected)||configFingerprint==null)return Failure(409,"Сначала загрузите настройки устройства.");
                CheckConfigRevision(expected);
                if(bcPath=="write_config"){
                    Dictionary<string,object> settings;
                    try{settings=Json().Deserialize<Dictionary<string,object>>(body);}catch(Exception){return Failure(400,"Некорректный файл настроек BCMBUS.");}
                    if(settings==null)return Failure(400,"Пустые настройки BCMBUS.");
                    ValidateBcmbus(settings);
                    var live=Json().Deserialize<Dictionary<string,object>>(active.Request("GET","/api/bcmbus/read_config",null));
                    RequireCurrent(active,revision);
                    // Re-reads the live config and compares its fingerprint with the one the page
                    // loaded against. On a mismatch the state is invalidated and a 409 is
                    // returned.
                    if(live==null||BcFingerprint(live)!=configFingerprint){InvalidateConfiguration();return Failure(409,"Настройки изменились на устройстве. Загрузите их заново.");}
                    var liveRtu=BcSection(live,"rtu");object locked;
                    // The lock flag may be "1" or a bool; Convert.ToString(true) gives "True", so
                    // the bool case is checked separately. While the device is locked, baudRate,
                    // parity and stopBits must equal the live values or the write is refused.
                    if(liveRtu.TryGetValue("locked",out locked)&&(Convert.ToString(locked)=="1"||(locked is bool&&(bool)locked)))
                        foreach(string field in new[]{"baudRate","parity","stopBits"})if(Convert.ToString(BcSection(settings,"rtu")[field])!=Convert.ToString(liveRtu[field]))return Failure(409,"Параметры RS-485 заданы переключателем CFG. Установите CFG = 0 при выключенном питании и загрузите настройки заново.");
                    // The forwarded body is replaced by only the writable fields of the checked
                    // settings.
                    body=Json().Serialize(BcWritable(settings));
                }
            }
            string response=active.Request(method,path,body);
            RequireCurrent(active,revision);
            // Table replies go back to the page as raw text without JSON parsing.
            if(bcPath.StartsWith("table/",StringComparison.Ordinal)||bcPath.StartsWith("config_table/",StringComparison.Ordinal))
                return new ApiResult(response);
            var data=Json().Deserialize<Dictionary<string,object>>(response);
            if(data==null||data.ContainsKey("error"))return Failure(502,"Модуль отклонил запрос BCMBUS.");
            // The fingerprint is recorded only when every listed field is present. The revision
            // rises only when an earlier, different fingerprint exists, as in Snapshot.
            if(bcPath=="read_config"){
                foreach(var section in new[]{
                    new[]{"network","hostname","ip_method","ip","subnet","gateway"},
                    new[]{"io","io_timeout_enabled","source_type","timeout_ms"},
                    new[]{"security","admin_user","auth_enabled","wl_enabled","wl"},
                    new[]{"rtu","baudRate","parity","stopBits"},
                    new[]{"modbus","port","timeout","max_connections"}
                })
                    foreach(string field in section.Skip(1))
                        if(!BcSection(data,section[0]).ContainsKey(field))
                            return Failure(502,"Не удалось полностью прочитать настройки BCMBUS. Повторите загрузку.");
                string fingerprint=BcFingerprint(data);
                lock(transportSync){
                    RequireCurrent(active,revision);
                    if(configFingerprint!=null&&configFingerprint!=fingerprint)configRevision++;
                    configFingerprint=fingerprint;
                }
            }
            if(method=="POST"){
                object status;
                // Confirmation is an uppercase "OK" in either status or result.
                bool confirmed=(data.TryGetValue("status",out status)&&Convert.ToString(status)=="OK")||
                    (data.TryGetValue("result",out status)&&Convert.ToString(status)=="OK");
                if(!confirmed)return Failure(502,"Выполнение команды BCMBUS не подтверждено. Загрузите настройки заново.");
                // Any confirmed command invalidates the loaded settings. A true service_reboot
                // flag also triggers Reboot on the transport.
                InvalidateConfiguration();
                object serviceReboot;
                if(data.TryGetValue("service_reboot",out serviceReboot)&&serviceReboot is bool&&(bool)serviceReboot)active.Reboot();
            }
            return new ApiResult(response);
        }
    }
}
