/*
 * Covers firmware upgrades (OTA) of the programmer itself. AlreroOtaImage.FromHex decides from the
 * image's start address whether it is a bootloader or an application image, and pads the data.
 * AlreroClient.ProgramOtaAsync writes the image in chunks and reports progress. One test goes
 * through MainWindow with reboot on, and checks that the programmer comes back.
 */
using System.Text;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Usb;
using Avalonia.Headless.XUnit;

namespace Alrero.Tests;

public class OtaTests
{
    [AvaloniaFact]
    public async Task Upgrade_with_reboot_through_the_window_ends_done_and_reconnected()
    {
        var window = await Ui.OpenAsync();
        // An image at 0x08010000 is classed as the application, which the log line shows as APP.
        Ui.Set(window, "_otaPath", Files.Temp("app-upgrade.hex", Files.Hex(0x0801_0000, Files.Bytes(10_000, 5))));
        Ui.Get<Avalonia.Controls.CheckBox>(window, "_reboot").IsChecked = true;
        await Ui.RunAsync(window, () => Ui.Call(window, "ProgramOta"));
        var log = Ui.Log(window);
        Assert.Contains("OTA 固件：app-upgrade.hex / APP / 0x08010000 / 10000 字节。", log);
        Assert.Contains("OTA 升级完成。", log);
        // The reboot during the upgrade must not be reported as a lost device.
        Assert.DoesNotContain("设备已断开", log);
        await Ui.Until(() => Ui.Get<bool>(window, "_displayConnected"), "the programmer did not come back");
        await Ui.CloseAsync(window);
    }

    [Fact]
    public async Task Bootloader_upgrade_is_written_in_chunks_and_checked_by_the_programmer()
    {
        var client = new AlreroClient(new LibUsbAlreroTransport(new UsbTrafficLog(false, false)));
        await client.ConnectAsync();
        var image = AlreroOtaImage.FromHex(Files.Hex(0x0800_0000, Files.Bytes(9000, 1)));
        var progress = new List<AlreroOtaProgress>();
        // With reboot off, the client stays connected after the upgrade.
        var result = await client.ProgramOtaAsync(image, CancellationToken.None, progress.Add, default, reboot: false);
        // The CRC is compared with itself, so its value is not pinned by this test.
        Assert.Equal(new AlreroOtaResult(AlreroOtaTarget.Bootloader, 0x0800_0000, 9000, result.Crc32, true, false), result);
        // 9000 bytes pad up to 9008, the next multiple of 16. Written then rises in 4096-byte
        // chunks: 4096, 8192, 9008.
        Assert.Equal([4096, 8192, 9008], progress.Select(p => p.Written));
        Assert.True(client.IsConnected);
        await client.DisconnectAsync();
    }

    [Fact]
    public void Image_part_comes_from_its_address_range()
    {
        var app = AlreroOtaImage.FromHex(Files.Hex(0x0801_0000, Files.Bytes(33, 1)));
        // 33 plaintext bytes pad to 48, the next multiple of 16.
        Assert.Equal((AlreroOtaTarget.Application, 0x0801_0000u, 33, 48), (app.Target, app.Address, app.PlaintextLength, app.Length));
        // The padding bytes are 0xFF.
        Assert.Equal(0xFF, app.Data[^1]);
        Assert.Equal(AlreroOtaTarget.Bootloader, AlreroOtaImage.FromHex(Files.Hex(0x0800_0000, Files.Bytes(16, 1))).Target);
        Assert.Contains("既不是", Assert.Throws<InvalidDataException>(() => AlreroOtaImage.FromHex(Files.Hex(0x0900_0000, new byte[16]))).Message);
        // Data from 0x0800FFF0 runs past 0x08010000, where the application starts, so one image
        // would span both parts and is refused.
        Assert.Throws<InvalidDataException>(() => AlreroOtaImage.FromHex(Files.Hex(0x0800_FFF0, new byte[32])));
        Assert.Throws<InvalidDataException>(() => AlreroOtaImage.FromHex(Encoding.ASCII.GetBytes("not a hex file")));
    }
}
