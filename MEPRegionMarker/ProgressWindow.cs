/*
 * Always-on-top progress window showing a processed/total count, the elapsed time and a percentage
 * bar, with a cancel button. Pressing the button sets Cancelled and closes the window, so the
 * caller polls Cancelled between work items to stop. UpdateProgress refreshes all three displays
 * and can be called once per item.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MEPRegionMarker
{
    /// <summary>
    /// 可取消的组内处理进度窗口
    /// </summary>
    public class ProgressWindow : Window
    {
        private ProgressBar _bar;
        private TextBlock _label;
        private TextBlock _timerLabel;
        private DateTime _startTime;
        public bool Cancelled { get; private set; }

        public ProgressWindow(int total)
        {
            Title = "正在标记...";
            Width = 450;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // Elapsed time is measured from construction of the window, not from the first update.
            _startTime = DateTime.Now;

            Grid grid = new Grid();
            grid.Margin = new Thickness(15);
            for (int i = 0; i < 4; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _label = new TextBlock { Text = $"正在处理 0 / {total}", Margin = new Thickness(0, 0, 0, 3) };
            Grid.SetRow(_label, 0);
            grid.Children.Add(_label);

            _timerLabel = new TextBlock { Text = "用时: 00:00", Margin = new Thickness(0, 0, 0, 5), Foreground = System.Windows.Media.Brushes.Gray };
            Grid.SetRow(_timerLabel, 1);
            grid.Children.Add(_timerLabel);

            _bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 25, Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(_bar, 2);
            grid.Children.Add(_bar);

            var btn = new Button { Content = "取消", Width = 75, HorizontalAlignment = HorizontalAlignment.Right };
            btn.Click += (s, e) => { Cancelled = true; Close(); };
            Grid.SetRow(btn, 3);
            grid.Children.Add(btn);

            Content = grid;
        }

        public void UpdateProgress(int current, int total)
        {
            // Invoke marshals the update onto the window's dispatcher thread and waits for it, so
            // a caller on another thread can call this directly.
            this.Dispatcher.Invoke(() =>
            {
                // The bar runs from 0 to 100, so the ratio is scaled to a percentage: 3 of 12
                // gives 25.
                _bar.Value = (double)current / total * 100;
                _label.Text = $"正在处理 {current} / {total}";
                var elapsed = DateTime.Now - _startTime;
                // Minutes and Seconds are components of the TimeSpan, so 75 s reads 01:15 and
                // whole hours are not shown.
                _timerLabel.Text = $"用时: {elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
