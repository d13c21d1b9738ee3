/*
 * Builds a settings dialog entirely in code that edits a private copy of the passed settings,
 * leaving the caller's object untouched. Checkbox, format and path choices are read back into that
 * copy only when Save is clicked, which sets DialogResult true; Cancel sets it false. The hotkey
 * is captured separately: the change button arms a flag, a thread-wide message hook watches raw
 * key messages, and an accepted combination is written into the copy at once. The hook is attached
 * in the constructor and detached on Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LightSnap.Models;
using WinForms = System.Windows.Forms;

namespace LightSnap;

public class SettingsWindow : Window
{
    public AppSettings Settings { get; }
    private TextBox? _hotkeyDisp;
    private TextBox? _pathTb;
    /// <summary>
    /// Set by the change-hotkey button and cleared when a combination is accepted or Escape is
    /// pressed; while false, OnMessage ignores all input.
    /// </summary>
    private bool _capturingHotkey;

    public SettingsWindow(AppSettings s)
    {
        // Working on a copy means Cancel needs no rollback of the caller's settings.
        Settings = new();
        s.CopyTo(Settings);
        Title = "LightSnap 设置"; Width = 480; Height = 500;
        WindowStyle = WindowStyle.ToolWindow; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 46));

        var p = new StackPanel { Margin = new Thickness(20) };
        p.Children.Add(Txt("⚙️ 设置", 20, Color.FromRgb(137, 180, 250), FontWeights.Bold, 0, 0, 0, 16));

        p.Children.Add(Txt("截图快捷键:", 13, mb: 4));
        _hotkeyDisp = new TextBox { Text = Settings.ScreenshotHotkey.ToString(), IsReadOnly = true, Height = 30, Background = Dark(), Foreground = Brushes.White, BorderBrush = Border(), Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(8, 4, 8, 4) };
        p.Children.Add(_hotkeyDisp);
        var btn = new Button { Content = "修改快捷键", Height = 28, Width = 100, Background = BtnBg(), Foreground = Brushes.White, BorderThickness = new(0), Margin = new(0, 0, 0, 12) };
        // Activate brings this window forward so the following key presses arrive on this thread
        // for the hook.
        btn.Click += (_, _) => { _capturingHotkey = true; if (_hotkeyDisp != null) _hotkeyDisp.Text = "按下新快捷键..."; Activate(); };
        p.Children.Add(btn);
        // The hook receives every message on this UI thread, not just this window's, so it must be
        // removed on close or the closed window would keep reacting and remain referenced by the
        // static event.
        System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage += OnMessage;
        Closed += (_, _) => System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage -= OnMessage;

        var cur = new CheckBox { Content = "截图包含鼠标指针", IsChecked = Settings.IncludeCursor, Foreground = Brushes.White, Margin = new(0, 0, 0, 6) };
        p.Children.Add(cur);

        var copyDirect = new CheckBox { Content = "截图后直接复制到剪贴板（跳过编辑界面）", IsChecked = Settings.CopyDirectly, Foreground = Brushes.White, Margin = new(0, 0, 0, 10) };
        p.Children.Add(copyDirect);

        var fmt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 4) };
        fmt.Children.Add(Txt("保存格式:", 13, w: 100));
        var fmtCb = new ComboBox { Width = 120, Height = 28 };
        fmtCb.Items.Add(new ComboBoxItem { Content = "PNG", Background = Dark(), Foreground = Brushes.White });
        fmtCb.Items.Add(new ComboBoxItem { Content = "JPG", Background = Dark(), Foreground = Brushes.White });
        // Any stored format other than "JPG" selects index 0, PNG.
        fmtCb.SelectedIndex = Settings.SaveFormat == "JPG" ? 1 : 0;
        var itemFactory = new FrameworkElementFactory(typeof(TextBlock));
        itemFactory.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        // The template renders each item's Content as white text so the chosen format is readable
        // on the dark box.
        itemFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Content"));
        fmtCb.ItemTemplate = new DataTemplate { VisualTree = itemFactory };
        StyleComboBox(fmtCb);
        fmt.Children.Add(fmtCb);
        p.Children.Add(fmt);

        var pp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 4) };
        pp.Children.Add(Txt("保存路径:", 13, w: 100));
        _pathTb = new TextBox { Text = Settings.SavePath, IsReadOnly = true, Width = 220, Height = 28, Background = Dark(), Foreground = Brushes.White, BorderBrush = Border(), Padding = new(4) };
        var fb = new Button { Content = "浏览...", Width = 60, Height = 28, Background = BtnBg(), Foreground = Brushes.White, BorderThickness = new(0), Margin = new(4, 0, 0, 0) };
        fb.Click += (_, _) => {
            using var d = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择文件夹",
                InitialDirectory = Settings.SavePath,
                ShowNewFolderButton = true
            };
            // Only an OK result changes the path box; Settings picks the value up on Save.
            if (d.ShowDialog() == WinForms.DialogResult.OK && _pathTb != null) _pathTb.Text = d.SelectedPath;
        };
        pp.Children.Add(_pathTb); pp.Children.Add(fb);
        p.Children.Add(pp);

        var auto = new CheckBox { Content = "开机自启动", IsChecked = Settings.AutoStart, Foreground = Brushes.White, Margin = new(0, 10, 0, 8) };
        p.Children.Add(auto);

        var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 20, 0, 0) };
        var ok = new Button { Content = "保存", Width = 80, Height = 32, Background = new SolidColorBrush(Color.FromRgb(70, 130, 220)), Foreground = Brushes.White, BorderThickness = new(0), Margin = new(0, 0, 10, 0) };
        ok.Click += (_, _) => {
            Settings.IncludeCursor = cur.IsChecked ?? false;
            Settings.CopyDirectly = copyDirect.IsChecked ?? false;
            Settings.AutoStart = auto.IsChecked ?? true;
            // The stored format is the item's caption, "PNG" or "JPG", with "PNG" used if the
            // content is not a string.
            if (fmtCb.SelectedItem is ComboBoxItem fi) Settings.SaveFormat = fi.Content as string ?? "PNG";
            if (_pathTb != null) Settings.SavePath = _pathTb.Text;
            // DialogResult is set before Close so ShowDialog returns true.
            DialogResult = true; Close();
        };
        var cancel = new Button { Content = "取消", Width = 80, Height = 32, Background = BtnBg(), Foreground = Brushes.White, BorderThickness = new(0) };
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        sp.Children.Add(ok); sp.Children.Add(cancel);
        p.Children.Add(sp);
        Content = p;
    }

    private static void StyleComboBox(ComboBox cb)
    {
        cb.Background = Dark(); cb.Foreground = Brushes.White; cb.BorderBrush = Border();
        var s = new Style(typeof(ComboBoxItem));
        s.Setters.Add(new Setter(BackgroundProperty, Dark()));
        s.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
        // Registering the style under the ComboBoxItem type makes it the implicit style for items
        // inside this combo box.
        cb.Resources[typeof(ComboBoxItem)] = s;
    }

    /// <summary>
    /// Each call returns a new brush instance, so no brush object is shared between controls.
    /// </summary>
    private static SolidColorBrush Dark() => new(Color.FromRgb(40, 40, 56));
    private static SolidColorBrush BtnBg() => new(Color.FromRgb(60, 60, 80));
    private static SolidColorBrush Border() => new(Color.FromRgb(80, 80, 100));
    /// <summary>
    /// A NaN w leaves Width unset so the block sizes itself; a missing fg gives white text.
    /// </summary>
    private static TextBlock Txt(string t, double sz, Color? fg = null, FontWeight? fw = null, double ml = 0, double mt = 0, double mr = 0, double mb = 0, double w = double.NaN)
    {
        var tb = new TextBlock { Text = t, FontSize = sz, Margin = new(ml, mt, mr, mb), Foreground = fg.HasValue ? new SolidColorBrush(fg.Value) : Brushes.White };
        if (fw.HasValue) tb.FontWeight = fw.Value;
        if (!double.IsNaN(w)) tb.Width = w;
        return tb;
    }

    private void OnMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
    {
        // Nothing is handled unless capture is armed, so ordinary typing on this thread passes
        // through.
        if (!_capturingHotkey || _hotkeyDisp == null) return;
        // Only messages with these two codes are considered; everything else returns unhandled.
        if (msg.message != 0x0100 && msg.message != 0x0104) return;

        // wParam holds a virtual-key code, converted once to a WPF Key for the Escape test and
        // once to a WinForms Keys value for storage.
        var wpfKey = System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)msg.wParam);
        var vk = (WinForms.Keys)(int)msg.wParam;

        // A bare modifier press is skipped and capture stays armed, so the user can hold Ctrl
        // before pressing the main key.
        if (vk == WinForms.Keys.ControlKey || vk == WinForms.Keys.ShiftKey || vk == WinForms.Keys.Menu
            || vk == WinForms.Keys.LWin || vk == WinForms.Keys.RWin) return;
        // Escape ends capture and restores the previous hotkey text without changing Settings.
        if (wpfKey == System.Windows.Input.Key.Escape) { handled = true; _capturingHotkey = false; _ = Dispatcher.Invoke(() => _hotkeyDisp.Text = Settings.ScreenshotHotkey.ToString()); return; }

        // Modifiers come from WPF's current keyboard state rather than from the message and map
        // onto the app's own flags; e.g. Ctrl+Shift+A gives Ctrl|Shift with key A.
        var mods = ModifierKeys.None;
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) mods |= ModifierKeys.Ctrl;
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) mods |= ModifierKeys.Alt;
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) mods |= ModifierKeys.Shift;
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)) mods |= ModifierKeys.Win;
        // A key with no modifier is rejected while capture stays armed; e.g. plain A is left
        // unhandled and waiting continues.
        if (mods == ModifierKeys.None) return;

        // Marking the message handled keeps the accepted combination from being processed further.
        handled = true;
        Settings.ScreenshotHotkey = new HotkeyConfig { Key = vk, Modifiers = mods };
        _capturingHotkey = false;
        _ = Dispatcher.Invoke(() => _hotkeyDisp.Text = Settings.ScreenshotHotkey.ToString());
    }
}
