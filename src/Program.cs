/*
 * Starts the Avalonia desktop application and chooses its fonts. Typography.Initialize checks a
 * per-OS list of preferred UI families and picks the first one that is installed; if none is, it
 * uses the platform default. The code font is a fallback list that ends with the chosen UI font.
 * Until Initialize runs, both properties hold their default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
namespace Alrero.Offline.Desktop;

internal static class Program
{
    /// <summary>
    /// Windows desktop UI threads need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();
}

internal static class Typography
{
    public static FontFamily UiFont { get; private set; } = FontFamily.Default;
    public static FontFamily CodeFont { get; private set; } = FontFamily.Parse("monospace");

    public static void Initialize()
    {
        FontManager manager = FontManager.Current;
        // A case-insensitive set lets candidate names match installed names that differ only in
        // casing.
        HashSet<string> installed = manager.SystemFonts
            .Select(static font => font.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string? zhUiFont = (OperatingSystem.IsWindows()
                ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "Segoe UI" }
                : OperatingSystem.IsMacOS()
                    ? new[] { "PingFang SC", "Heiti SC", "Noto Sans CJK SC" }
                    : new[] { "Noto Sans CJK SC", "Source Han Sans SC", "WenQuanYi Micro Hei", "Noto Sans SC" })
            .FirstOrDefault(installed.Contains);
        UiFont = zhUiFont == null
            ? manager.DefaultFontFamily
            : new FontFamily(zhUiFont);
        string[] codeCandidates = ["Cascadia Mono", "Consolas", "Menlo", "DejaVu Sans Mono", "Liberation Mono"];
        // If a monospace candidate is installed, the result looks like "Consolas, <UI font>", so
        // glyphs the monospace face lacks fall back to the UI font; if none is installed,
        // "monospace" heads the list.
        CodeFont = FontFamily.Parse((codeCandidates.FirstOrDefault(installed.Contains) ?? "monospace") + ", " + UiFont.Name);
        // With --smoke-test, prints the chosen fonts and the family that matches a sample
        // character under zh-CN culture, or "none" if there is no match.
        if (Environment.GetCommandLineArgs().Contains("--smoke-test"))
        {
            bool matched = manager.TryMatchCharacter(0x70E7, FontStyle.Normal, FontWeight.Normal,
                FontStretch.Normal, UiFont, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
                out Typeface match);
            Console.WriteLine($"Typography: UI={UiFont.Name}; Chinese={(matched ? match.FontFamily.Name : "none")}; code={CodeFont}");
        }
    }
}
