/*
 * Sets up the application: the Fluent light theme, the UI font, and code-built styles keyed by
 * button and text classes. It then creates the main window, and under --smoke-test renders and
 * verifies it before exiting. Style, Add, Fill and Dialog turn a selector lambda plus
 * property/value pairs into Setters, and append them to Styles in call order. Because of that
 * order, a later style of equal specificity wins. Hover, pressed and focus fills target the button
 * template's PART_ContentPresenter, where the Fluent button template draws its background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Alrero.Offline.Desktop;

public sealed class App : Application
{
    public override void Initialize()
    {
        // The theme is added before every custom style, so the custom styles follow it in the
        // collection.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
        // Fonts are chosen before any window is built, so every control starts in the CJK-capable family.
        Typography.Initialize();
        // FontFamily is set on Window, and every control inside inherits it.
        Styles.Add(Style(x => x.OfType<Window>(), (TemplatedControl.FontFamilyProperty, Typography.UiFont)));
        // Main window buttons, in the theme colours MainWindow declares.
        Fill("primary", "#C95716", "#B04A12", "#96400F", "#FFFFFF");
        Fill("danger", "#FFFFFF", "#FBEDEB", "#F5DAD6", "#B44237");
        // Fill takes the rest, hover and pressed fills, then the text colour. An alpha of 00 in
        // the rest colour makes these buttons transparent until hovered.
        Fill("quiet", "#00FFFFFF", "#F0F2F5", "#E3E7ED", "#424A57");
        Fill("navigation", "#00FFFFFF", "#F0F2F5", "#E3E7ED", "#242831");
        // Fill only sets background and foreground, so the danger border is added separately.
        Add(x => x.OfType<Button>().Class("danger"), (Button.BorderBrushProperty, Brush("#B44237")));
        Add(x => x.OfType<Button>().Class("navigation"), (Layoutable.HorizontalAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch), (TemplatedControl.PaddingProperty, new Thickness(4, 8)));
        // The active navigation tint goes on the template presenter, the same part the hover and
        // pressed fills target.
        Add(x => x.OfType<Button>().Class("navigation").Class("active").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Brush("#FFF5EF")));
        // Hiding the marker with opacity keeps its layout space, so the active and inactive
        // buttons line up; the next style reveals it.
        Add(x => x.OfType<Border>().Class("navigation-marker"), (Visual.OpacityProperty, 0.0));
        Add(x => x.OfType<Button>().Class("navigation").Class("active").Descendant().OfType<Border>().Class("navigation-marker"), (Visual.OpacityProperty, 1.0));
        Add(x => x.OfType<Button>().Class("pool"), (TemplatedControl.BackgroundProperty, Brush("#FFFFFF")), (TemplatedControl.BorderBrushProperty, Brush("#C6CDD8")),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)), (ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch));
        Add(x => x.OfType<Button>().Class("pool").Class("active").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Brush("#FFF5EF")), (ContentPresenter.BorderBrushProperty, Brush("#C95716")));
        // The check mark uses IsVisible instead, so an inactive pool button reserves no room for
        // it.
        Add(x => x.OfType<TextBlock>().Class("pool-check"), (Visual.IsVisibleProperty, false));
        Add(x => x.OfType<Button>().Class("pool").Class("active").Descendant().OfType<TextBlock>().Class("pool-check"), (Visual.IsVisibleProperty, true));
        Add(x => x.OfType<TextBlock>().Class("pool-id"), (TextBlock.ForegroundProperty, Brush("#687384")));
        Add(x => x.OfType<Button>().Class("pool").Class("active").Descendant().OfType<TextBlock>().Class("pool-id"), (TextBlock.ForegroundProperty, Brush("#C95716")));
        Add(x => x.OfType<TextBox>().Class("console"), (TemplatedControl.BackgroundProperty, Brush("#F5F6F8")), (TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        // Dialog actions: 40 px, a visible border in every state, and a fill of their own at rest,
        // with keyboard focus, on hover and pressed (declared in that order, so pressed wins).
        Add(x => x.OfType<Button>().Class("dialog-action"), (Layoutable.HeightProperty, 40.0), (Layoutable.MinWidthProperty, 96.0),
            (ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center), (TemplatedControl.PaddingProperty, new Thickness(18, 0)));
        // Not(destructive) and Class(destructive) split the dialog-action buttons into two groups,
        // so only one palette ever applies to a button.
        Dialog(x => x.Not(y => y.Class("destructive")), "#FFFFFF", "#F0F2F5", "#E9EDF3", "#DCE1E8", "#8A94A3", "#242831");
        Dialog(x => x.Class("destructive"), "#B44237", "#9E372D", "#A33D32", "#862E25", "#862E25", "#FFFFFF");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            desktop.MainWindow = new MainWindow();
            // The check waits for Opened so the window has real bounds to render. Its result, 0 or
            // 1, becomes the process exit code.
            if (args.Contains("--smoke-test"))
                desktop.MainWindow.Opened += async (_, _) => desktop.Shutdown(await SmokeTestAsync((MainWindow)desktop.MainWindow, args));
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Hidden regression entry: <c>--smoke-test OUT.png [--verify-chip-picker PICKER.png]</c> renders
    /// every page beside OUT.png and runs the window's own checks; the exit code says whether all passed.
    /// </summary>
    private static async Task<int> SmokeTestAsync(MainWindow window, string[] args)
    {
        // Returns the value after the flag. If the flag is absent or is the last argument, the
        // fallback is used; for example, a bare "--smoke-test" gives "smoke/alrero.png".
        string Argument(string name, string fallback) => Array.IndexOf(args, name) is >= 0 and var at && at + 1 < args.Length ? args[at + 1] : fallback;
        var output = Path.GetFullPath(Argument("--smoke-test", "smoke/alrero.png"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // Fixed pauses, 300 ms here and 150 ms after each tab switch, give layout time before
            // each capture.
            await Task.Delay(300);
            for (var page = 0; page < window.WorkspacePageCount; page++)
            {
                window.SelectSmokeTab(page);
                await Task.Delay(150);
                // For example, output /tmp/a.png gives /tmp/a-page1.png, /tmp/a-page2.png, and so
                // on.
                var file = Path.Combine(Path.GetDirectoryName(output)!, $"{Path.GetFileNameWithoutExtension(output)}-page{page + 1}.png");
                using var bitmap = new RenderTargetBitmap(new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height));
                bitmap.Render(window);
                bitmap.Save(file, new PngBitmapEncoderOptions());
            }
            window.SelectSmokeTab(0);
            Console.WriteLine($"PASS: {window.WorkspacePageCount} workspace pages rendered beside {output}.");
            // If the flag has no path after it, the picker image path falls back to the output
            // path itself.
            if (args.Contains("--verify-chip-picker")) await window.VerifyChipPickerAsync(Path.GetFullPath(Argument("--verify-chip-picker", output)));
            // These checks run in sequence. The first exception skips the rest and exits with 1.
            await ConfirmationDialog.VerifyAsync(window, output);
            await MainWindow.VerifyDiscoveryAsync();
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("FAIL: " + ex);
            return 1;
        }
    }

    private static IBrush Brush(string color) => SolidColorBrush.Parse(color);

    /// <summary>
    /// Setters are added in the order given; a later setter of the same property overrides an
    /// earlier one.
    /// </summary>
    private static Style Style(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    private void Add(Func<Selector?, Selector> selector, params (AvaloniaProperty, object?)[] setters) => Styles.Add(Style(selector, setters));

    private void Fill(string @class, string rest, string hover, string pressed, string foreground)
    {
        // The rest fill goes on the Button itself; the state fills below go on its presenter.
        Add(x => x.OfType<Button>().Class(@class), (TemplatedControl.BackgroundProperty, Brush(rest)), (TemplatedControl.ForegroundProperty, Brush(foreground)));
        // Each state style also sets the foreground on the presenter, so hover and pressed keep
        // the class's text colour.
        foreach (var (state, fill) in new[] { (":pointerover", hover), (":pressed", pressed) })
            Add(x => x.OfType<Button>().Class(@class).Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                (ContentPresenter.BackgroundProperty, Brush(fill)), (ContentPresenter.ForegroundProperty, Brush(foreground)));
    }

    private void Dialog(Func<Selector, Selector> kind, string rest, string focus, string hover, string pressed, string border, string foreground)
    {
        // A null state yields the at-rest selector, which has no pseudo-class.
        Selector Chrome(Selector? x, string? state)
        {
            var button = kind(x.OfType<Button>().Class("dialog-action"));
            return (state is null ? button : button.Class(state)).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");
        }
        // Added as rest, focus, hover, then pressed. A button that is focused, hovered and pressed
        // all at once takes the pressed fill.
        foreach (var (state, fill) in new[] { ((string?)null, rest), (":focus-visible", focus), (":pointerover", hover), (":pressed", pressed) })
            Add(x => Chrome(x, state), (ContentPresenter.BackgroundProperty, Brush(fill)), (ContentPresenter.BorderBrushProperty, Brush(border)),
                (ContentPresenter.BorderThicknessProperty, new Thickness(1)), (ContentPresenter.ForegroundProperty, Brush(foreground)));
    }
}
