/*
 * Runs a firmware update over the serial transport as a background job whose progress pages poll.
 * FirmwareApi checks the image, takes deviceGate, records phase, percent and message under
 * firmwareSync, and starts a task without awaiting it. That task reads the device's version and
 * uptime, uploads with a progress callback, and then WaitForFirmware polls until the expected
 * version is reported after a restart. GET returns the job state for the current connection
 * revision, or probes whether the device supports updates. deviceGate stays held until the task's
 * finally block, so no other device request runs during the update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MbgwConfigurator
{
    public sealed partial class LocalServer : System.IDisposable
    {
        internal static string FirmwareVersion(byte[] image){
            return image[8]+"."+image[9]+"."+image[10]+"."+image[11];
        }

        /// <summary>
        /// Bcmbus devices report identity as entry "0" of devices_json; other devices report it
        /// from /api/status. A missing key throws KeyNotFoundException.
        /// </summary>
        static Dictionary<string,object> ReadFirmwareIdentity(SerialTransport serial){
            var data=Json().Deserialize<Dictionary<string,object>>(serial.Request("GET",serial.IsBcmbus?"/api/bcmbus/devices_json":"/api/status",null));
            return serial.IsBcmbus?(Dictionary<string,object>)data["0"]:data;
        }
        static string IdentityVersion(Dictionary<string,object> data){
            string[] fields={"sw_major","sw_minor","sw_year","sw_month"}; var parts=new List<string>();
            foreach(string field in fields)parts.Add(Convert.ToInt32(data[field]).ToString());
            return string.Join(".",parts.ToArray());
        }

        /// <summary>
        /// Success requires the expected version and also proof of a change: either the version
        /// differs from the one before, or the uptime shows a restart. The second case lets a
        /// reinstall of the same version be confirmed.
        /// </summary>
        void WaitForFirmware(SerialTransport serial,IDeviceTransport active,int revision,byte[] image,string beforeVersion,double beforeUptime,Stopwatch elapsed){
            string expected=FirmwareVersion(image),lastReadVersion="";
            var wait=Stopwatch.StartNew();
            lock(firmwareSync){firmwarePhase="restarting";firmwareMessage="Модуль перезагружается. Не отключайте питание. Ожидаем версию "+expected+"…";}
            Thread.Sleep(3000);
            // Waits 3 s first, then checks every 1.5 s until 90 s have passed since this method
            // began. Server shutdown ends the wait through serverLifetime, and a connection change
            // ends it with an IOException.
            while(wait.ElapsedMilliseconds<90000){
                serverLifetime.Token.ThrowIfCancellationRequested();
                if(!IsCurrent(active,revision))throw new System.IO.IOException("Связь изменилась. Завершение установки не подтверждено. Подключитесь и проверьте версию в обзоре.");
                // Identity is read only when the probe reports a live link.
                if(serial.ProbeConnection()==LinkProbe.Alive){
                    try{
                        var data=ReadFirmwareIdentity(serial);lastReadVersion=IdentityVersion(data);
                        object uptimeValue;
                        // The device counts as restarted if its uptime is below the earlier uptime
                        // plus the seconds elapsed since that reading, minus 3 s of slack. For
                        // example, with beforeUptime 500 and 120 s elapsed the threshold is 617,
                        // so a reported 40 means a reboot.
                        bool restarted=data.TryGetValue("uptime",out uptimeValue)&&Convert.ToDouble(uptimeValue)<beforeUptime+elapsed.Elapsed.TotalSeconds-3;
                        if(lastReadVersion==expected&&(lastReadVersion!=beforeVersion||restarted)){
                            lock(firmwareSync){
                                firmwarePercent=100;firmwarePhase="complete";
                                firmwareMessage="Обновление завершено. Установлена версия "+lastReadVersion+". Связь восстановлена. Можно продолжить настройку или выключить питание и перевести модуль в Run.";
                            }return;
                        }
                    }catch(System.IO.IOException){}
                    catch(KeyNotFoundException){}
                }
                Thread.Sleep(1500);
            }
            // The message depends on whether any version was read during the wait: if one was, it
            // reports the version seen; if none was, it reports that the link did not come back
            // within 90 s.
            throw new System.IO.IOException(lastReadVersion!=""?"Установка не подтверждена: модуль сообщает версию "+lastReadVersion+", ожидалась "+expected+". Проверьте устройство.":"За 90 секунд связь после обновления не восстановилась. Не запускайте передачу повторно: проверьте индикацию и версию устройства.");
        }

        /// <summary>
        /// Handles the cancel path, GET status or support probe, and POST to start an update.
        /// </summary>
        async Task<ApiResult> FirmwareApi(IDeviceTransport active,int revision,string method,string path,byte[] image){
            var serial=active as SerialTransport;
            if(serial==null)return Failure(400,"Обновление недоступно без реального модуля.");
            if(path.EndsWith("/cancel",StringComparison.Ordinal)){
                if(method!="POST")return Failure(405,"Метод не поддерживается.");
                // Cancellation works only while uploading for this revision. The reply is "ok"
                // whether or not anything was cancelled.
                lock(firmwareSync){if(firmwareRunning&&firmwareRevision==revision&&firmwarePhase=="uploading")firmwareCancel.Cancel();}
                return new ApiResult(200,new{status="ok"});
            }
            if(method=="GET"){
                lock(firmwareSync){
                    // Once a job exists for this revision, its phase, including "complete" or
                    // "error", is reported until a new job replaces it.
                    if(firmwareRevision==revision&&firmwarePhase!="idle")return new ApiResult(200,new{status="ok",phase=firmwarePhase,progress=firmwarePercent,message=firmwareMessage,supported=true});
                }
                // Tries the gate without waiting. If another operation holds it, "waiting" is
                // reported instead of queuing a probe.
                if(!deviceGate.Wait(0))return new ApiResult(200,new{status="ok",phase="waiting",progress=0,supported=false,message="Подключение к модулю…"});
                try {
                    bool supported=await Task.Run(serial.FirmwareSupported).ConfigureAwait(false);
                    return new ApiResult(200,new{status="ok",phase="idle",progress=0,supported=supported,
                        message=supported?"":"Первое обновление для поддержки RS-485 выполните через Ethernet или программатор."});
                }catch(Exception error){
                    return new ApiResult(200,new{status="error",phase="probe_error",progress=0,supported=false,
                        message="Не удалось проверить поддержку обновления: "+error.Message});
                }finally{deviceGate.Release();}
            }
            if(method!="POST")return Failure(405,"Метод не поддерживается.");
            // The image is checked against the device type before the gate is taken, so a bad file
            // never blocks other requests.
            try{SerialTransport.ValidateFirmware(image,serial.DeviceType);}catch(Exception bad){return Failure(400,bad.Message);}
            // Waits up to 5 s for the gate; server shutdown cancels the wait with an exception.
            bool slotAcquired=await deviceGate.WaitAsync(5000,serverLifetime.Token).ConfigureAwait(false);
            if(!slotAcquired)return Failure(409,"Предыдущая операция ещё выполняется. Дождитесь её завершения.");
            // The gate is released here because no task will start to release it.
            if(!IsCurrent(active,revision)){deviceGate.Release();return Failure(409,"Подключение изменилось. Откройте страницу заново.");}
            var cancel=new CancellationTokenSource();
            lock(firmwareSync){
                firmwareRunning=true;firmwareRevision=revision;firmwarePhase="uploading";firmwarePercent=0;
                firmwareMessage="Подготовка…";firmwareCancel=cancel;
            }
            // The task is not awaited, so the request returns 202 at once and the task owns the
            // gate from this point.
            Task.Run(delegate {
                var elapsed=new Stopwatch();
                try{
                    var beforeIdentity=ReadFirmwareIdentity(serial);
                    string beforeVersion=IdentityVersion(beforeIdentity);
                    object uptime;
                    if(!beforeIdentity.TryGetValue("uptime",out uptime))
                        throw new System.IO.IOException("Модуль не сообщил время работы: невозможно подтвердить перезагрузку после обновления.");
                    double beforeUptime=Convert.ToDouble(uptime);
                    // Starts after the uptime is read, so it measures all the time since that
                    // reading, as WaitForFirmware's restart test requires.
                    elapsed.Start();
                    serial.UploadFirmware(image,delegate(int percent,string message){
                        // Throws from inside the progress callback when the connection has
                        // changed.
                        if(!IsCurrent(active,revision))throw new System.IO.IOException("Подключение изменилось. Обновление прервано.");
                        // Percent is capped at 98 until WaitForFirmware sets 100. The phase is
                        // uploading below 96, verifying from 96 to 99, and restarting at 100 or
                        // more.
                        lock(firmwareSync){firmwarePercent=percent>=100?98:percent;firmwareMessage=message;firmwarePhase=percent>=100?"restarting":percent>=96?"verifying":"uploading";}
                    },cancel.Token);
                    WaitForFirmware(serial,active,revision,image,beforeVersion,beforeUptime,elapsed);
                }catch(Exception error){
                    // Any failure moves the job to "error"; cancellation gets its own message.
                    lock(firmwareSync){firmwarePhase="error";firmwareMessage=error is OperationCanceledException?"Передача отменена. Повторите обновление с начала.":error.Message;}
                }finally{
                    // Always clears the running flag and token, and releases the gate taken in
                    // FirmwareApi.
                    lock(firmwareSync){firmwareRunning=false;firmwareCancel=null;}
                    cancel.Dispose();
                    deviceGate.Release();
                }
            });
            return new ApiResult(202,new{status="ok",phase="uploading"});
        }
    }
}
