/*
 * Builds a modal confirmation window with a heading, a wrapping message and a footer holding a
 * cancel button and a destructive-styled confirm button; ShowDialog<bool> completes with true only
 * through the confirm button. A smoke-test routine opens the production instance over an owner
 * window and measures button geometry. It then forces hover, pressed and focus states, reading
 * each button's content-presenter fill and saving PNG snapshots beside an output path. Finally it
 * checks that cancel and Escape yield false and confirm yields true, throwing
 * InvalidOperationException at the first failed check.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System.IO;
using System.Linq;

namespace Alrero.Offline.Desktop;

internal sealed class ConfirmationDialog : Window {
    internal Button CancelButton { get; }
    internal Button ConfirmButton { get; }

    /// <summary>
    /// The window caption is fixed and the title argument goes only into the heading; width is
    /// fixed at 480 while height follows the content.
    /// </summary>
    internal ConfirmationDialog(string title, string message, string confirmText) {
        Title = "Alrero";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = SolidColorBrush.Parse("#FFFFFF");
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Light);
        TextOptions.SetBaselinePixelAlignment(this, BaselinePixelAlignment.Aligned);

        var content = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        content.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = SolidColorBrush.Parse("#242831") });
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = SolidColorBrush.Parse("#424A57"), LineHeight = 23 });

        // Cancel is both IsCancel and IsDefault, so Escape and Enter both reach it and close with
        // false; confirm has neither role.
        CancelButton = new Button { Content = "取消", IsCancel = true, IsDefault = true };
        ConfirmButton = new Button { Content = confirmText };
        // These classes are what set the two buttons apart visually; the verification reads their
        // fills and requires them to differ.
        CancelButton.Classes.Add("dialog-action"); ConfirmButton.Classes.Add("dialog-action"); ConfirmButton.Classes.Add("destructive");
        CancelButton.Click += (_, _) => Close(false);
        ConfirmButton.Click += (_, _) => Close(true);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 12 };
        buttonRow.Children.Add(CancelButton);
        buttonRow.Children.Add(ConfirmButton);
        // The 24 horizontal and 16 vertical padding are the right and bottom insets the
        // verification measures from the confirm button to the window edges.
        var footer = new Border { Child = buttonRow, Padding = new Thickness(24, 16), Background = SolidColorBrush.Parse("#F5F6F8"), BorderBrush = SolidColorBrush.Parse("#C6CDD8"), BorderThickness = new Thickness(0, 1, 0, 0) };

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        root.Children.Add(content);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;
        KeyboardNavigation.SetTabNavigation(root, KeyboardNavigationMode.Cycle);
        // Focusing cancel once the window opens means an untouched dialog sends keyboard
        // activation to the safe action.
        Opened += (_, _) => CancelButton.Focus();
    }

    /// <summary>
    /// Precondition: runs only when --smoke-test is among the command-line arguments, otherwise it
    /// throws before any window opens.
    /// </summary>
    internal static async Task VerifyAsync(Window owner, string outputPath) {
        if (!Environment.GetCommandLineArgs().Contains("--smoke-test"))
            throw new InvalidOperationException("Dialog regression requires --smoke-test.");
        var dialog = CreateProduction();
        // The dialog task is held unawaited until cancel is clicked at the end, so the window
        // stays open for all state checks.
        var result = dialog.ShowDialog<bool>(owner);
        try {
            // The short delay lets the window lay out before any Bounds or TranslatePoint values
            // are read.
            await Task.Delay(150);
            var cancel = dialog.CancelButton;
            var confirm = dialog.ConfirmButton;
            var cancelOrigin = cancel.TranslatePoint(default, dialog)!.Value;
            var confirmOrigin = confirm.TranslatePoint(default, dialog)!.Value;
            // Example: cancel at X 300 with width 70 means confirm must start at 382 within 1px;
            // with confirm width 100 in a 480-wide dialog, its X must also be 356 within 1px to
            // leave the 24px right inset.
            if (cancel.Bounds.Height != 40 || confirm.Bounds.Height != 40 ||
                Math.Abs(cancelOrigin.Y - confirmOrigin.Y) > 1 ||
                Math.Abs(confirmOrigin.X - cancelOrigin.X - cancel.Bounds.Width - 12) > 1 ||
                Math.Abs(dialog.Bounds.Width - confirmOrigin.X - confirm.Bounds.Width - 24) > 1 ||
                Math.Abs(dialog.Bounds.Height - confirmOrigin.Y - confirm.Bounds.Height - 16) > 1)
                throw new InvalidOperationException("Dialog actions must share a baseline, a 12px gap and consistent footer insets.");
            if (Fill(cancel) == Fill(confirm) || !cancel.IsDefault || !cancel.IsCancel || confirm.IsDefault)
                throw new InvalidOperationException("The destructive action must be visually distinct and cancel must be the safe default.");
            Capture(dialog, "", outputPath);
            // Focusing the peer and then the button by pointer gives a baseline fill without the
            // Tab-focus styling checked later.
            foreach (var button in new[] { cancel, confirm }) {
                var peer = button == cancel ? confirm : cancel;
                peer.Focus(NavigationMethod.Pointer);
                button.Focus(NavigationMethod.Pointer);
                // Going through IPseudoClasses lets the test set :pointerover and :pressed
                // directly, simulating hover and press without real input.
                IPseudoClasses classes = button.Classes;
                var bounds = button.Bounds;
                var initialFill = Fill(button);
                AssertBorder(button);
                // Nested finally blocks remove the pseudo-classes even when a check throws, so
                // later captures and the next button start from a plain state.
                classes.Add(":pointerover");
                try {
                    var hoverFill = Fill(button);
                    AssertBorder(button);
                    if (hoverFill == initialFill) throw new InvalidOperationException("Hover must visibly change the button fill.");
                    Capture(dialog, button == cancel ? "-cancel-hover" : "-hover", outputPath);
                    classes.Add(":pressed");
                    try {
                        AssertBorder(button);
                        var pressedFill = Fill(button);
                        if (pressedFill == hoverFill || pressedFill == initialFill) throw new InvalidOperationException("Pressed buttons need a distinct fill.");
                        Capture(dialog, button == cancel ? "-cancel-pressed" : "-pressed", outputPath);
                    } finally { classes.Remove(":pressed"); }
                } finally { classes.Remove(":pointerover"); }

                // Pointer focus on the peer, then Tab focus on the button, makes the button
                // keyboard-focused so its fill must differ from the baseline.
                peer.Focus(NavigationMethod.Pointer);
                button.Focus(NavigationMethod.Tab);
                AssertBorder(button);
                if (Fill(button) == initialFill)
                    throw new InvalidOperationException($"Keyboard focus must visibly change the button fill: {button.Content}, classes={string.Join(",", button.Classes)}.");
                Capture(dialog, button == cancel ? "-cancel-focus" : "-focus", outputPath);
                // The keyboard-focused fill is kept so pressing while focused must still change
                // the colour.
                var focusedPressedFill = Fill(button);
                classes.Add(":pressed");
                try {
                    AssertBorder(button);
                    if (Fill(button) == focusedPressedFill) throw new InvalidOperationException("Pressed feedback must remain visible while keyboard-focused.");
                } finally { classes.Remove(":pressed"); }
                // Bounds are compared with those captured before any state was applied.
                if (button.Bounds != bounds) throw new InvalidOperationException("Interaction states must not move or resize buttons.");
                button.Focus(NavigationMethod.Pointer);
            }
            // Raising ClickEvent runs the cancel handler, which closes with false and completes
            // the held task.
            cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (await result) throw new InvalidOperationException("Cancel must never approve formatting.");
        } finally {
            // If a check threw while the window was open, it is closed here so the owner is not
            // left behind a modal dialog.
            if (dialog.IsVisible) dialog.Close(false);
        }

        // Each remaining case uses a new production dialog.
        dialog = CreateProduction();
        result = dialog.ShowDialog<bool>(owner);
        dialog.ConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (!await result) throw new InvalidOperationException("Explicit confirmation must return true.");
        dialog = CreateProduction();
        result = dialog.ShowDialog<bool>(owner);
        // Escape is raised on the window itself; completion is checked at once, and an unclosed
        // dialog is closed before the failure is thrown.
        dialog.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        if (!result.IsCompleted) {
            dialog.Close(false);
            throw new InvalidOperationException("Escape must dismiss the dialog.");
        }
        if (await result) throw new InvalidOperationException("Escape must cancel the operation.");
        Console.WriteLine("PASS: confirmation action alignment, hover/press/focus fills, stable borders and geometry, cancel/confirm and Escape.");
    }

    internal static ConfirmationDialog CreateProduction() => new("格式化设备", "所有镜像池中的固件和配置都将被清除，无法恢复。\n单池固件容量：1024 KiB。", "确认格式化");
    private static void Capture(ConfirmationDialog dialog, string suffix, string outputPath) {
        // The bitmap size truncates the dialog's width and height to whole pixels.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)dialog.Bounds.Width, (int)dialog.Bounds.Height));
        bitmap.Render(dialog);
        // Example: outputPath "/out/shot.png" with suffix "-hover" saves
        // "/out/shot-confirm-hover.png", and an empty suffix saves "/out/shot-confirm.png".
        bitmap.Save(Path.Combine(Path.GetDirectoryName(outputPath)!, Path.GetFileNameWithoutExtension(outputPath) + "-confirm" + suffix + ".png"), new PngBitmapEncoderOptions());
    }
    /// <summary>
    /// Finds the template presenter named PART_ContentPresenter, which carries the button's visible
    /// fill and border; First throws if the template has none.
    /// </summary>
    internal static ContentPresenter Chrome(Button button) => button.GetVisualDescendants().OfType<ContentPresenter>().First(presenter => presenter.Name == "PART_ContentPresenter");
    /// <summary>
    /// Any background that is not a solid colour brush, null included, fails instead of yielding a
    /// colour to compare.
    /// </summary>
    internal static Color Fill(Button button) => Chrome(button).Background as ISolidColorBrush is { } brush ? brush.Color : throw new InvalidOperationException("Dialog buttons need an opaque state fill.");
    internal static void AssertBorder(Button button) {
        var presenter = Chrome(button);
        // A border counts as visible only with a solid brush of non-zero alpha and a positive top
        // thickness.
        if (presenter.BorderBrush is not ISolidColorBrush { Color.A: > 0 } || presenter.BorderThickness.Top <= 0)
            throw new InvalidOperationException("Button borders must remain visible in every interaction state.");
    }
}
