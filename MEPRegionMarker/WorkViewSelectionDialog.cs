/*
 * Modal dialog that fixes the plan view used as the work view before marking. The active view
 * becomes the default choice when it is a ViewPlan. The switch button opens ViewSelectorWindow
 * with the document and the set of open view ids; its chosen id and name replace the current
 * choice. Confirm closes with DialogResult = true only when a view id is set. Otherwise a
 * TaskDialog says a plan view is needed, and the dialog stays open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Grid = System.Windows.Controls.Grid;

namespace MEPRegionMarker
{
    /// <summary>
    /// 工作视图选择对话框
    /// </summary>
    public class WorkViewSelectionDialog : Window
    {
        /// <summary>
        /// The document and open-view ids are stored only to pass on to ViewSelectorWindow.
        /// </summary>
        private Document _doc;
        private HashSet<ElementId> _openViewIds;
        private TextBlock _workViewLabel;
        private ElementId _workViewId;
        private string _workViewName;
        /// <summary>
        /// This can be non-null even if the dialog closes without confirming, because the active
        /// plan is preset, so check ShowDialog's result first.
        /// </summary>
        public ElementId SelectedViewId => _workViewId;

        public WorkViewSelectionDialog(Document doc, View activeView, HashSet<ElementId> openViewIds)
        {
            _doc = doc;
            _openViewIds = openViewIds;
            Title = "工作视图选择";
            Width = 450;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // A view that is not a plan leaves _workViewId null, so the label shows the unselected
            // text and Confirm refuses to close.
            ViewPlan plan = activeView as ViewPlan;
            if (plan != null)
            {
                _workViewId = plan.Id;
                _workViewName = plan.Name;
            }

            Grid grid = new Grid();
            grid.Margin = new Thickness(15);
            for (int i = 0; i < 4; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock label = new TextBlock { Text = "请在需要标记的平面视图上打开本插件，\n插件将记录此视图为工作视图，随后可在\n当前工作视图或切换至其它视图选择区域。", Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(label, 0);
            grid.Children.Add(label);

            // Shows the active view's name whatever its type, even when it was not accepted as the
            // work view.
            TextBlock curLabel = new TextBlock { Text = "当前视图：" + activeView.Name, Margin = new Thickness(0, 0, 0, 5) };
            Grid.SetRow(curLabel, 1);
            grid.Children.Add(curLabel);

            _workViewLabel = new TextBlock { Text = _workViewId != null ? "工作视图：" + _workViewName : "工作视图：未选择", Margin = new Thickness(0, 0, 0, 15), FontWeight = FontWeights.Bold };
            Grid.SetRow(_workViewLabel, 2);
            grid.Children.Add(_workViewLabel);

            StackPanel bp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button ok = new Button { Content = "确认", Width = 75, Margin = new Thickness(0, 0, 10, 0) };
            ok.Click += (s, e) =>
            {
                if (_workViewId == null)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("工作视图选择", "当前视图非平面视图，请切换工作视图至平面视图后再确认。");
                    return;
                }
                DialogResult = true;
                Close();
            };
            bp.Children.Add(ok);

            Button switchBtn = new Button { Content = "切换工作视图", Width = 110 };
            switchBtn.Click += (s, e) =>
            {
                ViewSelectorWindow dialog = new ViewSelectorWindow(_doc, _openViewIds);
                // The choice and its label change only when the selector returns true with an id;
                // otherwise the previous choice is kept.
                if (dialog.ShowDialog() == true && dialog.SelectedViewId != null)
                {
                    _workViewId = dialog.SelectedViewId;
                    _workViewName = dialog.SelectedViewName;
                    _workViewLabel.Text = "工作视图：" + _workViewName;
                }
            };
            bp.Children.Add(switchBtn);
            Grid.SetRow(bp, 3);
            grid.Children.Add(bp);

            Content = grid;
        }
    }
}
