using Alrero.Offline.Desktop;
using Avalonia.Headless.XUnit;

namespace Alrero.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task Window_opens_with_five_pages_and_loads_the_library()
    {
        var window = await Ui.OpenAsync(connected: false);
        Assert.Equal(5, window.WorkspacePageCount);
        Assert.Contains("芯片库：", Ui.Log(window));
        await Ui.CloseAsync(window);
    }
}
