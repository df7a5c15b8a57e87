/*
 * The main window: the module type, the USB–RS-485 adapter list with the remembered adapter
 * preselected, and one button that connects and disconnects. A connect attempt opens ComChannel
 * and greets the module through SerialTransport off the UI thread, then hands the transport to
 * the one LocalServer that the browser uses. A monitor timer probes the link every 1.5 s. The
 * generation counter and the lock-guarded attempt and pending fields keep late async work from
 * acting on a connection that was already replaced or torn down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MbgwConfigurator
{
    internal sealed class MainForm : Form
    {
        readonly RadioButton mbgw=new RadioButton{Text="MBGW15",Checked=true,AutoSize=true};
        readonly RadioButton bcmbus=new RadioButton{Text="BCMBUS",AutoSize=true};
        readonly ComboBox ports=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=440};
        readonly Button refresh=new Button{Text="Обновить",AutoSize=true};
        readonly Button connect=new Button{Text="Подключиться",AutoSize=true};
        readonly Button open=new Button{Text="Открыть настройки",AutoSize=true,Enabled=false};
        readonly Label state=new Label{Text="Нет соединения",AutoSize=true,Font=new Font(FontFamily.GenericSansSerif,12,FontStyle.Bold)};
        readonly Label message=new Label{Text="Подключите USB–RS-485 адаптер и выберите порт.",AutoSize=true,MaximumSize=new Size(540,0)};
        readonly System.Windows.Forms.Timer monitor=new System.Windows.Forms.Timer{Interval=1500};
        readonly AdapterPreferences preferences=new AdapterPreferences(AdapterPreferences.DefaultPath);
        /// <summary>
        /// Guards attempt and pending, which the connect worker also touches.
        /// </summary>
        readonly object connectionSync=new object();
        AdapterSelection remembered;
        SerialTransport active,pending;LocalServer server;CancellationTokenSource attempt;
        bool busy,monitoring,restarting,closing;int generation;

        internal MainForm(){
            Text="AlsaNor · MBGW15 — подключение по RS-485";ClientSize=new Size(580,330);
            var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
            var models=new FlowLayoutPanel{AutoSize=true};models.Controls.AddRange(new Control[]{mbgw,bcmbus});
            var portRow=new FlowLayoutPanel{AutoSize=true};portRow.Controls.AddRange(new Control[]{ports,refresh});
            var actions=new FlowLayoutPanel{AutoSize=true};actions.Controls.AddRange(new Control[]{connect,open});
            layout.Controls.AddRange(new Control[]{new Label{Text="01 / ПОДГОТОВЬТЕ ПОДКЛЮЧЕНИЕ",AutoSize=true},models,
                new Label{Text="02 / ПОДКЛЮЧИТЕСЬ К МОДУЛЮ · Порт адаптера",AutoSize=true},portRow,actions,state,message});
            Controls.Add(layout);
            remembered=preferences.Load();
            mbgw.CheckedChanged+=delegate{Text="AlsaNor · "+(IsBcmbus?"IXMEVIA BCMBUS":"IXMEVIA MBGW15")+" — подключение по RS-485";};
            refresh.Click+=delegate{RefreshPorts();};
            connect.Click+=async delegate{await Toggle();};
            open.Click+=delegate{OpenSettings();};
            monitor.Tick+=async delegate{await CheckConnection();};
            Load+=delegate{RefreshPorts();};
            // closing is set first so pending continuations skip UI writes; the transports go
            // before the server.
            FormClosing+=delegate{closing=true;monitor.Stop();Disconnect();if(server!=null){server.Dispose();server=null;}};
        }

        bool IsBcmbus{get{return bcmbus.Checked;}}

        /// <summary>
        /// The port names the system reports, each with the description and device id that
        /// SetupAPI gives for it where it has one.
        /// </summary>
        internal static List<ComPortInfo> ListPorts(){
            var devices=ComPortInfo.Devices();var list=new List<ComPortInfo>();
            foreach(string name in SerialPort.GetPortNames()){ComPortInfo info;list.Add(devices.TryGetValue(name,out info)?info:new ComPortInfo(name,""));}
            list.Sort(delegate(ComPortInfo a,ComPortInfo b){return string.CompareOrdinal(a.PortName,b.PortName);});
            return list;
        }

        /// <summary>
        /// Opens the adapter's channel and the transport that expects the chosen module type; the
        /// caller greets the module with Hello.
        /// </summary>
        internal static SerialTransport Open(string portName,bool bcmbus){
            return new SerialTransport(new ComChannel(portName)){ExpectedDeviceType=bcmbus?1702:1715};
        }

        void RefreshPorts(){
            if(busy||active!=null||closing)return;
            try{
                var discovered=ListPorts();var selected=ports.SelectedItem as ComPortInfo;
                // Keeps the current choice; with none it falls back to the remembered adapter.
                var desired=selected!=null?new AdapterSelection{PortName=selected.PortName,Description=selected.Description,DeviceId=selected.DeviceId}:remembered;
                ports.Items.Clear();foreach(var port in discovered)ports.Items.Add(port);
                int match=desired!=null?desired.Find(discovered):-1;
                ports.SelectedIndex=match>=0?match:discovered.Count==1||remembered==null?(discovered.Count>0?0:-1):-1;
                message.Text=discovered.Count==0?"Адаптеры не найдены. Подключите USB–RS-485 адаптер и нажмите «Обновить».":"Выберите адаптер и подключитесь. Подключите провода по схеме выбранного модуля.";
            }catch(Exception error){message.Text="Не удалось получить список портов: "+error.Message;}
        }

        void SetState(){
            bool connected=active!=null;
            connect.Text=busy?"Отменить":connected?"Отключиться":"Подключиться";
            state.Text=busy?"Проверка связи…":restarting?"Перезагрузка…":connected?"Подключено":"Нет соединения";
            ports.Enabled=refresh.Enabled=mbgw.Enabled=bcmbus.Enabled=!busy&&!connected;
            open.Enabled=connected&&!busy;
        }

        /// <summary>
        /// One button connects, disconnects, and cancels a running attempt through Disconnect.
        /// </summary>
        async Task Toggle(){
            if(busy||active!=null){Disconnect();return;}
            var selected=ports.SelectedItem as ComPortInfo;
            if(selected==null){message.Text="Сначала выберите порт адаптера.";return;}
            int current=++generation;var cancellation=new CancellationTokenSource();
            lock(connectionSync)attempt=cancellation;
            busy=true;bool expectBcmbus=IsBcmbus;
            message.Text="Проверяем связь с "+(expectBcmbus?"BCMBUS":"MBGW15")+"…";SetState();
            SerialTransport candidate=null;
            try{
                candidate=await Task.Run(delegate{
                    cancellation.Token.ThrowIfCancellationRequested();
                    var transport=Open(selected.PortName,expectBcmbus);
                    try{
                        lock(connectionSync){if(!ReferenceEquals(attempt,cancellation))throw new OperationCanceledException();pending=transport;}
                        transport.Hello();cancellation.Token.ThrowIfCancellationRequested();return transport;
                    }catch{transport.Dispose();throw;}
                });
                if(closing||generation!=current){candidate.Dispose();return;}
                active=candidate;
                lock(connectionSync)if(ReferenceEquals(pending,candidate))pending=null;
                if(server==null)server=new LocalServer(active,delegate(string text){if(!closing&&IsHandleCreated)BeginInvoke(new Action(delegate{if(!closing)message.Text=text;}));},false,selected.PortName);
                else server.SetTransport(active,selected.PortName);
                if(preferences.Save(selected))remembered=new AdapterSelection{PortName=selected.PortName,Description=selected.Description,DeviceId=selected.DeviceId};
                message.Text="Настройки откроются в браузере.";
                monitor.Start();
            }catch(Exception error){
                if(!closing&&generation==current){Disconnect();message.Text=error is OperationCanceledException?"Подключение отменено.":error.Message;}
            }finally{
                if(!closing&&current==generation){busy=false;lock(connectionSync)if(ReferenceEquals(attempt,cancellation))attempt=null;SetState();}
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Lost disconnects, Restarting shows the restart until the link is back, Busy changes
        /// nothing.
        /// </summary>
        async Task CheckConnection(){
            var transport=active;
            if(transport==null||busy||monitoring||closing)return;
            int current=generation;monitoring=true;
            try{
                var probe=await Task.Run(new Func<LinkProbe>(transport.ProbeConnection));
                if(closing||current!=generation||!ReferenceEquals(active,transport))return;
                if(probe==LinkProbe.Lost){Disconnect();message.Text="Связь с модулем потеряна. Проверьте питание и RS-485, затем подключитесь снова.";}
                else if(probe!=LinkProbe.Busy){
                    bool wasRestarting=restarting;restarting=probe==LinkProbe.Restarting;
                    if(restarting)message.Text="Устройство перезагружается…";
                    else if(wasRestarting)message.Text="Связь восстановлена. Откройте настройки.";
                    SetState();
                }
            }catch(OperationCanceledException){
            }catch(Exception error){if(!closing&&current==generation){Disconnect();message.Text=error.Message;}}
            finally{monitoring=false;}
        }

        void Disconnect(){
            monitor.Stop();++generation;restarting=false;
            CancellationTokenSource cancellation;SerialTransport pendingTransport;
            lock(connectionSync){cancellation=attempt;attempt=null;pendingTransport=pending;pending=null;}
            if(cancellation!=null)cancellation.Cancel();
            if(pendingTransport!=null)pendingTransport.Dispose();
            var transport=active;active=null;if(transport!=null)transport.Dispose();
            // Keeps the server but detaches it; while closing, FormClosing disposes it instead.
            if(!closing&&server!=null)server.SetTransport(null,"");
            busy=false;
            if(!closing){message.Text="Можно подключиться снова.";SetState();}
        }

        void OpenSettings(){
            if(server==null)return;
            try{
                // Mono's shell execute does not hand URLs to a browser, so on Linux xdg-open does.
                if(Environment.OSVersion.Platform==PlatformID.Unix)Process.Start(new ProcessStartInfo("xdg-open",server.StartUrl){UseShellExecute=false});
                else Process.Start(new ProcessStartInfo(server.StartUrl){UseShellExecute=true});
            }
            catch(Exception){message.Text="Не удалось открыть браузер. Установите браузер по умолчанию.";}
        }
    }
}
