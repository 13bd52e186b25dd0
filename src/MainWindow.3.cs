/*
 * Builds the main window in code: a fixed-width sidebar with brand, page navigation, connection
 * controls and version, and a work area holding the current page, a resizable log panel and a
 * status footer. FirmwareCard makes one removable tile per HEX file, and on each hover it fills
 * the tile's tooltip by asking _client for the slot layout and then inspecting the file against
 * that layout's hash. BuildWindow fills the shared fields (_navigation, _toolbar, _workspace,
 * _log, _state, _progress and others) and wires their events only after every control exists.
 * LogPanel builds the log area and resets the trace cursor when the log is cleared.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Usb;

namespace Alrero.Offline.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a 260×82 grid in which the card button fills the slot and the small remove button
    /// sits over its top-right corner; removeFile is only invoked from that button.
    /// </summary>
    private Control FirmwareCard(string path, Action removeFile)
    {
        // Draws the file outline and places the "HEX" label in the same grid cell, so the label
        // sits on top of the shape.
        var icon = new Grid
        {
            Width = 36,
            Height = 44,
            Children =
            {
                new Avalonia.Controls.Shapes.Path{Data=Geometry.Parse("M3,1 L23,1 33,11 33,43 3,43 Z M23,1 L23,11 33,11"),Fill=Brush("#F0F2F5"),Stroke=Brush(ThemeMuted),StrokeThickness=1,Stretch=Stretch.Uniform,Width=32,Height=42},
                new TextBlock{Text="HEX",FontSize=11,FontWeight=FontWeight.SemiBold,Foreground=Brush(ThemeMuted),HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Center,VerticalAlignment=Avalonia.Layout.VerticalAlignment.Center,Margin=new(0,6,0,0)}
            }
        };
        var info = Page();
        info.Spacing = 4;
        info.VerticalAlignment = VerticalAlignment.Center;
        info.Children.Add(new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = Brush(ThemeText) });
        var caption = Caption("悬停或点击查看文件信息");
        caption.FontSize = 13;
        info.Children.Add(caption);
        var content = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 };
        content.Children.Add(icon);
        Grid.SetColumn(info, 1);
        content.Children.Add(info);
        // The 32-pixel right padding keeps the file name clear of the remove button that is
        // overlaid in the top-right corner.
        var card = new Button
        {
            Content = content,
            Height = 82,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new(12, 12, 32, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brush(ThemeSidebar),
        };
        // Starts as the path plus a reading notice and is replaced on each hover, so the details
        // are never cached between hovers.
        var details = new TextBlock { Text = path + "\n正在读取 HEX 信息…", MaxWidth = 500, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        ToolTip.SetTip(card, details);
        ToolTip.SetShowDelay(card, 250);
        // Captured by this card's handlers only, so each card guards its own reads.
        var reading = false;
        card.PointerEntered += async (_, _) =>
        {
            details.IsVisible = true;
            // Hovering again while a read is still running starts no read, so repeated pointer
            // entries never start overlapping reads. The flag is cleared in finally, so a failed
            // read still lets the next hover try again.
            if (reading) return;
            try
            {
                reading = true;
                // The layout is fetched on every hover, so InspectFileAsync always receives the
                // current layout hash.
                var layout = await _client.GetSlotLayoutAsync();
                var file = await _client.InspectFileAsync(layout.LayoutHash, path);
                // The CRC bytes are reversed before hex encoding, which on a little-endian host
                // prints the most significant byte first; ModifiedUtc is read as Unix seconds and
                // shown in local time.
                details.Text = path + $"\n大小：{FormatFileSize(file.FileLen)}\n大小带PAD：{FormatFileSize(file.PadLen)}\nCRC16：{System.Convert.ToHexString(BitConverter.GetBytes(file.Crc16).Reverse().ToArray())}\n修改：{DateTimeOffset.FromUnixTimeSeconds(file.ModifiedUtc).ToLocalTime():yyyy-MM-dd HH:mm:ss}";
            }
            catch (Exception exception) { details.Text = path + "\n" + exception.Message; }
            finally { reading = false; }
        };
        // Hovering or clicking shows the details and leaving or losing focus hides them, so the
        // tooltip never opens on hover with its only content hidden.
        card.Click += (_, _) => details.IsVisible = true;
        card.PointerExited += (_, _) => details.IsVisible = false;
        card.LostFocus += (_, _) => details.IsVisible = false;
        var slot = new Grid { Width = 260, Height = 82, Margin = new(0, 0, 10, 8), Children = { card } };
        // Wrapped in a lambda so the caller's removal action runs only when the button is clicked.
        var remove = ActionButton("×", () => removeFile());
        remove.Classes.Add("quiet");
        remove.Width = 24;
        remove.Height = 24;
        remove.MinHeight = 24;
        remove.Padding = new(0);
        remove.FontSize = 18;
        remove.HorizontalAlignment = HorizontalAlignment.Right;
        remove.VerticalAlignment = VerticalAlignment.Top;
        remove.Margin = new(0, 4, 4, 0);
        ToolTip.SetTip(remove, "移除此 HEX：" + Path.GetFileName(path));
        // The button only shows "×", so the automation name gives assistive tools the file it
        // removes.
        AutomationProperties.SetName(remove, "移除 " + Path.GetFileName(path));
        slot.Children.Add(remove);
        return slot;
    }

    /// <summary>
    /// Picks the largest unit the size reaches and keeps at most two decimals, for example 1023
    /// gives "1023 B", 1536 gives "1.5 KiB" and 1048576 gives "1 MiB".
    /// </summary>
    private static string FormatFileSize(long size)
    {
        return size >= 1024 * 1024 ? $"{size / 1048576.0:0.##} MiB" : size >= 1024 ? $"{size / 1024.0:0.##} KiB" : $"{size} B";
    }

    /// <summary>
    /// Any mode value other than 1 counts as device mode.
    /// </summary>
    private bool IsDeviceMode => _mode != 1;
    internal int WorkspacePageCount => _pages.Count;

    /// <summary>
    /// Must run before the window is used, since it creates the shared layout fields, and it ends
    /// by syncing navigation, slot tiles and the responsive layout hooks.
    /// </summary>
    private Control BuildWindow()
    {
        // The first column gives the sidebar a fixed width of 184 pixels; the second column gives
        // the work area the rest.
        _shell = new Grid
        {
            ColumnDefinitions = new("184,*")
        };

        // Rows hold brand, page buttons, connection panel, a star spacer and the version, so the
        // version is pushed to the bottom.
        var navigation = new Grid
        {
            Margin = new(14, 22, 14, 16),
            RowDefinitions = new("Auto,Auto,Auto,*,Auto"),
            RowSpacing = 20,
        };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        brand.Children.Add(new Image
        {
            Width = 32,
            Height = 32,
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Alrero-Desktop/Assets/logo.png")))
        });
        brand.Children.Add(new TextBlock { Text = "Alrero", FontSize = 20, FontWeight = FontWeight.Bold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        navigation.Children.Add(brand);

        // Indexed in parallel with PageNames, so PageNames must not have more entries than this
        // array or the loop throws.
        var icons = new[]
        {
            "M3,7 L12,2 21,7 12,12 Z M3,12 L12,17 21,12 M3,17 L12,22 21,17",
            "M13,2 L4,14 11,14 10,22 20,9 13,9 Z",
            "M6,6 L18,6 18,18 6,18 Z M9,9 L15,9 15,15 9,15 Z M9,2 L9,6 M15,2 L15,6 M9,18 L9,22 M15,18 L15,22 M2,9 L6,9 M2,15 L6,15 M18,9 L22,9 M18,15 L22,15",
            "M5,17 L5,21 19,21 19,17 M12,17 L12,3 M6,9 L12,3 18,9",
            "M3,5 L21,5 21,19 3,19 Z M3,14 L21,14 M16,17 L18,17 M8,8 L12,12 M12,8 L8,12",
        };
        for (var i = 0; i < PageNames.Length; i++)
        {
            // Copies the loop index into page so each button's lambda switches to its own page
            // instead of the final value of i.
            var page = i; var item = new Grid { ColumnDefinitions = new("3,17,*"), ColumnSpacing = 12 };
            var marker = new Border { Width = 3, Height = 18, Background = Brush(ThemeAccent), CornerRadius = new(2), Classes = { "navigation-marker" } };
            item.Children.Add(marker);
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(icons[i]),
                Stroke = Brush(ThemeMuted),
                StrokeThickness = 1.3,
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform
            };
            Grid.SetColumn(icon, 1);
            item.Children.Add(icon);
            var text = new TextBlock { Text = PageNames[i], VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetColumn(text, 2);
            item.Children.Add(text);
            var button = ActionButton(PageNames[i], () => SwitchPage(page));
            button.Content = item;
            button.Classes.Add("navigation");
            _navigation.Children.Add(button);
            _navigationButtons.Add(button);
        }
        // The page buttons follow the workspace's enabled state, so they are disabled whenever the
        // workspace is.
        _navigation.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsEnabled") { Source = _workspace });

        Grid.SetRow(_navigation, 1);
        navigation.Children.Add(_navigation);

        var connectionPage = Page(); connectionPage.Spacing = 11;
        var connectionCaption = Caption("连接设备");
        connectionCaption.FontSize = 12;
        connectionPage.Children.Add(connectionCaption);

        var status = Page(); status.Spacing = 10;
        _connection.FontSize = 13;
        _connection.Foreground = Brush(ThemeMuted);
        status.Children.Add(_connection);
        status.Children.Add(_connectionMode);
        var storageCapacity = new Grid { ColumnDefinitions = new("*,Auto") };
        storageCapacity.Children.Add(Caption("NOR Flash"));
        Grid.SetColumn(_connectionCapacity, 1);
        storageCapacity.Children.Add(_connectionCapacity);
        status.Children.Add(storageCapacity);
        connectionPage.Children.Add(Surface(status, 12));

        _toolbar.Orientation = Orientation.Vertical;
        _toolbar.Spacing = 6;
        // The disconnect step ignores the cancellation token and runs SetDisconnected on the UI
        // thread, since the code after the await may resume on another thread.
        var connectionRow = Row(ActionButton("连接", () => StartOperation("连接设备", ConnectAsync)), ActionButton("断开", () => StartOperation("断开连接", async _ =>
        {
            await _client.DisconnectAsync();
            await Dispatcher.UIThread.InvokeAsync(SetDisconnected);
        })));
        connectionRow.ColumnSpacing = 6;
        _toolbar.Children.Add(connectionRow);
        // Reads device info first and then the layout, both under the same operation and token.
        var refreshDevice = ActionButton("刷新设备信息", () => StartOperation("读取设备信息", async ct => { await _client.RefreshDeviceInfoAsync(ct); await RefreshLayoutAsync(ct); }));
        refreshDevice.HorizontalAlignment = HorizontalAlignment.Stretch;
        refreshDevice.Classes.Add("quiet");
        _toolbar.Children.Add(refreshDevice);
        connectionPage.Children.Add(_toolbar);
        Grid.SetRow(connectionPage, 2);
        navigation.Children.Add(connectionPage);

        var versionPage = Page();
        versionPage.Spacing = 4;
        versionPage.Children.Add(Caption("Alrero Desktop"));
        var version = Caption(HostVersion.Current.Version); version.FontFamily = Typography.CodeFont;
        versionPage.Children.Add(version);
        Grid.SetRow(versionPage, 4);
        navigation.Children.Add(versionPage);

        _sidebar = new Border { Child = navigation, Background = Brush(ThemeSidebar), BorderBrush = Brush(ThemeBorder), BorderThickness = new(0, 0, 1, 0) };
        _shell.Children.Add(_sidebar);

        // Rows are the page, a 5-pixel splitter, the log at 125 pixels (kept between 90 and 280)
        // and the footer.
        _workArea = new Grid { RowDefinitions = new("*,5,125,Auto") };
        _workArea.RowDefinitions[0].MinHeight = 140;
        _workArea.RowDefinitions[2].MinHeight = 90;
        _workArea.RowDefinitions[2].MaxHeight = 280;
        _device.PlaceholderText = "输入型号搜索并选择芯片";
        _probes.PlaceholderText = "选择 CMSIS-DAP v2 调试器";
        _sources.PlaceholderText = "暂无来源，请导入 Pack";
        _targetPicker = Field("目标芯片", _device);
        // Page order here sets the index that each navigation button passes to SwitchPage.
        _pages.AddRange(new[] { OfflinePage(), OnlinePage(), LibraryPage(), OtaPage(), FormatPage() });
        _workspace.Margin = new(24, 4, 24, 0);
        // The first page is shown until a navigation button switches it.
        _workspace.Content = _pages[0];
        Grid.SetRow(_workspace, 0); _workArea.Children.Add(_workspace);

        // Sits in the row between the page and the log, so dragging it trades height between those
        // two rows within their limits.
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Rows, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(splitter, 1); _workArea.Children.Add(splitter);
        _logCard = LogPanel(); Grid.SetRow(_logCard, 2); _workArea.Children.Add(_logCard);

        var footer = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), RowSpacing = 8, ColumnSpacing = 12, Margin = new(24, 8, 24, 10) };
        _state.FontSize = 12;
        _state.Foreground = Brush(ThemeMuted);
        _state.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        footer.Children.Add(_state);
        _cancel.Classes.Add("quiet");
        Grid.SetColumn(_cancel, 1);
        footer.Children.Add(_cancel);
        _progress.Height = 3;
        Grid.SetRow(_progress, 1);
        // Spanning both columns lets the thin progress bar run under the status text and the
        // cancel button.
        Grid.SetColumnSpan(_progress, 2);
        footer.Children.Add(_progress);
        Grid.SetRow(footer, 3);
        _workArea.Children.Add(footer);

        Grid.SetColumn(_workArea, 1);
        _shell.Children.Add(_workArea);

        // Handlers are attached after all controls exist, and the initial navigation and slot tile
        // state is applied once here.
        _probes.SelectionChanged += (_, _) => UpdateProbeConnection();
        UpdateNavigation();
        RefreshSlotTiles();
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        return _shell;
    }

    /// <summary>
    /// Stacks a title above a subtitle with 5 pixels between them.
    /// </summary>
    private static Control CardHeaderControl(Control title, Control subtitle)
    {
        var panel = Page();
        panel.Spacing = 5;
        panel.Children.Add(title);
        panel.Children.Add(subtitle);
        return panel;
    }

    /// <summary>
    /// The returned border has only a top edge, which separates the log from the page above it.
    /// </summary>
    private Border LogPanel()
    {
        var panel = new Grid { RowDefinitions = new("Auto,*"), RowSpacing = 8 };
        var header = new DockPanel { LastChildFill = true };
        // The cursor is read again after Clear, so later log reads start from the cleared trace
        // rather than from old entries.
        var clear = ActionButton("清空", () => { _trace.Clear(); _traceCursor = _trace.Read(0).Cursor; _log.Text = ""; }); clear.Classes.Add("quiet");
        var trace = new CheckBox { Content = "USB 数据", FontSize = 13, MinHeight = 24 };
        // An indeterminate (null) check state counts as off.
        trace.IsCheckedChanged += (_, _) => _trace.SetEnabled(trace.IsChecked == true);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Children.Add(trace);
        actions.Children.Add(clear);
        // Docked right and added first, so the caption added last fills the remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        var logCaption = Caption("运行日志");
        logCaption.FontSize = 12;
        header.Children.Add(logCaption);
        panel.Children.Add(header);
        _log.Classes.Add("console");
        _log.FontSize = 12;
        _log.MinHeight = 0;
        _log.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        _log.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
        // The log stretches into the star row, so its height follows the splitter.
        Grid.SetRow(_log, 1); panel.Children.Add(_log);
        return new Border { Child = panel, Background = Brush(ThemeSidebar), BorderBrush = Brush(ThemeBorder), BorderThickness = new(0, 1, 0, 0), Padding = new(24, 10) };
    }
}
