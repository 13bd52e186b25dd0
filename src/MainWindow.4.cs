/*
 * Builds the main window's pages (offline pool injection, online burning, chip library, OTA
 * upgrade and device formatting) and keeps navigation, pool tiles and the responsive layout in
 * step with the window's state fields. SwitchPage and ShowPage set _mode and swap the workspace
 * content, then UpdateNavigation marks the active button and moves the one shared target picker
 * between the offline and online hosts. Pool tiles are rebuilt from _deviceSlots into a
 * four-column grid. The chosen tile is kept in _selectedSlot and shown through the "active" class
 * and the pool hint. Page buttons read their input values and hand the work to StartOperation.
 * Static helpers at the end create the shared captions, surfaces and headers.
 */
namespace Alrero.Offline.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;

public sealed partial class MainWindow : Window {
    private void ShowPage(int index) {
        // _mode must be set before UpdateNavigation runs, because that method reads it to choose
        // the active button and the picker host.
        _mode=index;
        _workspace.Content=_pages[index];
        _toolbar.IsEnabled=IsDeviceMode;
        UpdateNavigation();
    }
    private void SwitchPage(int index) {
        // Navigation is blocked while the window closes and while a non-silent operation runs;
        // silent operations still allow page changes. Picking the current page does nothing.
        if(_closing||(_busy&&!_silentOperation)||index==_mode)return;
        ShowPage(index);
        // Under the --smoke-test argument the page still changes but no device scan is requested;
        // otherwise a scan is asked of the monitor only if one exists.
        if(Environment.GetCommandLineArgs().Contains("--smoke-test")) return;
        _deviceMonitor?.RequestScan();
    }
    private void UpdateNavigation(){
        for(int i=0;i<_navigationButtons.Count;i++) _navigationButtons[i].Classes.Set("active",i==_mode);
        // Clamping keeps the host choice valid even if _mode lies outside PageNames, for example
        // -1 maps to 0.
        int index=Math.Clamp(_mode,0,PageNames.Length-1);
        // Both hosts are cleared first because an Avalonia control can have only one visual
        // parent; attaching the picker while the other host still holds it would throw. On pages 2
        // and above the picker stays detached.
        _offlineTargetHost.Child=_onlineTargetHost.Child=null;
        if(index==0) _offlineTargetHost.Child=_targetPicker;
        else if(index==1) _onlineTargetHost.Child=_targetPicker;
    }

    private void RefreshSlotTiles(){
        _slotTiles.Children.Clear();
        _slotTiles.RowDefinitions.Clear();
        // With no slots, a hint caption spans all four columns and the pool hint is reset; the
        // early return skips UpdatePoolHint.
        if(_deviceSlots.Count==0){ var empty=Caption("连接设备后读取镜像池，选择需要写入的位置。");Grid.SetColumnSpan(empty,4);empty.Margin=new Thickness(0,0,0,4);_slotTiles.Children.Add(empty);_poolHint.Text="执行后覆盖所选镜像池";return;}
        // Row count is the ceiling of count/4: 5 slots give (5+3)/4 = 2 rows, 4 slots give 1 row.
        for(int i=0;i<(_deviceSlots.Count+3)/4;i++)_slotTiles.RowDefinitions.Add(new(GridLength.Auto));
        for(int i=0;i<_deviceSlots.Count;i++){
            var slot=_deviceSlots[i];
            var pool=Page(); pool.Spacing=4;
            var meta=new Grid{ColumnDefinitions=new("*,Auto")};
            // Slot indices are zero-based but shown one-based with two digits, so Index 0 reads
            // "POOL 01".
            var id=new TextBlock{Text=$"POOL {slot.Index+1:00}",FontSize=12,FontFamily=Typography.CodeFont}; id.Classes.Add("pool-id"); meta.Children.Add(id);
            var check=new TextBlock{Text="✓",Foreground=Brush(ThemeAccent),FontSize=14}; check.Classes.Add("pool-check"); Grid.SetColumn(check,1); meta.Children.Add(check);
            pool.Children.Add(meta);
            // Without a firmware name, the "empty" state shows a localized label and any other
            // state shows its raw text.
            var name=Caption(slot.FirmwareName??(slot.State=="empty"?"空镜像池":slot.State)); name.FontSize=13;name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;
            pool.Children.Add(name);
            // Tag holds the slot so SelectSlot can find this tile again; the click lambda captures
            // this loop's slot.
            var tile=ActionButton("选择镜像池",()=>SelectSlot(slot)); tile.Tag=slot; tile.Content=pool; tile.HorizontalAlignment=HorizontalAlignment.Stretch; tile.MinHeight=66;
            // Tiles fill left to right: i = 5 lands in column 5%4 = 1, row 5/4 = 1.
            Grid.SetColumn(tile,i%4);Grid.SetRow(tile,i/4);tile.Classes.Add("pool");tile.Classes.Set("active",slot==_selectedSlot);ToolTip.SetTip(tile,$"池 {slot.Index+1} · {slot.FirmwareName??slot.State}");
            _slotTiles.Children.Add(tile);
        }
        UpdatePoolHint();
    }
    private void SelectSlot(AlreroSlotInfo slot){
        _selectedSlot=slot;
        // Selection only toggles classes on the existing tiles rather than rebuilding the grid; a
        // tile is matched by Equals on its Tag.
        foreach(var button in _slotTiles.Children.OfType<Button>())button.Classes.Set("active",Equals(button.Tag,slot));
        UpdatePoolHint();
    }
    private void UpdatePoolHint()=>_poolHint.Text=_selectedSlot==null?"请选择镜像池":$"✓ 镜像池 {_selectedSlot.Index+1:00} 已选中 · 写入将覆盖原内容";
    private void UpdateResponsiveLayout(){
        // The layout switches to compact below 1100 px of window width. The early return keeps
        // resize events that don't cross the threshold from resetting the grid sizes.
        bool compact=Bounds.Width<1100;
        if(compact==_compact)return;
        _compact=compact;
        // This assumes _shell has a first column and _workArea has at least three rows.
        _shell.ColumnDefinitions[0].Width=new(compact?176:184);
        _workArea.RowDefinitions[2].Height=new(compact?100:125);
    }
    private static Control SectionHeading(string number,string text){
        var p=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
        p.Children.Add(new Border{Background=Brush("#F0F2F5"),BorderBrush=Brush(ThemeBorder),BorderThickness=new(0),CornerRadius=new(5),Padding=new(5,2),Child=new TextBlock{Text=number,FontSize=12,Foreground=Brush(ThemeMuted),FontFamily=Typography.CodeFont}});
        var title=Heading(text); title.FontSize=15; title.VerticalAlignment=VerticalAlignment.Center;
        p.Children.Add(title);
        return p;
    }
    private Control OfflinePage(){
        var scroll=Page(); scroll.Spacing=14;
        var manifest=Page();manifest.Spacing=10;
        manifest.Children.Add(SectionHeading("01","目标与镜像池"));
        manifest.Children.Add(_offlineTargetHost);
        manifest.Children.Add(Caption("目标镜像池 · 请选择写入位置"));
        manifest.Children.Add(_slotTiles);
        scroll.Children.Add(Surface(manifest,16));
        var firmware=Page(); firmware.Spacing=10;
        firmware.Children.Add(SectionHeading("02","目标固件"));
        // The cards are filled before the panel is added, and the SizeChanged hook below resizes
        // them on every later size change.
        RefreshFirmwareCards();
        firmware.Children.Add(_firmwareCards);
        // The label states a 31-character limit; this page does not enforce it.
        firmware.Children.Add(Field("固件名称 · 最多 31 个字符",_name));
        _firmwareCards.SizeChanged+=(_,_)=>ResizeHexCards(_firmwareCards);
        scroll.Children.Add(Surface(firmware,16));
        var config=Page(); config.Spacing=12; config.Children.Add(SectionHeading("03","烧录配置"));
        config.Children.Add(Row([Field("目标供电",_power),Field("SWD 频率 / Hz",_baud),Field("烧录后校验",_verify)]));
        var options=Page(); options.Children.Add(Row([Field("允许烧录次数 · 留空不限",_count),Field("擦除方式",_erase),Field("RAM 使用比例",_ram)]));
        options.Children.Add(Row([Field("开始动作",_start),Field("完成动作",_finish)]));
        options.Children.Add(ActionRow(_smart,_encryption));
        config.Children.Add(options);
        config.Children.Add(Fold("烧录前脚本",ScriptEditor(_pre)));
        config.Children.Add(Fold("烧录后脚本",ScriptEditor(_post)));
        scroll.Children.Add(Surface(config,16));
        var inject=ActionButton("生成并注入镜像池",Inject); inject.Classes.Add("primary");
        // The footer pairs the pool hint with the inject button, so the chosen target stays in
        // view next to the action.
        return WithActionFooter(Scroll(scroll),_poolHint,inject);
    }
    private Control OnlinePage(){
        var scroll=Page();
        var target=Page();
        target.Children.Add(SectionHeading("01","目标与调试器"));
        target.Children.Add(_onlineTargetHost);
        target.Children.Add(Field("调试器",_probes));
        // The refresh button is a shared field; its click handler is attached here when the page
        // is built.
        _refreshProbesButton.Click+=(_,_)=>RequestProbeRefresh();
        target.Children.Add(_refreshProbesButton);
        target.Children.Add(Field("目标固件",_onlineFile));
        target.Children.Add(AsyncButton("选择 HEX 文件",async()=>{
            string[] paths=await PickAsync("选择在线 HEX","hex");
            // Only the first picked path is used; a cancelled pick leaves the previous path and
            // label as they were.
            if(paths.Length>0){_onlinePath=paths[0];_onlineFile.Text=_onlinePath;}
        }));
        var advanced=Page();
        advanced.Children.Add(SectionHeading("02","烧录配置"));
        advanced.Children.Add(Row([Field("SWD 频率 / Hz",_frequency),Field("擦除方式",_onlineErase)]));
        advanced.Children.Add(ActionRow(_compatible,_onlineVerify,_onlineReset));
        var burn=ActionButton("单次烧录",()=>StartOnline(false)); burn.Classes.Add("primary");
        scroll.Children.Add(Surface(target,16));scroll.Children.Add(Surface(advanced,16));
        scroll.Children.Add(Caption("自动烧录完成或失败后，请拔下 MCU 再接入下一块。"));
        // StartOnline gets false for one burn and true for the auto loop, which expects the MCU to
        // be swapped between runs.
        return WithActionFooter(Scroll(scroll),burn,ActionButton("自动烧录",()=>StartOnline(true)));
    }
    private Control LibraryPage(){
        var root=Page();
        var card=Page();
        card.Children.Add(CardHeader("设备库来源",_librarySummary));
        card.Children.Add(_sources);
        var import=AsyncButton("导入 Pack",async()=>{
            string[] paths=await PickAsync("导入 CMSIS-Pack","pack");
            if(paths.Length==0)return;
            // The pack is read with a limit of 256*1024*1024 = 268,435,456 bytes. The import
            // result is logged, and the library is then reloaded so the source list shows the new
            // entry.
            StartOperation("导入 Pack",async ct=>{byte[] data=await ReadLimitedAsync(paths[0],256L*1024*1024,ct);LogResult(_library.ImportExternal(data,Path.GetFileName(paths[0])));await ReloadLibraryAsync(ct);},false,false);
        });
        import.Classes.Add("primary");
        var remove=AsyncButton("删除外部来源…",async()=>{
            var option=_sources.SelectedItem as SourceOption;
            // Only sources of kind "external" can be removed; built-in ones are refused with a log
            // message.
            if(option==null||option.Source.Kind!="external"){AppendLog("请选择外部芯片库来源。");return;}
            if(!await ConfirmAsync("删除芯片库来源","删除“"+option.Source.DisplayName+"”？\n同名芯片将恢复使用内置来源。","确认删除"))return;
            StartOperation("删除外部来源",async ct=>{_library.RemoveExternal(option.Source.Id);await ReloadLibraryAsync(ct);},false,false);
        });
        remove.Classes.Add("danger");
        card.Children.Add(ActionRow(import,ActionButton("刷新芯片库",()=>StartOperation("刷新芯片库",ReloadLibraryAsync,false,false)),remove));
        root.Children.Add(Surface(card,16));
        ToolTip.SetTip(import,"导入芯片厂商的 CMSIS-Pack；外部来源优先，删除后恢复同名内置来源。");
        return Scroll(root);
    }
    private Control OtaPage(){
        var scroll=Page(); var card=Page();
        card.Children.Add(SectionHeading("01","升级固件"));
        RefreshOtaCard();
        card.Children.Add(_otaCards);
        _otaCards.SizeChanged+=(_,_)=>ResizeHexCards(_otaCards);
        card.Children.Add(_reboot);
        var button=ActionButton("写入升级固件",ProgramOta);button.Classes.Add("primary");
        scroll.Children.Add(Surface(card,16));
        scroll.Children.Add(Caption("请选择加密 APP / BL 固件。"));
        return WithActionFooter(Scroll(scroll),button,Caption("请保持设备连接"));
    }
    private Control FormatPage(){
        var root=Page();
        root.Children.Add(CardHeader("当前镜像池配置",_formatSummary));
        root.Children.Add(SectionHeading("01","重新规划容量"));
        root.Children.Add(Field("单池固件容量",_capacity));
        root.Children.Add(Notice("格式化将清除所有镜像池","设备会按所选容量重新规划镜像池，现有固件和镜像池配置将被清除。仅支持 Application 模式，请保持 USB 连接。"));
        var format=AsyncButton("格式化设备…",async()=>{
            // The size and the connection revision are captured before the dialog so the check
            // after it can tell whether the device changed while the user was confirming.
            int size=Value<int>(_capacity);
            long revision=_connectionRevision;
            if(!await ConfirmAsync("格式化设备",$"所有镜像池中的固件和配置都将被清除，无法恢复。\n单池固件容量：{size} KiB。","确认格式化"))return;
            // A disconnect or a new connection during the dialog cancels the format, so it never
            // runs on a device the user did not confirm.
            if(!_displayConnected||revision!=_connectionRevision){AppendLog("设备连接已变化，请重新确认要格式化的设备。");return;}
            // The KiB value becomes bytes under checked arithmetic, so 64 becomes 65,536. A
            // negative size, or a product above uint.MaxValue, throws instead of wrapping. The
            // layout is refreshed after the write.
            StartOperation("格式化",async ct=>{InitializationResult result=await _client.FormatAsync(checked((uint)size*1024u),ct);LogResult(result);await RefreshLayoutAfterWriteAsync(ct);},false,true);
        });
        format.Classes.Add("danger");
        return WithActionFooter(Scroll(root),Caption("请确认设备中的镜像已不再需要"),format);
    }
    private Control ScriptEditor(TextBox editor){
        var p=Page();p.Margin=new(0,12,0,0);p.Children.Add(editor);p.Children.Add(ActionRow(AsyncButton("导入",async()=>{
            string[] paths=await PickAsync("导入脚本","tps",false,"txt");
            if(paths.Length==0)return;
            // Scripts are capped at 1 MiB and decoded as UTF-8. The editor is updated through the
            // UI dispatcher because the operation body may run off the UI thread.
            StartOperation("读取脚本",async ct=>{byte[] data=await ReadLimitedAsync(paths[0],1024*1024,ct);string text=Encoding.UTF8.GetString(data);await Dispatcher.UIThread.InvokeAsync(()=>editor.Text=text);},false,false);
        }),AsyncButton("导出",async()=>{
            string text=editor.Text??"";
            IStorageFile? file=await StorageProvider.SaveFilePickerAsync(new() { Title="导出脚本", SuggestedFileName="alrero-script.tps", FileTypeChoices=[FileType("tps")] });
            // A cancelled picker, or a file with no local path, yields null and nothing is saved.
            string? path=file?.TryGetLocalPath();
            if(path!=null)StartOperation("保存脚本",ct=>File.WriteAllTextAsync(path,text,ct),false,false);
        }),ActionButton("校验脚本",()=>{
            // Editor text, selected device and RAM ratio are read here before StartOperation, so
            // the check works on the values shown at click time.
            string script=editor.Text;
            DeviceOption? target=_device.SelectedItem as DeviceOption;
            int ram=Value<int>(_ram);
            StartOperation("校验脚本",_=>{
                IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult> proof=Array.Empty<CmsisAuxiliaryAlgorithmBuildResult>();
                // With a device selected, auxiliary flash algorithms are built from that device's
                // pack source for the FLM accesses found in the script, at the chosen RAM ratio.
                // With no device, compilation gets an empty list.
                if(target!=null)proof=CmsisPackAlgorithmBuilder.BuildAuxiliaryAlgorithms(_library.ReadSource(target.Device.SourceId),target.Device.Name,TargetScriptCompiler.FindFlmAccesses(script),ram);
                var built=TargetScriptCompiler.Compile(script,proof,5);
                // A null compile result means the script is disabled; otherwise the instruction
                // count and image size are logged.
                AppendLog(built==null?"脚本未启用。":$"校验成功：{built.InstructionCount} 条指令，{built.Image.Length} 字节。");
                return Task.CompletedTask;
            },false,false);
        })));
        return p;
    }
    /// <summary>
    /// Every call parses the color string and returns a new brush.
    /// </summary>
    private static IBrush Brush(string color)=>SolidColorBrush.Parse(color);
    private static TextBlock Caption(string text)=>new TextBlock{Text=text,FontSize=13,Foreground=Brush(ThemeMuted),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
    /// <summary>
    /// Padding defaults to 18; the pages above pass 16.
    /// </summary>
    private static Border Surface(Control content,double padding=18)=>new Border{Background=Brush(ThemeSidebar),BorderBrush=Brush(ThemeBorder),BorderThickness=new(1),CornerRadius=new(6),Padding=new(padding),Child=content};
    private static Control CardHeader(string title,Control subtitle){
        var header=new StackPanel{Spacing=4};
        header.Children.Add(Heading(title));
        header.Children.Add(subtitle);
        return header;
    }
}
