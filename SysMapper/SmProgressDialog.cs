/*
 * Shows one borderless, non-modal progress window, driven by static calls, while long work runs on
 * the same thread. Show creates the window once, SetStatus and SetProgress update its text and
 * bar, and CloseWin closes it. All updates are ignored while no window exists. Because the work
 * blocks the dispatcher, updates are drawn only when Pump briefly runs the message loop, and a
 * shared 200 ms stopwatch limits how often that happens.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace SysMapper
{
    public class SmProgressDialog : Window
    {
        private ProgressBar _bar;
        private TextBlock _status;
        private TextBlock _title;
        private static SmProgressDialog _inst;
        private SmProgressDialog(string title)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Keeps the window from taking focus when it appears.
            ShowActivated = false;
            Width = 380;
            SizeToContent = SizeToContent.Height;

            _title = new TextBlock
            {
                Text = title,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                Margin = new Thickness(0, 0, 0, 6)
            };
            _status = new TextBlock
            {
                Text = "准备中…",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 32)),
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };
            _bar = new ProgressBar
            {
                Height = 14,
                Minimum = 0, Maximum = 100,
                IsIndeterminate = true
            };

            var sp = new StackPanel();
            sp.Children.Add(_title);
            sp.Children.Add(_status);
            sp.Children.Add(_bar);

            Content = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(176, 176, 176)),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Padding = new Thickness(16, 12, 16, 14),
                Child = sp
            };
        }

        public static void Show(IntPtr ownerHwnd, string title)
        {
            // A second Show while a window is open is ignored, so the first title stays.
            if (_inst != null) return;
            try
            {
                var dlg = new SmProgressDialog(title);
                if (ownerHwnd != IntPtr.Zero)
                {
                    var h = new WindowInteropHelper(dlg);
                    h.Owner = ownerHwnd;
                }
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.Show();
                // _inst is set only after Show succeeds. Any exception leaves it null, so later
                // calls do nothing.
                _inst = dlg;
                Pump();
            }
            catch { _inst = null; }
        }

        /// <summary>
        /// Shared by SetStatus and SetProgress, so a pump from either one delays the next pump from
        /// both. Text changed in between appears on the next pump.
        /// </summary>
        private static Stopwatch _throttle = Stopwatch.StartNew();
        private const int MinRenderGapMs = 200;

        public static void SetStatus(string text)
        {
            var w = _inst;
            if (w == null) return;
            try
            {
                w._status.Text = text;
                w._bar.IsIndeterminate = true;
                if (_throttle.ElapsedMilliseconds >= MinRenderGapMs)
                {
                    _throttle.Restart();
                    Pump();
                }
            }
            catch { }
        }

        public static void SetProgress(string text, long done, long total)
        {
            var w = _inst;
            if (w == null || total <= 0) return;
            try
            {
                w._status.Text = text;
                if (w._bar.IsIndeterminate) w._bar.IsIndeterminate = false;
                // Capped at 99 %: 50 done of 200 gives 25, and done equal to total gives 99, not
                // 100. A total of zero or less is rejected above, before the division.
                w._bar.Value = Math.Min(0.99, (double)done / total) * 100;
                if (_throttle.ElapsedMilliseconds >= MinRenderGapMs)
                {
                    _throttle.Restart();
                    Pump();
                }
            }
            catch { }
        }

        public static void CloseWin()
        {
            var w = _inst;
            // Cleared before closing, so later updates are dropped even if Close throws.
            _inst = null;
            if (w == null) return;
            try { w.Close(); } catch { }
        }

        private static void Pump()
        {
            try
            {
                // The callback is queued at Background priority, below rendering and input, so
                // PushFrame handles pending drawing before the callback ends the nested loop.
                var frame = new DispatcherFrame(false);
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            catch { }
        }
    }
}
