/*
 * Builds the About window entirely in code: title, assembly version, description, label/value rows
 * and a close button on a dark background.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LightSnap.Models;

namespace LightSnap;

/// <summary>
/// Main window — used for "关于 LightSnap" (About) menu item.
/// </summary>
public class MainWindow : Window
{
    private readonly AppSettings _settings;

    public MainWindow(AppSettings settings, Action<AppSettings>? onSettingsSaved = null)
    {
        _settings = settings;
        InitializeComponent();
    }

    /// <summary>
    /// The version text falls back to v1.0.0 when the assembly reports no version.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "关于 LightSnap";
        Width = 420;
        Height = 300;
        WindowStyle = WindowStyle.ThreeDBorderWindow;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(205, 214, 244));

        var panel = new StackPanel
        {
            Margin = new Thickness(30),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        panel.Children.Add(new TextBlock
        {
            Text = "🖼️ LightSnap",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(137, 180, 250)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var verStr = ver != null ? $"v{ver.Major}.{ver.Minor}.{ver.Build}" : "v1.0.0";
        panel.Children.Add(new TextBlock { Text = verStr, FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(166, 227, 161)), Margin = new Thickness(0, 0, 0, 4) });

        panel.Children.Add(new TextBlock
        {
            Text = "轻量级 Windows 截图工具",
            FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 190, 210)),
            Margin = new Thickness(0, 0, 0, 20)
        });

        foreach (var (label, value) in new[]
        {
            ("技术栈", "C# + WPF + .NET 8"),
            ("平台", "Windows 10 / 11 (x64)"),
            ("作者", "王小明")
        })
        {
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };
            row.Children.Add(new TextBlock
            {
                Text = label + "：",
                FontSize = 13,
                Width = 60,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 140, 180))
            });
            row.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 13,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(205, 214, 244))
            });
            panel.Children.Add(row);
        }

        var closeBtn = new Button
        {
            Content = "关闭",
            Width = 90, Height = 32,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 80)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 13,
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        closeBtn.Click += (s, e) => Close();
        panel.Children.Add(closeBtn);

        Content = panel;
    }
}
