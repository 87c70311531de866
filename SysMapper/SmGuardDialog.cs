/*
 * Shows a modal confirmation window, built entirely in code, that warns a large scan can use a lot
 * of memory and asks the user to save first. Show returns true only when the run button was
 * clicked. Escape, the cancel button or closing the window all leave RunNow false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SysMapper
{
    /// <summary>
    /// 运行前强提示先保存文件，要求用户确认是否运行，防止内存爆掉
    /// </summary>
    public static class SmGuardDialog
    {
        /// <summary>
        /// A non-null, non-zero handle makes that native window the owner before ShowDialog, so the
        /// dialog stays above it. Otherwise the dialog is unowned.
        /// </summary>
        public static bool Show(string actionName, IntPtr? ownerHwnd = null)
        {
            var dlg = new GuardWindow(actionName);
            if (ownerHwnd.HasValue && ownerHwnd.Value != IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(dlg);
                helper.Owner = ownerHwnd.Value;
                helper.EnsureHandle();
            }
            dlg.ShowDialog();
            return dlg.RunNow;
        }

        private class GuardWindow : Window
        {
            /// <summary>
            /// Starts false and is set true only by the run button, so any other way of closing
            /// counts as a refusal.
            /// </summary>
            public bool RunNow { get; private set; }

            public GuardWindow(string actionName)
            {
                Title = "系统映射 - 运行前确认";
                Width = 420;
                SizeToContent = SizeToContent.Height;
                // The window is centred on the screen rather than on the owner; its width is fixed
                // and its height follows the content.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;

                var root = new Grid();
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var msg = new TextBlock
                {
                    Text = $"即将执行「{actionName}」。\n\n" +
                           $"⚠ 大模型扫描可能消耗大量内存，若内存不足，\n" +
                           $"可能导致 Revit 崩溃丢失未保存的修改。\n\n" +
                           $"请先保存文件，再运行本命令。",
                    Margin = new Thickness(16, 16, 16, 12),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetRow(msg, 0);
                root.Children.Add(msg);

                var btns = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(16, 0, 16, 16)
                };
                // IsDefault lets Enter press this button, and the cancel button's IsCancel maps
                // Escape to that button.
                var okBtn = new Button
                {
                    Content = "文件已保存，运行",
                    Width = 130, Height = 30,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsDefault = true
                };
                okBtn.Click += (s, e) => { RunNow = true; Close(); };
                btns.Children.Add(okBtn);

                var cancelBtn = new Button
                {
                    Content = "取消（先去保存）",
                    Width = 110, Height = 30,
                    IsCancel = true
                };
                cancelBtn.Click += (s, e) => { RunNow = false; Close(); };
                btns.Children.Add(cancelBtn);

                Grid.SetRow(btns, 1);
                root.Children.Add(btns);
                Content = root;
            }
        }
    }
}
