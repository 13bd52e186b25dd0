/*
 * Builds the desktop window and connects its controls to the shared host services. The constructor
 * resolves the data folder and seeds the chip library there. It then creates the USB transport,
 * client, NetOcd service and flash job manager, builds every control and places them with
 * BuildWindow. It also hooks cancellation, library loading on open and, outside smoke tests, the
 * traffic timer and USB monitor. The chip picker is an AutoCompleteBox over DeviceOption wrappers
 * that filters by model substring, and ReloadDeviceChoices rebuilds its items from _devices.
 * VerifyChipPickerAsync drives that picker with sample chips in smoke-test runs and then restores
 * the real library.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Packaging;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Usb;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alrero.Offline.Desktop;

/// <summary>
/// Responsive Avalonia workspace. All device operations remain in shared host services:
/// the UI only owns presentation and file selection.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Hex colour strings for the theme, turned into brushes through Brush, as the window
    /// background shows.
    /// </summary>
    private const string ThemeCanvas = "#F5F6F8";
    private const string ThemeSidebar = "#FFFFFF";
    private const string ThemeBorder = "#C6CDD8";
    private const string ThemeText = "#242831";
    private const string ThemeMuted = "#687384";
    private const string ThemeAccent = "#C95716";
    private const string ThemeSuccess = "#277454";
    private const string ThemeError = "#B44237";
    private const string ThemeAccentSoft = "#FFF5EF";
    private const string ThemeInset = "#F5F6F8";

    /// <summary>
    /// The log is created disabled, and it reaches the USB layer only when the constructor builds
    /// the LibUsb transport itself.
    /// </summary>
    private readonly UsbTrafficLog _trace = new(enabled: false, showPayloads: false);
    private readonly IAlreroTransport _transport;
    private readonly AlreroClient _client;
    private readonly DeviceLibrary _library;
    private readonly INetOcdService _netOcd;
    private readonly FlashJobManager _jobs;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The cancel button cancels this source and _job together, and either may be null when nothing
    /// is running.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private Task _operation = Task.CompletedTask;
    private FlashJob? _job;
    private bool _busy, _silentOperation, _closing, _closed, _displayConnected;
    private int _mode = -1;
    private long _traceCursor;
    private IReadOnlyList<DeviceLibraryDevice> _devices = [];
    private string[] _firmwarePaths = [];
    private string? _otaPath, _onlinePath, _pickerDirectory;
    /// <summary>
    /// Path of the text file that keeps the last HEX picker folder, read once in the constructor.
    /// </summary>
    private readonly string _pickerSettings;
    private readonly TextBlock _connection;
    private readonly TextBlock _formatSummary;
    private readonly TextBlock _librarySummary;
    private readonly TextBlock _state;
    private readonly TextBlock _connectionMode;
    private readonly TextBlock _connectionCapacity;
    private readonly TextBlock _poolHint;
    private readonly TextBox _log;
    private readonly ProgressBar _progress;
    private readonly Button _cancel;
    private readonly StackPanel _navigation;
    private readonly Grid _slotTiles;
    private readonly List<Button> _navigationButtons = [];
    private readonly ContentControl _workspace;
    private readonly StackPanel _toolbar;
    private readonly List<Control> _pages = [];
    private Border? _sidebar, _logCard;
    private Grid? _shell, _workArea;

    private Control? _targetPicker;
    private readonly Border _offlineTargetHost = new();
    private readonly Border _onlineTargetHost = new();
    private bool _compact;

    // Offline
    private readonly AutoCompleteBox _device;
    private IReadOnlyList<AlreroSlotInfo> _deviceSlots = [];
    private AlreroSlotInfo? _selectedSlot;
    private readonly ComboBox _capacity;
    private readonly WrapPanel _firmwareCards;
    private readonly TextBox _name;
    private readonly ComboBox _power, _ram, _erase, _verify, _start, _finish;
    private readonly TextBox _baud, _count, _pre, _post;
    private readonly CheckBox _smart, _encryption;
    private readonly WrapPanel _otaCards;
    private readonly CheckBox _reboot;

    // Online
    private readonly ComboBox _probes;
    private readonly TextBox _onlineFile, _frequency;
    private readonly ComboBox _onlineErase;
    private readonly CheckBox _compatible, _onlineVerify, _onlineReset;
    private readonly ComboBox _sources;
    private readonly DispatcherTimer _timer;
    private readonly Button _refreshProbesButton;

    private UsbDeviceMonitor? _deviceMonitor;
    private string? _sessionUsbLocation, _activeDeviceLocation;
    private bool _deviceRemovedDuringOperation;
    private bool _expectedDeviceTransition;
    private long _connectionRevision, _lastVerifiedPresenceAt;

    /// <summary>
    /// Passing null for both makes the private constructor create the LibUsb transport and the
    /// NetOcdService itself.
    /// </summary>
    public MainWindow() : this(null, null) { }
    private MainWindow(IAlreroTransport? transport, INetOcdService? netOcd)
    {
        Title = "Alrero Offline · Desktop " + HostVersion.Current.Version;
        Width = 1280; Height = 900; MinWidth = 860; MinHeight = 640;
        Background = Brush(ThemeCanvas);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Light);
        TextOptions.SetBaselinePixelAlignment(this, BaselinePixelAlignment.Aligned);
        var data = ResolveDataDirectory();
        var library = Path.Combine(data, "device-library");
        SeedBuiltinLibrary(library);
        _pickerSettings = Path.Combine(data, "hex-picker-directory.txt");
        try
        {
            // The stored text is trimmed so that a trailing newline in the file does not become
            // part of the folder path.
            if (File.Exists(_pickerSettings)) _pickerDirectory = File.ReadAllText(_pickerSettings).Trim();
        }
        catch (IOException)
        {
            // The picker location is a convenience; being unable to read it never blocks a
            // flash workflow.
        }

        _library = new DeviceLibrary(library);
        _transport = transport ?? new LibUsbAlreroTransport(_trace);
        _client = new AlreroClient(_transport);
        _netOcd = netOcd ?? new NetOcdService();
        // The job manager shares the window's NetOcd service, and its pack catalog reads the same
        // device library as the offline page.
        _jobs = new FlashJobManager(_netOcd, new PackCatalog(_library), NullLogger<FlashJobManager>.Instance);

        _connection = new TextBlock { Text = "未连接设备", TextWrapping = TextWrapping.Wrap };
        _state = new TextBlock { Text = "就绪", TextWrapping = TextWrapping.Wrap };
        _log = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = Typography.CodeFont, MinHeight = 130 };
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 };
        _cancel = new Button { Content = "取消任务", IsEnabled = false };
        _workspace = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _device = CreateChipPicker();
        // Capacities double from 4 to 1024 KiB, and 256 is passed as the initial choice.
        _capacity = Select(new[] { 4, 8, 16, 32, 64, 128, 256, 512, 1024 }, x => $"{x} KiB", 256);
        _firmwareCards = new WrapPanel { Orientation = Orientation.Horizontal };
        _name = new TextBox();
        // The discard arm labels every other power mode, so any value besides None, V18 and V33
        // shows as "5 V".
        _power = Select(Enum.GetValues<TargetPowerMode>(), x => x switch { TargetPowerMode.None => "自供电", TargetPowerMode.V18 => "1.8 V", TargetPowerMode.V33 => "3.3 V", _ => "5 V" }, TargetPowerMode.V33);
        _baud = new TextBox { Text = "10000000" };
        _count = Input("留空表示无限制");
        _ram = Select(new[] { 100, 80 }, x => $"{x}%", 100);
        _erase = Select(Enum.GetValues<TargetEraseMode>(), x => x.ToString(), TargetEraseMode.Combined);
        // Any verify mode other than Full and Crc32 falls to the discard label.
        _verify = Select(Enum.GetValues<TargetVerifyMode>(), x => x switch { TargetVerifyMode.Full => "完整校验", TargetVerifyMode.Crc32 => "CRC32", _ => "不校验" }, TargetVerifyMode.Crc32);
        _start = Select(Enum.GetValues<TargetStartAction>(), x => ActionLabel(x.ToString()), TargetStartAction.Connect);
        _finish = Select(Enum.GetValues<TargetCompletionAction>(), x => ActionLabel(x.ToString()), TargetCompletionAction.Reset);
        _smart = new CheckBox { Content = "智能烧录：跳过相同扇区" };
        _encryption = new CheckBox { Content = "SWD 加密传输", IsChecked = true };
        _pre = ScriptInput(); _post = ScriptInput();
        _otaCards = new WrapPanel { Orientation = Orientation.Horizontal };
        _reboot = new CheckBox { Content = "写入完成后进入升级后的固件", IsChecked = true };

        _probes = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _onlineFile = ReadOnly("未选择在线 HEX");
        _frequency = new TextBox { Text = "2000000" };
        _onlineErase = Select(new[] { "auto", "sector", "chip" }, x => x, "auto");
        _compatible = new CheckBox { Content = "兼容模式", IsChecked = true };
        _onlineVerify = new CheckBox { Content = "完整校验", IsChecked = true };
        _onlineReset = new CheckBox { Content = "烧录后复位", IsChecked = true };
        _sources = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Ticks once a second to call ReadTraffic, but only in non-smoke runs that start it on
        // Opened.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshProbesButton = new Button { Content = "刷新调试器", MinWidth = 104 };
        _formatSummary = Caption("连接 Alrero 后查看当前镜像池配置");
        _librarySummary = Caption("芯片库待加载");
        _connectionMode = Caption("等待 USB 设备");
        _connectionCapacity = Caption("—");
        _poolHint = Caption("连接设备后选择镜像池");
        _navigation = new StackPanel { Spacing = 5 };
        _slotTiles = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 8, RowSpacing = 8 };

        // BuildWindow runs after all controls above exist, because it places those already-built
        // instances.
        Content = BuildWindow();
        // Cancelling is only a request: the state text changes at once, and the running operation
        // or job ends on its own.
        _cancel.Click += (_, _) =>
        {
            _operationCancellation?.Cancel(); _job?.Cancel();
            _state.Text = "正在取消…";
        };
        // StartOperation receives the library reload, so the chip list fills only after the window
        // opens.
        Opened += (_, _) => StartOperation("加载芯片库", ReloadLibraryAsync);
        _timer.Tick += (_, _) => ReadTraffic();
        // Smoke-test runs start neither the traffic timer nor the USB device monitor.
        if (!Environment.GetCommandLineArgs().Contains("--smoke-test"))
        {
            // The monitor reports device snapshots to ReconcileDeviceSnapshotAsync and writes its
            // messages through AppendLog.
            _deviceMonitor = new UsbDeviceMonitor(ReconcileDeviceSnapshotAsync, AppendLog);
            // This second Opened handler runs after the library-load handler, since event handlers
            // are invoked in subscription order.
            Opened += (_, _) => { _timer.Start(); _deviceMonitor.Start(); };
        }
        Closing += OnClosing;
    }

    private static AutoCompleteBox CreateChipPicker()
    {
        // Mode=Dropdown text box: every keystroke lists ALL chips whose model contains the
        // typed letters (case-insensitive); picking one selects it and keeps its model visible
        // in the same input. IsTextCompletionEnabled=false keeps typed text verbatim (no
        // select-the-first-match behaviour) and ClearSelectionOnLostFocus=false preserves the
        // chosen chip when focus moves to another control. MinimumPrefixLength=0 shows the full
        // list before anything is typed.
        var picker = new AutoCompleteBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinimumPrefixLength = 0,
            MinimumPopulateDelay = TimeSpan.Zero,
            MaxDropDownHeight = 320,
            IsTextCompletionEnabled = false,
            ClearSelectionOnLostFocus = false,
            ValueMemberBinding = new Avalonia.Data.Binding("Device.Name"),
            ItemFilter = (query, item) =>
            {
                // Non-DeviceOption items never match. A null query becomes empty, and an empty or
                // whitespace-only query matches every chip because Contains("") is true. For
                // example, "f405" matches "AT32F405CBU7" and "STM32F405RGT6" but not
                // "STM32H743VITx".
                if (item is not DeviceOption option) return false;
                var needle = (query ?? "").Trim();
                return option.Device.Name.Contains(needle, StringComparison.OrdinalIgnoreCase);
            },
            ItemTemplate = new FuncDataTemplate<DeviceOption>((option, _) =>
            {
                // Returning null for a null item leaves that row without content instead of
                // throwing on option.Device.
                if (option is null) return null;
                var panel = new StackPanel { Spacing = 3, Margin = new Thickness(4, 6) };
                // Each row shows the model in semibold with its source name below it, muted and
                // trimmed with an ellipsis when too wide.
                panel.Children.Add(new TextBlock { Text = option.Device.Name, FontWeight = FontWeight.SemiBold });
                panel.Children.Add(new TextBlock
                {
                    Text = option.Device.SourceName, FontSize = 12, Foreground = Brush(ThemeMuted),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                return panel;
            })
        };
        return picker;
    }

    private void ReloadDeviceChoices()
    {
        // Selection and typed text are captured before ItemsSource is replaced so they can be
        // restored afterwards.
        var selected = (_device.SelectedItem as DeviceOption)?.Device;
        var typed = _device.Text;
        // The wrappers are new on every reload, so the old selection is found again by comparing
        // Device with == and not by wrapper reference.
        var options = _devices.Select(device => new DeviceOption(device)).ToArray();
        _device.ItemsSource = options;
        _device.SelectedItem = options.FirstOrDefault(option => option.Device == selected);
        // When the previous chip is gone, or none was chosen, the user's typed query is put back
        // in place of an empty field.
        if (_device.SelectedItem is null) _device.Text = typed;
        // The placeholder asks for a pack import when the library is empty, and otherwise invites
        // a model search.
        _device.PlaceholderText = options.Length == 0 ? "暂无芯片，请先导入 Pack" : "输入型号搜索并选择芯片";
    }

    internal async Task VerifyChipPickerAsync(string outputPath)
    {
        // Hidden regression entry: `--smoke-test --verify-chip-picker <png>` reproduces one
        // chip input's whole search lifecycle — all filtered matches, keyboard pick, in-field
        // commit, cross-page selection share, edit-clears-target — against the REAL picker and
        // the REAL filter predicate. It touches no device and restores the application's chip
        // library before returning.
        if (!Environment.GetCommandLineArgs().Contains("--smoke-test"))
            throw new InvalidOperationException("Chip picker regression requires --smoke-test.");
        // The real library, selection and text are saved here and restored in the finally block
        // whatever the test outcome.
        var originalDevices = _devices;
        var selected = (_device.SelectedItem as DeviceOption)?.Device;
        var query = _device.Text;
        try
        {
            // Page 0 is shown and layout forced so the picker is in the visual tree before its
            // popup and key events are used.
            ShowPage(0);
            _workspace.UpdateLayout();
            // Four devices, three of which contain "F405", so a lowercase "f405" query proves
            // multiple simultaneous case-insensitive matches.
            _devices =
            [
                new DeviceLibraryDevice("AT32F405CBU7", "artery", "Artery AT32F405"),
                new DeviceLibraryDevice("AT32F405KBU7", "artery", "Artery AT32F405"),
                new DeviceLibraryDevice("STM32F405RGT6", "st", "ST STM32F4"),
                new DeviceLibraryDevice("STM32H743VITx", "st", "ST STM32H7")
            ];
            // Clearing selection and text first makes ReloadDeviceChoices start from an empty
            // field with nothing to restore.
            _device.SelectedItem = null;
            _device.Text = "";
            ReloadDeviceChoices();

            // One input, lowercase and case-insensitive: all three "f405" containments show at
            // once, and typing itself selects nothing (no completion).
            if ((await TypeChipQueryAsync("f405")).Length != 3 || !_device.IsDropDownOpen || _device.SelectedItem is not null)
                throw new InvalidOperationException("One chip input must show all case-insensitive matches without selecting the first partial match.");
            // Single throws unless the picker has exactly one Popup, and a null child only skips
            // the screenshot.
            var list = _device.GetVisualDescendants().OfType<Popup>().Single().Child;
            if (list is not null)
            {
                // The bitmap takes the list's bounds truncated to whole pixels. The file name is
                // derived from outputPath, so "/tmp/shot.png" produces
                // "/tmp/shot-chip-matches.png".
                using var first = new RenderTargetBitmap(new PixelSize((int)list.Bounds.Width, (int)list.Bounds.Height));
                first.Render(list);
                first.Save(Path.Combine(Path.GetDirectoryName(outputPath)!, Path.GetFileNameWithoutExtension(outputPath) + "-chip-matches.png"),
                    new PngBitmapEncoderOptions());
            }

            // Keyboard Down+Enter commits the highlighted match into this same input.
            _device.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Down });
            // Down highlights the first match and Enter commits it, which should write its model
            // into the text and close the drop-down.
            _device.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
            var chosen = _device.SelectedItem as DeviceOption;
            if (chosen is null || !chosen.Device.Name.Contains("F405") ||
                _device.Text != chosen.Device.Name || _device.IsDropDownOpen)
                throw new InvalidOperationException("Choosing a chip must commit its model into the same input and close the match list.");
            // Moving focus to the name box exercises ClearSelectionOnLostFocus = false, so the
            // chosen chip must survive.
            _name.Focus();
            if (!ReferenceEquals(_device.SelectedItem, chosen))
                throw new InvalidOperationException("Leaving the chip input must preserve the chosen target.");

            // The online page shares the same chip selection.
            ShowPage(1);
            _workspace.UpdateLayout();
            // The short delay gives the dispatcher time to finish the page switch before the
            // shared selection is checked.
            await Task.Delay(150);
            if (!ReferenceEquals(_device.SelectedItem, chosen) || _device.Text != chosen.Device.Name)
                throw new InvalidOperationException("Offline and online pages must share the chip selection.");

            // Editing the model clears the target; clearing the text clears too.
            if ((await TypeChipQueryAsync("H743")).Length != 1 || _device.SelectedItem is not null)
                throw new InvalidOperationException("Editing a model must clear the previous target while showing new matches.");
            // An unmatched query must show an empty list and must not keep the earlier target.
            if ((await TypeChipQueryAsync("NO_MATCHING_CHIP")).Length != 0 || _device.SelectedItem is not null)
                throw new InvalidOperationException("Unmatched text must not retain a flash target.");
            // An empty query matches every chip under the filter, so only the cleared selection is
            // checked here.
            await TypeChipQueryAsync("");
            if (_device.SelectedItem is not null)
                throw new InvalidOperationException("Clearing the chip input must clear the target selection.");
            // Reached only when every check above passed, because each failed check throws before
            // this line.
            Console.WriteLine("PASS: combined chip search, multiple matches, keyboard selection, editing/clear and cross-page selection preservation.");
        }
        finally
        {
            // The drop-down is closed before the sample list is swapped out, so it does not stay
            // open over the restored items.
            _device.IsDropDownOpen = false;
            _devices = originalDevices;
            // The selection is cleared before reloading so ReloadDeviceChoices does not try to
            // keep a sample chip. The saved device is then looked up among the restored options.
            _device.SelectedItem = null;
            ReloadDeviceChoices();
            _device.SelectedItem = _device.ItemsSource!.OfType<DeviceOption>()
                .FirstOrDefault(option => option.Device == selected);
            // When the saved chip is not in the restored library, the saved query text is put back
            // instead.
            if (_device.SelectedItem is null) _device.Text = query;
            // The window is left on page 0, the same page the test switched to at its start.
            ShowPage(0);
        }
    }
}
