/*
 * Builds a WPF window in code that lists system types by Name and returns the user's choice
 * through Selected, Confirmed and ReferenceMode. The caller reads these after ShowDialog returns.
 * The list keeps the caller's order, and its first entry is preselected, so Enter confirms it at
 * once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SystemFixer
{
    /// <summary>
    /// Confirmed becomes true only through OK or a double-click with an item selected; any other
    /// close leaves it false. 选参照 closes it unconfirmed with ReferenceMode set.
    /// </summary>
    public class SfSystemPickerWindow : Window
    {
        public SfSysInfo Selected { get; private set; }
        public bool Confirmed { get; private set; }
        /// <summary>选了"选参照"：由调用方再点一根参照管线取系统</summary>
        public bool ReferenceMode { get; private set; }

        /// <summary>
        /// The title argument becomes the bold header text above the list. The window caption stays
        /// fixed.
        /// </summary>
        public SfSystemPickerWindow(List<SfSysInfo> systems, string title)
        {
            Title = "系统修复 — 选择目标系统";
            Width = 420;
            Height = 500;
            // SizeToContent.Height lets the height follow the list length within 200 to 700,
            // overriding the 500 set above, while the width stays 420.
            SizeToContent = SizeToContent.Height;
            MinHeight = 200;
            MaxHeight = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            // ---- Layout ----
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            // The middle Star row gives the list all leftover height; the header and button rows
            // take only what they need.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            // header
            var header = new TextBlock
            {
                Text = title,
                Margin = new Thickness(12, 12, 12, 6),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // list
            var listBox = new ListBox
            {
                Margin = new Thickness(12, 0, 12, 6),
                DisplayMemberPath = "Name",
                ItemsSource = systems,
                FontSize = 13,
            };
            Grid.SetRow(listBox, 1);
            grid.Children.Add(listBox);

            // buttons
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(12, 0, 12, 12),
            };

            var ok = new Button
            {
                Content = "确定",
                Width = 70,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true,
            };
            // IsDefault makes Enter press OK. With nothing selected, the click leaves the window
            // open and Confirmed false.
            ok.Click += (s, e) =>
            {
                Selected = listBox.SelectedItem as SfSysInfo;
                if (Selected != null) { Confirmed = true; Close(); }
            };
            panel.Children.Add(ok);

            var reference = new Button
            {
                Content = "选参照",
                Width = 70,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Selected is still null when this closes, so a caller must check ReferenceMode to
            // tell this close apart from a cancel.
            reference.Click += (s, e) => { ReferenceMode = true; Confirmed = false; Close(); };
            panel.Children.Add(reference);

            var cancel = new Button
            {
                Content = "取消",
                Width = 70,
                Height = 28,
                IsCancel = true,
            };
            // IsCancel makes Escape press this button.
            cancel.Click += (s, e) => { Confirmed = false; Close(); };
            panel.Children.Add(cancel);

            Grid.SetRow(panel, 2);
            grid.Children.Add(panel);

            Content = grid;

            // double-click to confirm
            listBox.MouseDoubleClick += (s, e) =>
            {
                // A double-click anywhere on the list, even on empty space, confirms the current
                // selection. With no selection the window stays open.
                Selected = listBox.SelectedItem as SfSysInfo;
                if (Selected != null) { Confirmed = true; Close(); }
            };

            // An empty list leaves nothing selected, so OK and double-click can never confirm and
            // only 选参照 or 取消 close the window.
            if (systems.Count > 0) listBox.SelectedIndex = 0;
        }
    }
}
