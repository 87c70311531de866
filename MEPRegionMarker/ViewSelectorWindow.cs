using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace MEPRegionMarker
{
    /// <summary>
    /// 平面视图选择窗口（已打开的视图排在前面）
    /// </summary>
    public class ViewSelectorWindow : Window
    {
        private List<ViewPlan> _views;

        /// <summary>
        /// Both stay null unless OK is pressed with a view selected.
        /// </summary>
        public ElementId SelectedViewId { get; private set; }
        public string SelectedViewName { get; private set; }

        public ViewSelectorWindow(Document doc, HashSet<ElementId> openViewIds)
        {
            Title = "切换工作视图";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // Templates are not views one can work in. Open views come first, each group by name.
            _views = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate)
                .OrderBy(v => openViewIds.Contains(v.Id) ? 0 : 1)
                .ThenBy(v => v.Name)
                .ToList();

            Grid grid = new Grid();
            grid.Margin = new Thickness(15);
            for (int i = 0; i < 3; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(new Label { Content = "选择平面视图：", Margin = new Thickness(0, 0, 0, 3) });
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 0);

            // The list items are in the same order as _views, so the selected index indexes it.
            ListBox listBox = new ListBox { Height = 300, Margin = new Thickness(0, 0, 0, 15) };
            foreach (ViewPlan v in _views)
                listBox.Items.Add(openViewIds.Contains(v.Id) ? v.Name + "（已打开）" : v.Name);
            if (listBox.Items.Count > 0)
                listBox.SelectedIndex = 0;
            Grid.SetRow(listBox, 1);
            grid.Children.Add(listBox);

            StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button okButton = new Button { Content = "确定", Width = 75, Margin = new Thickness(0, 0, 10, 0) };
            okButton.Click += (s, e) =>
            {
                if (listBox.SelectedIndex >= 0)
                {
                    SelectedViewId = _views[listBox.SelectedIndex].Id;
                    SelectedViewName = _views[listBox.SelectedIndex].Name;
                }
                DialogResult = true;
                Close();
            };
            buttonPanel.Children.Add(okButton);

            Button cancelButton = new Button { Content = "取消", Width = 75 };
            cancelButton.Click += (s, e) => { DialogResult = false; Close(); };
            buttonPanel.Children.Add(cancelButton);
            Grid.SetRow(buttonPanel, 2);
            grid.Children.Add(buttonPanel);

            Content = grid;
        }
    }
}
