/*
 * A Revit external command that asks whether to export or import and hands the call to the
 * matching runner. SmActionPickerWindow is a modal chooser built in code: its buttons set Action
 * and Confirmed before closing, and Execute reads those two properties after ShowDialog returns.
 * Manual transaction mode means Revit opens no transaction for the command, so any model change
 * must happen inside transactions the code starts itself.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;

namespace SysMapper
{
    /// <summary>
    /// 唯一入口：弹窗选择导出 or 导入
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SmMainCommand : IExternalCommand
    {
        /// <summary>
        /// Only a confirmed choice reaches a runner, and Action is then Export or Import, so
        /// anything other than Export runs the import. A Revit cancellation exception from a runner
        /// ends as Cancelled. Any other exception is shown in a task dialog and reported as Failed.
        /// </summary>
        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            try
            {
                var picker = new SmActionPickerWindow(cmdData.Application.MainWindowHandle);
                picker.ShowDialog();
                if (!picker.Confirmed) return Result.Cancelled;

                if (picker.Action == SmAction.Export)
                    return new ExportRunner().Run(cmdData, ref message, elements);
                else
                    return new ImportRunner().Run(cmdData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("系统映射", $"错误：{ex.Message}");
                return Result.Failed;
            }
        }
    }

    public class SmActionPickerWindow : Window
    {
        /// <summary>
        /// Set only together with Action, by the export or import button. Cancelling or closing the
        /// window leaves it false and leaves Action at None.
        /// </summary>
        public bool Confirmed { get; private set; }
        public SmAction Action { get; private set; } = SmAction.None;

        public SmActionPickerWindow(IntPtr ownerHwnd)
        {
            // SmVersion.Display may be empty, in which case the title is just the prefix followed
            // by a space.
            Title = "系统映射 " + SmVersion.Display;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = new TextBlock
            {
                Text = "系统映射 " + SmVersion.Display + " - 跨文件 MEP 系统恢复",
                Margin = new Thickness(16, 16, 16, 12),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(16, 0, 16, 12)
            };

            var exportBtn = new Button
            {
                Content = "导出系统数据",
                Height = 40, FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8),
                IsDefault = false
            };
            exportBtn.Click += (s, e) => { Action = SmAction.Export; Confirmed = true; Close(); };
            btnPanel.Children.Add(exportBtn);

            var importBtn = new Button
            {
                Content = "导入并修复",
                Height = 40, FontSize = 13
            };
            importBtn.Click += (s, e) => { Action = SmAction.Import; Confirmed = true; Close(); };
            btnPanel.Children.Add(importBtn);

            Grid.SetRow(btnPanel, 1);
            root.Children.Add(btnPanel);

            // IsCancel makes both Escape and this button close the window without a choice.
            var cancelBtn = new Button
            {
                Content = "取消",
                Height = 28, Width = 70,
                Margin = new Thickness(0, 0, 16, 16),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsCancel = true
            };
            Grid.SetRow(cancelBtn, 2);
            root.Children.Add(cancelBtn);

            Content = root;

            // Owning the window by Revit's main handle keeps it in front of Revit; a zero handle
            // leaves it unowned.
            if (ownerHwnd != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                helper.Owner = ownerHwnd;
                helper.EnsureHandle();
            }
        }
    }

    public enum SmAction { None, Export, Import }
}
