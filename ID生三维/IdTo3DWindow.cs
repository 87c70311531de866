/*
 * Builds a WPF dialog in code that collects element ids, a non-template 3D target view, isolate
 * and section-box options, and top/bottom offsets in mm. OkClick validates the inputs, exposes
 * them through the read-only public properties, saves them to AppSettings and sets DialogResult to
 * true. Cancel saves the settings and returns false. The New button creates an isometric 3D view
 * in its own transaction and selects it in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace ID生三维
{
    public class IdTo3DWindow : Window
    {
        private Document _doc;
        private ComboBox _viewCombo;
        private TextBox _idTextBox;
        private TextBox _topBox;
        private TextBox _bottomBox;
        private CheckBox _isolateCheck;
        private CheckBox _sectionBoxCheck;
        private TextBlock _statusText;

        /// <summary>
        /// Index-aligned with _viewCombo.Items; LoadViews rebuilds both together, and OkClick
        /// relies on this when it indexes _views by SelectedIndex.
        /// </summary>
        private List<View3D> _views;

        /// <summary>
        /// The public results are set only in OkClick; after any other close they keep their
        /// defaults (null, false or 0).
        /// </summary>
        public ElementId SelectedViewId { get; private set; }
        public string[] IdTokens { get; private set; }
        public bool IsolateElements { get; private set; }
        public bool UseSectionBox { get; private set; }
        public double TopOffsetMm { get; private set; }
        public double BottomOffsetMm { get; private set; }

        public IdTo3DWindow(Document doc)
        {
            _doc = doc;

            Title = "ID 生三维";
            Width = 480;
            // Width is fixed while height follows the content; the status row has a fixed height
            // of 55.
            SizeToContent = SizeToContent.Height;
            MinHeight = 350;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResize;
            MinWidth = 400;
            ShowInTaskbar = false;

            // 主布局 Grid
            var grid = new Grid();
            grid.Margin = new Thickness(12);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // label
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) }); // 输入框
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // view row
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // checkbox 1
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // checkbox 2
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // top/bottom
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(55) }); // status（固定高）
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // button row

            // 1) Label
            grid.Children.Add(new Label
            {
                Content = "请输入构件ID（多个可用空格、逗号或换行分隔）：",
                Padding = new Thickness(0, 0, 0, 3),
            });
            // The label was just appended, so the last child is the one placed in row 0.
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 0);

            // 2) ID 输入框
            _idTextBox = new TextBox
            {
                AcceptsReturn = false,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetRow(_idTextBox, 1);
            grid.Children.Add(_idTextBox);

            // 3) 视图选择 行
            var viewPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            viewPanel.Children.Add(new Label
            {
                Content = "目标三维视图：",
                Padding = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

            _viewCombo = new ComboBox { MinWidth = 200 };
            // The button is added before the combo and docked right, so it sits at the far right;
            // the combo, added last, fills the space between the label and the button.
            DockPanel.SetDock(_viewCombo, Dock.Right);

            var newBtn = new Button
            {
                Content = "新建",
                Width = 50,
                Margin = new Thickness(5, 0, 0, 0),
            };
            newBtn.Click += (s, e) => CreateNewView();
            DockPanel.SetDock(newBtn, Dock.Right);

            viewPanel.Children.Add(newBtn);
            viewPanel.Children.Add(_viewCombo);
            Grid.SetRow(viewPanel, 2);
            grid.Children.Add(viewPanel);

            // 4) 隔离选项
            _isolateCheck = new CheckBox
            {
                Content = "隔离选中构件",
                Margin = new Thickness(0, 0, 0, 4),
            };
            Grid.SetRow(_isolateCheck, 3);
            grid.Children.Add(_isolateCheck);

            // 5) 剖面框选项
            _sectionBoxCheck = new CheckBox
            {
                Content = "设置剖面框（从构件标高起算，向上为正）",
                Margin = new Thickness(0, 0, 0, 4),
            };
            Grid.SetRow(_sectionBoxCheck, 4);
            grid.Children.Add(_sectionBoxCheck);

            // 6) 上下偏移
            var offsetPanel = new DockPanel { Margin = new Thickness(20, 0, 0, 6) };
            offsetPanel.Children.Add(new Label
            {
                Content = "顶(mm)：",
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 3, 0),
            });
            // LoadSettings replaces these defaults; the boxes start disabled and are enabled by
            // the section-box checkbox handlers.
            _topBox = new TextBox { Text = "6000", Width = 80, IsEnabled = false };
            offsetPanel.Children.Add(_topBox);
            offsetPanel.Children.Add(new Label
            {
                Content = "  底(mm)：",
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 3, 0),
            });
            _bottomBox = new TextBox { Text = "0", Width = 80, IsEnabled = false };
            offsetPanel.Children.Add(_bottomBox);
            Grid.SetRow(offsetPanel, 5);
            grid.Children.Add(offsetPanel);

            // 只在勾选"设置剖面框"时启用偏移输入框
            _sectionBoxCheck.Checked += (s, e) => { _topBox.IsEnabled = true; _bottomBox.IsEnabled = true; };
            _sectionBoxCheck.Unchecked += (s, e) => { _topBox.IsEnabled = false; _bottomBox.IsEnabled = false; };

            // 7) 状态文本
            _statusText = new TextBlock
            {
                Text = "",
                TextWrapping = TextWrapping.Wrap,
                Background = System.Windows.Media.Brushes.AliceBlue,
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 8),
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            Grid.SetRow(_statusText, 6);
            grid.Children.Add(_statusText);

            // 8) 按钮行
            var btnPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };

            var okBtn = new Button
            {
                Content = "确定",
                Width = 80,
                Height = 28,
                Margin = new Thickness(0, 0, 10, 0),
            };
            okBtn.Click += OkClick;
            btnPanel.Children.Add(okBtn);

            var cancelBtn = new Button
            {
                Content = "取消",
                Width = 80,
                Height = 28,
            };
            // Cancel also saves the current control values, so edits persist even when the command
            // is cancelled; closing from the title bar skips this handler and saves nothing.
            cancelBtn.Click += (s, e) =>
            {
                SaveSettings();
                DialogResult = false;
                Close();
            };
            btnPanel.Children.Add(cancelBtn);

            Grid.SetRow(btnPanel, 7);
            grid.Children.Add(btnPanel);

            Content = grid;

            // Enter = 确定
            _idTextBox.KeyDown += (s, e) =>
            {
                // Return without either Shift key submits like OK; Handled stops the text box from
                // processing the key further.
                if (e.Key == System.Windows.Input.Key.Return
                    && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)
                    && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                {
                    e.Handled = true;
                    OkClick(s, e);
                }
            };

            // 加载视图列表
            LoadViews();

            // 加载历史设置
            LoadSettings();

            // 聚焦输入框（Loaded 后确保窗口已就绪）
            Loaded += (s, e) =>
            {
                _idTextBox.Focus();
                _idTextBox.SelectAll();
            };
        }

        private void LoadViews()
        {
            _viewCombo.Items.Clear();
            // Templates are left out, so every listed entry is a real view.
            _views = new FilteredElementCollector(_doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => !v.IsTemplate)
                .ToList();

            foreach (View3D v in _views)
                _viewCombo.Items.Add(v.Name);

            // 默认选中当前活动视图（如果它是 3D 且非模板）
            View activeView = _doc.ActiveView;
            if (activeView is View3D)
            {
                // FindIndex gives -1 when the active 3D view is not in the list, which leaves
                // nothing selected.
                int idx = _views.FindIndex(v => v.Id == activeView.Id);
                if (idx >= 0) _viewCombo.SelectedIndex = idx;
            }
            else if (_viewCombo.Items.Count > 0)
            {
                // Any other active view selects the first 3D view. With no 3D views, nothing is
                // selected and a view must be created first.
                _viewCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Setting IsChecked raises the Checked handlers attached earlier in the constructor, so a
        /// saved checked state also enables the offset boxes; this has to run after they are
        /// attached.
        /// </summary>
        private void LoadSettings()
        {
            _topBox.Text = AppSettings.TopOffset;
            _bottomBox.Text = AppSettings.BottomOffset;
            _isolateCheck.IsChecked = AppSettings.Isolate;
            _sectionBoxCheck.IsChecked = AppSettings.SectionBox;
        }

        /// <summary>
        /// Offsets are stored as the raw text, without validation; the text is checked only when OK
        /// is pressed with the section box on.
        /// </summary>
        private void SaveSettings()
        {
            AppSettings.TopOffset = _topBox.Text;
            AppSettings.BottomOffset = _bottomBox.Text;
            AppSettings.Isolate = _isolateCheck.IsChecked == true;
            AppSettings.SectionBox = _sectionBoxCheck.IsChecked == true;
            AppSettings.Save();
        }

        private void CreateNewView()
        {
            try
            {
                // Uses the first ViewFamilyType of the three-dimensional family that the collector
                // returns.
                ViewFamilyType vft = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

                if (vft == null)
                {
                    _statusText.Text = "找不到三维视图族类型。";
                    return;
                }

                View3D newView;
                using (Transaction t = new Transaction(_doc, "新建三维视图"))
                {
                    t.Start();
                    newView = View3D.CreateIsometric(_doc, vft.Id);
                    // The name carries the current time to the second.
                    newView.Name = "三维视图 " + DateTime.Now.ToString("MM-dd HH-mm-ss");
                    t.Commit();
                }

                // LoadViews rebuilds _views and the combo, so the new view is found again by id
                // and then selected.
                LoadViews();
                int idx = _views.FindIndex(v => v.Id == newView.Id);
                if (idx >= 0) _viewCombo.SelectedIndex = idx;

                _statusText.Text = "已新建三维视图：" + newView.Name;
            }
            catch (System.Exception ex)
            {
                // Any failure is shown in the status text and the dialog stays open; an
                // uncommitted transaction is rolled back when it is disposed.
                _statusText.Text = "新建三维视图失败：" + ex.Message;
            }
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            _statusText.Text = "";

            string input = _idTextBox.Text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                _statusText.Text = "请输入构件ID。";
                return;
            }

            // SelectedIndex is -1 when nothing is chosen, for example when the document has no 3D
            // view yet.
            if (_viewCombo.SelectedIndex < 0 || _views.Count == 0)
            {
                _statusText.Text = "请选择或新建一个三维视图。";
                return;
            }

            // 校验偏移输入（剖面框启用时才校验）
            if (_sectionBoxCheck.IsChecked == true)
            {
                // Offsets are checked only when the section box is on; the double.Parse calls
                // below read the same trimmed text, so they succeed after this check.
                double _;
                if (!double.TryParse(_topBox.Text.Trim(), out _)
                    || !double.TryParse(_bottomBox.Text.Trim(), out _))
                {
                    _statusText.Text = "顶/底偏移值格式错误，请输入数值(mm)。";
                    return;
                }
            }

            // Example: "101, 102;103" plus a line break and "104" yields four tokens; empty
            // entries from repeated separators are dropped, and numeric checks are left to
            // Command.
            IdTokens = input.Split(new[] { ' ', ',', ';', '\n', '\r', '\t' },
                                   StringSplitOptions.RemoveEmptyEntries);

            SelectedViewId = _views[_viewCombo.SelectedIndex].Id;
            IsolateElements = _isolateCheck.IsChecked == true;
            UseSectionBox = _sectionBoxCheck.IsChecked == true;
            // With the section box off, both offsets are reported as 0 whatever the boxes contain.
            TopOffsetMm = UseSectionBox ? double.Parse(_topBox.Text.Trim()) : 0;
            BottomOffsetMm = UseSectionBox ? double.Parse(_bottomBox.Text.Trim()) : 0;

            SaveSettings();

            // Setting DialogResult makes ShowDialog return true; Close is then called explicitly.
            DialogResult = true;
            Close();
        }
    }
}
