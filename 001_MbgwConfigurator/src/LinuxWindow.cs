/*
 * Builds the main window of an RS-485 setup tool in code and runs its whole connection lifecycle
 * on the UI thread. A discovery timer rescans adapters every two seconds, and a monitor timer
 * probes the live link every 1.5 seconds; button clicks drive Toggle, RefreshPorts and
 * OpenSettings. A connect attempt opens and greets a SerialTransport on a worker thread, then
 * hands it to a LocalServer that the browser uses. The busy, scanning, monitoring, restarting and
 * closing flags, the generation counter and the lock-guarded attempt and pending fields stop
 * overlapping async work from acting on a connection that has already been replaced or torn down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System.Reflection;
using Avalonia.Threading;

namespace MbgwConfigurator;

internal sealed class LinuxWindow : Window
{
    /// <summary>
    /// Shared static brushes and font, internal so other parts of the window can reuse one palette;
    /// Label falls back to Ink when no color is given.
    /// </summary>
    internal static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#525252"));
    internal static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#7B8588"));
    internal static readonly IBrush Teal = new SolidColorBrush(Color.Parse("#4EC3B1"));
    internal static readonly IBrush Line = new SolidColorBrush(Color.Parse("#E2E7E6"));
    internal static readonly FontFamily BrandFont = new("avares://IXMEVIA.Configurator485.Linux/Assets#Roboto Condensed");
    private readonly ComboBox ports;
    private readonly ModuleSelector models;
    private readonly TextBlock diagramHint;
    private readonly TextBlock product;
    private readonly TextBlock modulePort;
    private readonly Button refresh;
    private readonly Button connect;
    private readonly Button open;
    private readonly TextBlock message;
    private readonly TextBlock state;
    private readonly Ellipse stateDot;
    private readonly Diagram diagram;
    /// <summary>
    /// DispatcherTimer ticks run on the UI thread, so their handlers can touch controls directly.
    /// Only their async continuations need the guard flags.
    /// </summary>
    private readonly DispatcherTimer monitor;
    private readonly DispatcherTimer discovery;
    private readonly AdapterPreferences preferences;
    /// <summary>
    /// Guards attempt and pending, the only fields also written from the worker thread inside
    /// Toggle; every other field is read and written on the UI thread.
    /// </summary>
    private readonly object connectionSync;
    private AdapterSelection? remembered;
    /// <summary>
    /// active is the verified transport in use. pending holds a transport whose Hello is still
    /// running on the worker, so Disconnect can dispose it during that wait.
    /// </summary>
    private SerialTransport? active;
    private SerialTransport? pending;
    private IDeviceTransport? demo;
    private LocalServer? server;
    private CancellationTokenSource? attempt;
    /// <summary>
    /// Reentrancy flags: busy covers a connect attempt, scanning a port scan, monitoring one link
    /// probe, and closing blocks UI writes once the window is shutting down.
    /// </summary>
    private bool busy, monitoring, scanning, closing, restarting;
    /// <summary>
    /// Incremented by every connect attempt and every Disconnect. Async work records the value it
    /// started with and drops its result when the value has moved on.
    /// </summary>
    private int generation;
    /// <summary>
    /// Joined name, description and id lines of the last applied scan; starts empty so the first
    /// non-empty scan always differs.
    /// </summary>
    private string portSignature = "";

    /// <summary>
    /// Only index 1 selects the second module type; any other index, including -1, counts as the
    /// default type.
    /// </summary>
    private bool IsBcmbus => models.SelectedIndex == 1;

    internal LinuxWindow()
    {
        ports = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 52 };
        models = new ModuleSelector();
        diagramHint = Label("COM1 — верхний порт модуля", 18);
        product = Label("IXMEVIA MBGW15", 28, true, Brushes.White);
        modulePort = Label("COM1", 28, true);
        refresh = ActionButton("Обновить");
        connect = ActionButton("Подключиться", true);
        open = ActionButton("Открыть настройки");
        message = Label("Подключите USB–RS-485 адаптер и выберите порт.", 16, false, Muted);
        state = Label("Нет соединения", 21, true);
        stateDot = new Ellipse { Width = 8, Height = 8, Fill = Muted, VerticalAlignment = VerticalAlignment.Center };
        diagram = new Diagram();
        monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        discovery = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        preferences = new AdapterPreferences(AdapterPreferences.DefaultPath);
        connectionSync = new object();

        Title = "AlsaNor · MBGW15 — подключение по RS-485";
        Width = 1040;
        Height = 730;
        MinWidth = 930;
        MinHeight = 680;
        FontFamily = BrandFont;
        Foreground = Ink;
        Background = Brush("#F7F9F8");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        using (var iconStream = AssetLoader.Open(Asset("briteza.ico"))) Icon = new WindowIcon(iconStream);
        // Loaded before the first scan so RefreshPorts can preselect the last adapter that
        // connected successfully.
        remembered = preferences.Load();

        var root = new Grid { RowDefinitions = new RowDefinitions("76,*,76") };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(30, 0) };
        using (var logoStream = AssetLoader.Open(Asset("logo-white.png")))
            header.Children.Add(new Image
            {
                Source = new Avalonia.Media.Imaging.Bitmap(logoStream),
                Width = 211,
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });
        var productInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        productInfo.Children.Add(product);
        // Hides the hint through Opacity rather than IsVisible, so its grid row keeps its height
        // and the diagram does not jump when the model changes.
        models.SelectionChanged += (_, _) =>
        {
            diagram.SetModel(IsBcmbus);
            diagramHint.Opacity = IsBcmbus ? 0 : 1;
            modulePort.Text = "COM1";
            product.Text = IsBcmbus ? "IXMEVIA BCMBUS" : "IXMEVIA MBGW15";
            Title = "AlsaNor · " + product.Text + " — подключение по RS-485";
        };
        // Single throws unless the assembly carries exactly one informational version attribute,
        // which would fail window construction.
        var version = typeof(LinuxProgram).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .Cast<AssemblyInformationalVersionAttribute>().Single().InformationalVersion;
        productInfo.Children.Add(new TextBlock { Text = "Версия " + version + " · Linux", FontSize = 14, Foreground = Brush("#DCE3E0"), HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(productInfo, 1);
        header.Children.Add(productInfo);
        root.Children.Add(new Border { Background = Ink, Child = header });

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("1.25*,*"), Margin = new Thickness(28, 20) };
        var left = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        left.Children.Add(Label("01 / ПОДГОТОВЬТЕ ПОДКЛЮЧЕНИЕ", 15, true, Muted));
        Grid.SetRow(models, 1);
        left.Children.Add(models);
        Grid.SetRow(diagram, 2);
        left.Children.Add(diagram);
        Grid.SetRow(diagramHint, 3);
        diagramHint.HorizontalAlignment = HorizontalAlignment.Center;
        diagramHint.TextAlignment = TextAlignment.Center;
        diagramHint.Margin = new Thickness(0, 8, 0, 4);
        left.Children.Add(diagramHint);
        content.Children.Add(Card(left, new Thickness(0, 0, 20, 0)));

        // The fixed 16, 12 and 20 rows are spacers; Add places each control by its row index, so
        // rows 4, 6 and 8 stay empty on purpose.
        var form = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,16,54,12,54,20,Auto,*") };
        Add(form, Label("02 / ПОДКЛЮЧИТЕСЬ К МОДУЛЮ", 15, true, Muted), 0);
        var portTitle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 8, 0, 12) };
        portTitle.Children.Add(Label("RS-485", 28, true));
        var rightArrow = new Canvas { Width = 32, Height = 24, VerticalAlignment = VerticalAlignment.Center };
        rightArrow.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(0, 12), EndPoint = new Avalonia.Point(28, 12), Stroke = Ink, StrokeThickness = 2 });
        rightArrow.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(20, 5), EndPoint = new Avalonia.Point(28, 12), Stroke = Ink, StrokeThickness = 2 });
        rightArrow.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(20, 19), EndPoint = new Avalonia.Point(28, 12), Stroke = Ink, StrokeThickness = 2 });
        portTitle.Children.Add(rightArrow);
        portTitle.Children.Add(modulePort);

        var bcTitle = Label("Подключение по RS-485", 28, true);
        bcTitle.Margin = new Thickness(0, 8, 0, 12);
        bcTitle.IsVisible = false;

        var titleHolder = new Grid();
        titleHolder.Children.Add(portTitle);
        // Both titles share one grid cell, and the second SelectionChanged handler shows exactly
        // one of them.
        titleHolder.Children.Add(bcTitle);
        Add(form, titleHolder, 1);

        models.SelectionChanged += (_, _) =>
        {
            portTitle.IsVisible = !IsBcmbus;
            bcTitle.IsVisible = IsBcmbus;
        };

        var portRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        portRow.Children.Add(Label("Порт адаптера", 16));
        Grid.SetColumn(refresh, 1);
        portRow.Children.Add(refresh);
        Add(form, portRow, 2);
        // The template may receive a null item, so it returns an empty panel instead of reading
        // its properties.
        ports.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ComPortInfo>((port, _) =>
            {
                var item = new StackPanel { Margin = new Thickness(0, 3) };
                if (port == null) return item;
                item.Children.Add(Label(port.PortName, 18, true));
                item.Children.Add(Label(port.Description, 14, false, Muted));
                return item;
            });
        Add(form, ports, 3);
        Add(form, connect, 5);
        Add(form, open, 7);
        // Starts disabled; from then on SetState enables it only while a transport is connected
        // and no attempt is running.
        open.IsEnabled = false;
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        status.Children.Add(stateDot);
        status.Children.Add(state);
        Add(form, status, 9);
        Add(form, new ScrollViewer { Content = message, Margin = new Thickness(0, 8, 0, 0), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, 10);
        var right = Card(form);
        Grid.SetColumn(right, 1);
        content.Children.Add(right);
        Grid.SetRow(content, 1);
        root.Children.Add(content);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(28, 12) };
        footer.Children.Add(Label("Перед подключением: режим настройки (Service)"));
        var help = ActionButton("Где переключатель?");
        help.Click += async (_, _) => await ShowHelp();
        Grid.SetColumn(help, 1);
        footer.Children.Add(help);
        var footerBorder = new Border { Background = Brushes.White, Child = footer };
        Grid.SetRow(footerBorder, 2);
        root.Children.Add(footerBorder);
        Content = root;

        connect.Click += async (_, _) => await Toggle();
        refresh.Click += async (_, _) => await RefreshPorts(true);
        open.Click += (_, _) => OpenSettings();
        monitor.Tick += async (_, _) => await CheckConnection();
        discovery.Tick += async (_, _) => await RefreshPorts();
        // The first scan runs before the discovery timer starts, so timer ticks never overlap it;
        // in demo mode the demo transport connects at once.
        Opened += async (_, _) =>
        {
            await RefreshPorts(true);
            discovery.Start();
            if (LinuxProgram.Demo) ConnectDemo();
        };
        // closing is set first so every pending continuation sees it and skips UI writes.
        // Disconnect then releases transports before the server is disposed.
        Closing += (_, _) =>
        {
            closing = true;
            discovery.Stop();
            monitor.Stop();
            Disconnect();
            server?.Dispose();
            server = null;
        };
    }

    private static Uri Asset(string name) => new("avares://IXMEVIA.Configurator485.Linux/Assets/" + name);

    internal static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));

    internal static TextBlock Label(string text, double size = 18, bool bold = false, IBrush? color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
        Foreground = color ?? Ink,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static Button ActionButton(string text, bool primary = false) => new()
    {
        Content = text,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        MinHeight = 36,
        Padding = new Thickness(16, 5),
        FontSize = primary ? 22 : 17,
        FontWeight = primary ? FontWeight.Bold : FontWeight.Normal,
        Background = primary ? Teal : Brushes.White,
        Foreground = primary ? Brush("#17403A") : Ink,
        BorderBrush = primary ? Teal : Line,
        CornerRadius = new Avalonia.CornerRadius(6)
    };

    private static Border Card(Control content, Thickness margin = default) => new()
    {
        Child = content,
        Background = Brushes.White,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new Avalonia.CornerRadius(9),
        Padding = new Thickness(24),
        Margin = margin
    };

    private static void Add(Grid grid, Control control, int row)
    {
        Grid.SetRow(control, row);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Derives all status UI from busy, restarting and whether a real or demo transport exists. For
    /// example, busy overrides everything: the button reads as cancel, the dot turns orange, and
    /// the port, refresh and model inputs lock.
    /// </summary>
    private void SetState()
    {
        var connected = active != null || demo != null;
        connect.Content = busy ? "Отменить" : connected ? "Отключиться" : "Подключиться";
        state.Text = busy ? "Проверка связи…" : restarting ? "Перезагрузка…" : connected ? "Подключено" : "Нет соединения";
        stateDot.Fill = busy ? Brush("#FF801A") : connected && !restarting ? Teal : Brush("#BEC9C2");
        ports.IsEnabled = refresh.IsEnabled = models.IsEnabled = !busy && !connected;
        open.IsEnabled = connected && !busy;
        diagram.SetConnected(connected && !busy && !restarting);
    }

    /// <summary>
    /// Rebuilds the adapter list unless a scan, connect or shutdown is under way. Timer scans are
    /// skipped when the signature matches the last scan; an explicit refresh always re-applies it.
    /// </summary>
    private async Task RefreshPorts(bool explicitRefresh = false)
    {
        if (busy || active != null || demo != null || scanning || closing) return;
        scanning = true;
        try
        {
            // Discovery reads the file system, so it runs off the UI thread; demo mode uses one
            // fixed entry instead.
            var discovered = LinuxProgram.Demo
                ? new List<ComPortInfo> { new("/dev/ttyCH341USB0", "USB–RS-485 / CH341", "demo") }
                : await Task.Run(() => LinuxPorts.Discover("/dev", "/sys/class/tty"));
            // Checked again after the await, because a connect or window close may have begun
            // while the scan ran.
            if (closing || busy || active != null || demo != null) return;
            var signature = string.Join("\n", discovered.Select(p => $"{p.PortName}|{p.Description}|{p.DeviceId}"));
            if (signature == portSignature && !explicitRefresh) return;
            var selected = ports.SelectedItem as ComPortInfo;
            // Keeps the user's current choice across rescans; with nothing selected it falls back
            // to the remembered adapter.
            var desired = selected != null
                ? new AdapterSelection { PortName = selected.PortName, Description = selected.Description, DeviceId = selected.DeviceId }
                : remembered;
            ports.ItemsSource = discovered;
            var match = desired?.Find(discovered) ?? -1;
            // Worked cases: a match wins; with no match, one port gives 0; several ports give 0
            // only if nothing is remembered, so three ports with an unmatched remembered adapter
            // give -1; no ports give -1.
            ports.SelectedIndex = match >= 0 ? match
                : discovered.Count == 1 || remembered == null ? discovered.Count > 0 ? 0 : -1
                : -1;
            // Stored only after a scan is applied, so a scan aborted by the guards is retried on
            // the next tick.
            portSignature = signature;
            message.Text = discovered.Count == 0
                ? "Адаптеры не найдены. Подключите USB–RS-485 адаптер: список обновится автоматически."
                : "Выберите адаптер и подключитесь. Подключите провода по схеме выбранного модуля.";
        }
        catch (Exception error)
        {
            if (!closing) message.Text = "Не удалось получить список портов: " + error.Message;
        }
        finally
        {
            scanning = false;
        }
    }

    /// <summary>
    /// Creates the server once and later only swaps its transport. Its status callback may arrive
    /// off the UI thread, so it posts to the dispatcher and checks closing there.
    /// </summary>
    private void SetServer(IDeviceTransport transport, string name)
    {
        if (server == null)
            server = new LocalServer(transport,
                text => Dispatcher.UIThread.Post(() => { if (!closing) message.Text = text; }),
                LinuxProgram.Demo, name);
        else server.SetTransport(transport, name);
    }

    private void ConnectDemo()
    {
        demo = new DemoTransport();
        SetServer(demo, "Демонстрация");
        message.Text = "Демонстрация: модуль не подключён.";
        SetState();
    }

    /// <summary>
    /// One button both connects and disconnects. While busy its label offers cancel, so a click
    /// during an attempt goes through Disconnect, which cancels that attempt.
    /// </summary>
    private async Task Toggle()
    {
        if (busy || active != null || demo != null) { Disconnect(); return; }
        if (LinuxProgram.Demo) { ConnectDemo(); return; }
        if (ports.SelectedItem is not ComPortInfo selected) { message.Text = "Сначала выберите порт адаптера."; return; }
        // A port that vanished since the last scan is caught here, and the list is refreshed at
        // once.
        if (!File.Exists(selected.PortName))
        {
            message.Text = "Адаптер отключён. Подключите его заново.";
            await RefreshPorts(true);
            return;
        }
        // This attempt's generation. Disconnect or a newer attempt changes it, and the checks
        // after the await then discard this result.
        var current = ++generation;
        var cancellation = new CancellationTokenSource();
        lock (connectionSync) attempt = cancellation;
        busy = true;
        // Read on the UI thread before the worker starts, since the worker must not touch the
        // selector.
        var bcmbus = IsBcmbus;
        message.Text = "Проверяем связь с " + (bcmbus ? "BCMBUS" : "MBGW15") + "…";
        SetState();
        SerialTransport? candidate = null;
        try
        {
            candidate = await Task.Run(() =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                var transport = new SerialTransport(new ComChannel(selected.PortName));
                // The expected device type depends only on the selected module; the two values are
                // passed through unchanged.
                transport.ExpectedDeviceType = bcmbus ? 1702 : 1715;
                try
                {
                    // Registers the transport as pending only if this attempt is still current. A
                    // Disconnect that already cleared attempt makes it throw instead, and the
                    // catch disposes the transport.
                    lock (connectionSync)
                    {
                        if (!ReferenceEquals(attempt, cancellation))
                            throw new OperationCanceledException();
                        pending = transport;
                    }
                    cancellation.Token.ThrowIfCancellationRequested();
                    transport.Hello();
                    cancellation.Token.ThrowIfCancellationRequested();
                    return transport;
                }
                catch
                {
                    transport.Dispose();
                    throw;
                }
            });
            // The attempt succeeded, but the window is closing or a Disconnect happened meanwhile,
            // so the transport is released rather than used.
            if (closing || generation != current)
            {
                candidate.Dispose();
                return;
            }
            active = candidate;
            lock (connectionSync)
                if (ReferenceEquals(pending, candidate)) pending = null;
            SetServer(active, selected.PortName);
            // Remembers the adapter only when saving succeeded, so the in-memory preference
            // matches what was stored.
            if (preferences.Save(selected))
                remembered = new AdapterSelection { PortName = selected.PortName, Description = selected.Description, DeviceId = selected.DeviceId };
            message.Text = "Настройки откроются в браузере.";
            monitor.Start();
        }
        catch (Exception error)
        {
            // Errors from a stale attempt are ignored; a current one resets the connection state
            // before showing the explanation.
            if (!closing && generation == current)
            {
                Disconnect();
                message.Text = Explain(error, selected.PortName);
            }
        }
        finally
        {
            if (candidate != null && (closing || current != generation))
                candidate.Dispose();
            // Only the current attempt clears busy and attempt; a stale one leaves that to whoever
            // moved the generation, such as Disconnect, which already reset busy.
            if (!closing && current == generation)
            {
                busy = false;
                lock (connectionSync)
                    if (ReferenceEquals(attempt, cancellation)) attempt = null;
                SetState();
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Walks the InnerException chain so an access error wrapped by the transport still yields the
    /// port-access message. Any other error shows its own message, or a cancel notice for
    /// OperationCanceledException.
    /// </summary>
    private static string Explain(Exception error, string port)
    {
        for (var inner = error; inner != null; inner = inner.InnerException)
        {
            if (inner is UnauthorizedAccessException ||
                inner is IOException && (inner.HResult & 0xffff) == 13)
                return "Не удалось открыть " + port +
                       ". Проверьте, не занят ли порт другой программой и разрешён ли доступ вашей учётной записи (обычно группа dialout).";
        }
        return error is OperationCanceledException ? "Подключение отменено." : error.Message;
    }

    /// <summary>
    /// Probes the active link once per monitor tick. monitoring prevents overlapping probes, since
    /// the timer keeps ticking while one is awaited.
    /// </summary>
    private async Task CheckConnection()
    {
        // Captured before the await; the result is applied only if this same transport is still
        // active in the same generation.
        var transport = active;
        if (transport == null || busy || monitoring || closing) return;
        var current = generation;
        monitoring = true;
        try
        {
            var probe = await Task.Run(transport.ProbeConnection);
            if (closing || current != generation || !ReferenceEquals(active, transport)) return;
            // Lost tears the connection down; Busy changes nothing; any other result updates
            // restarting and shows a recovery note after a restart ends.
            if (probe == LinkProbe.Lost)
            {
                Disconnect();
                message.Text = "Связь с модулем потеряна. " +
                               "Проверьте питание и RS-485, затем подключитесь снова.";
            }
            else if (probe != LinkProbe.Busy)
            {
                var wasRestarting = restarting;
                restarting = probe == LinkProbe.Restarting;
                if (restarting)
                    message.Text = "Устройство перезагружается…";
                else if (wasRestarting)
                    message.Text = "Связь восстановлена. Откройте настройки.";
                SetState();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!closing && current == generation)
            {
                Disconnect();
                message.Text = Explain(error, "адаптеру");
            }
        }
        finally
        {
            monitoring = false;
        }
    }

    /// <summary>
    /// Always tears everything down, whether connected, mid-attempt or in demo. It runs on the UI
    /// thread and is also called from Closing.
    /// </summary>
    private void Disconnect()
    {
        monitor.Stop();
        // Invalidates every in-flight connect or probe, whose completion checks then discard their
        // results.
        ++generation;
        restarting = false;
        CancellationTokenSource? cancellation;
        SerialTransport? pendingTransport;
        // Both fields are taken and cleared under the lock, while cancel and dispose run after it
        // is released, so the worker can still take the lock meanwhile.
        lock (connectionSync)
        {
            cancellation = attempt;
            attempt = null;
            pendingTransport = pending;
            pending = null;
        }
        cancellation?.Cancel();
        pendingTransport?.Dispose();
        var transport = active;
        active = null;
        transport?.Dispose();
        demo?.Dispose();
        demo = null;
        // Keeps the server but detaches it from any device; during closing the Closing handler
        // disposes the server instead.
        if (!closing) server?.SetTransport(null, "");
        busy = false;
        if (!closing)
        {
            message.Text = "Можно подключиться снова.";
            SetState();
        }
    }

    /// <summary>
    /// async void because it is a click handler; every failure is caught so nothing escapes to the
    /// dispatcher.
    /// </summary>
    private async void OpenSettings()
    {
        if (server == null) return;
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // ArgumentList passes the URL as one argument without shell parsing; the process
                // exit code then reports whether a browser could be launched.
                var info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                info.ArgumentList.Add(server.StartUrl);
                using var process = Process.Start(info);
                if (process == null) throw new IOException("Браузер не запущен");
                await process.WaitForExitAsync();
                if (process.ExitCode != 0 && !closing)
                    message.Text = "Браузер не открылся. Проверьте браузер по умолчанию и " +
                                   "xdg-utils.";
            }
            else
                Process.Start(new ProcessStartInfo(server.StartUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            message.Text = "Не удалось открыть браузер. Установите браузер по умолчанию и xdg-utils.";
        }
    }

    /// <summary>
    /// Shows a modal help dialog for the selected module: switch diagram, wiring steps and how to
    /// return to normal mode.
    /// </summary>
    private async Task ShowHelp()
    {
        if (IsBcmbus)
        {
            var bcBody = new StackPanel { Margin = new Thickness(24), Spacing = 20 };
            bcBody.Children.Add(Label("BCMBUS · Настройка (Service)", 28, true));
            var bcGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("240,28,*") };
            var bcDiagram = BcmbusSwitchDiagram.Create();
            bcGrid.Children.Add(bcDiagram);
            var bcInstr = Label(
                "1. Выключите питание модуля.\n\n" +
                "2. Установите переключатели:\n" +
                "    X16\u00A0=\u00A00, X1\u00A0=\u00A00.\n\n" +
                "3. Подключите адаптер к RS485_EXT:\n" +
                "    A → A, B → B.\n" +
                "    Общий провод → GND_EXT_BUS.\n" +
                "    Не используйте IOBUS для подключения ПК.\n\n" +
                "4. Включите питание модуля\n" +
                "    и нажмите «Подключиться».\n\n" +
                "После настройки выключите питание,\n" +
                "верните рабочий адрес X16/X1\n" +
                "и включите модуль.\n\n" +
                "CFG — рабочие параметры RTU.\n" +
                "Для настройки из программы: CFG\u00A0=\u00A00.\n" +
                "Сервисная связь: 115200\u00A08N1.");
            Grid.SetColumn(bcInstr, 2);
            bcGrid.Children.Add(bcInstr);
            bcBody.Children.Add(bcGrid);
            // This dialog sizes its height to the content, while the other branch uses a fixed
            // height with scrolling.
            var dialogBc = new Window
            {
                Title = "Подключение BCMBUS",
                Width = 820,
                SizeToContent = SizeToContent.Height,
                MinWidth = 780,
                MinHeight = 0,
                FontFamily = BrandFont,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new ScrollViewer { Content = bcBody, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
            };
            var bcClose = ActionButton("Понятно", true);
            bcClose.HorizontalAlignment = HorizontalAlignment.Right;
            bcClose.Width = 160;
            bcClose.Click += (_, _) => dialogBc.Close();
            bcBody.Children.Add(bcClose);
            // The early return keeps the default module's dialog from also opening after this one
            // closes.
            await dialogBc.ShowDialog(this);
            return;
        }
        var body = new StackPanel { Margin = new Thickness(26), Spacing = 18 };
        body.Children.Add(Label("Режим устройства", 27, true));
        body.Children.Add(SwitchDiagram.Create());
        var instructions = Label(
            "1. Выключите питание модуля.\n" +
            "2. Найдите синий переключатель SW2 рядом с разъёмом SWD. Светлый ползунок — его подвижная часть.\n" +
            "3. Для настройки (Service) сдвиньте ползунок от надписи ON.\n" +
            "4. Подключите A к A, B к B и GND к GND порта COM1.\n" +
            "5. Подайте питание 24 В и подключитесь в программе.\n\n" +
            "После настройки выключите питание, сдвиньте SW2 к ON (Работа / Run) и включите модуль.\n\n" +
            "COM1 — разъём модуля. Порт адаптера Linux имеет имя /dev/tty…");
        body.Children.Add(instructions);
        var dialog = new Window
        {
            Title = "Подключение MBGW15",
            Width = 760,
            Height = 790,
            MinWidth = 640,
            MinHeight = 500,
            FontFamily = BrandFont,
            Background = Brushes.White,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        };
        var close = ActionButton("Понятно", true);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Width = 170;
        close.Click += (_, _) => dialog.Close();
        body.Children.Add(close);
        await dialog.ShowDialog(this);
    }
}
