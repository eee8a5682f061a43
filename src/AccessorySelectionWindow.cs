using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PBZ
{
    public sealed class AccessoryChoice
    {
        public string Id, Name;
        public bool Selected;
    }

    public static class AccessoryCatalog
    {
        /// <summary>Parses the runtime's "id&lt;TAB&gt;name&lt;TAB&gt;1|0" lines; 1 marks an equipped accessory.</summary>
        public static List<AccessoryChoice> Read(ScriptRuntime runtime) =>
            ((string)runtime.Call("AccessoryCatalog")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'))
            .Where(parts => parts.Length == 3).Select(parts => new AccessoryChoice { Id = parts[0], Name = parts[1], Selected = parts[2] == "1" }).ToList();
    }

    /// <summary>
    /// Modeless accessory picker. It stays open while the game applies a selection, so the list is
    /// reloaded from the game once the apply has gone through rather than trusted from the click.
    /// </summary>
    public sealed class AccessorySelectionWindow : Window, IDisposable
    {
        readonly Action<string[]> apply;
        readonly Func<string> message;
        readonly Func<bool> pending;
        readonly Func<IEnumerable<AccessoryChoice>> refresh;
        readonly StackPanel list = new StackPanel();
        readonly TextBlock status;
        readonly Button applyButton = Theme.Button("应用选择");
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        bool applied, closed;

        public AccessorySelectionWindow(IEnumerable<AccessoryChoice> choices, Action<string[]> apply, Func<string> message, Func<bool> pending, bool closeOnApply, Func<IEnumerable<AccessoryChoice>> refresh)
        {
            this.apply = apply; this.message = message; this.pending = pending; this.refresh = refresh;
            Title = "饰品多选"; Width = 460; Height = 560; MinHeight = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Theme.Background; Foreground = Theme.Text; FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
            var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            top.Children.Add(Theme.Label("选择要同时装备的饰品", 18, Theme.Text));
            top.Children.Add(new TextBlock { Text = "勾选已拥有的饰品后点击应用，游戏确认后列表会自动刷新；关闭功能时恢复原来的装备。", TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 12) });
            var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            status = Theme.Label("", 11, Theme.Muted); bottom.Children.Add(status);
            applyButton.Margin = new Thickness(0, 12, 0, 0); bottom.Children.Add(applyButton);
            root.Children.Add(new Border { Background = Theme.Panel, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list } });
            Fill(choices);
            applyButton.Click += delegate
            {
                try
                {
                    apply(list.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => (string)box.Tag).ToArray());
                    applied = true;
                    if (closeOnApply) { Close(); return; }
                    Tick();
                }
                catch (Exception error) { MessageBox.Show(error.Message, "饰品未能应用", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
            };
            timer.Tick += delegate { Tick(); };
            Closed += delegate { closed = true; timer.Stop(); };
            timer.Start(); Tick();
        }

        void Fill(IEnumerable<AccessoryChoice> choices)
        {
            list.Children.Clear();
            foreach (var choice in choices) list.Children.Add(new CheckBox { Content = choice.Name, Tag = choice.Id, IsChecked = choice.Selected, Foreground = Theme.Text, Margin = new Thickness(0, 5, 0, 5) });
        }

        /// <summary>Apply stays disabled while the game has not taken the last selection.</summary>
        void Tick()
        {
            bool busy;
            try { busy = pending(); status.Text = message(); }
            catch (Exception error) { busy = true; status.Text = error.Message; }
            applyButton.IsEnabled = !busy;
            if (!applied || busy) return;
            applied = false;
            try { Fill(refresh()); } catch (Exception error) { status.Text = error.Message; }
        }

        public void Dispose() { timer.Stop(); if (!closed) Close(); }
    }
}
