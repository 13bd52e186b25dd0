/*
 * Window-level tests: one opens the main window headlessly and checks its pages and library load,
 * and one runs the built desktop app's smoke test under a virtual X display.
 */
using System.Diagnostics;
using System.Text;
using Alrero.Offline.Desktop;
using Avalonia.Headless.XUnit;

namespace Alrero.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task Window_opens_with_five_pages_and_loads_the_library()
    {
        var window = await Ui.OpenAsync(connected: false);
        // Assumes the library load has been logged by the time the window opens.
        Assert.Equal(5, window.WorkspacePageCount);
        Assert.Contains("芯片库：", Ui.Log(window));
        await Ui.CloseAsync(window);
    }

    [Fact]
    public async Task Smoke_test_passes_where_no_font_covers_chinese()
    {
        // Fontconfig hides every font that covers 烧 (U+70E7), as on a machine with no CJK font.
        var fonts = Files.Temp("no-cjk.conf", Encoding.UTF8.GetBytes("<fontconfig><include>/etc/fonts/fonts.conf</include><selectfont><rejectfont><pattern>"
            + "<patelt name=\"charset\"><charset><int>0x70e7</int></charset></patelt></pattern></rejectfont></selectfont></fontconfig>"));
        // xvfb-run -a picks a free display number; the smoke test writes a screenshot under the
        // test root.
        var start = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", Path.Combine(AppContext.BaseDirectory, "Alrero-Desktop.dll"),
            "--smoke-test", Path.Combine(TestApp.Root, "smoke", "shot.png")]) { RedirectStandardOutput = true };
        start.Environment["FONTCONFIG_FILE"] = fonts;
        using var smoke = Process.Start(start)!;
        // Standard output is read to the end before waiting for exit, so a full pipe cannot stall
        // the child process.
        var output = await smoke.StandardOutput.ReadToEndAsync();
        await smoke.WaitForExitAsync();
        // The app must report that no font covers Chinese, yet still exit with code 0.
        Assert.Contains("Chinese=none", output);
        Assert.Equal(0, smoke.ExitCode);
    }
}
