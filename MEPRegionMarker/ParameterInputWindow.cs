/*
 * Modal dialog that lets the user pick one parameter name from a supplied list and type the text
 * to write into it. The results are exposed through SelectedParameterName and ParameterValue. They
 * are set only by the OK button, together with DialogResult = true, so callers should read them
 * only after ShowDialog returns true. All controls sit in a five-row, auto-height grid built in
 * code.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MEPRegionMarker
{
    public class ParameterInputWindow : Window
    {
        public string SelectedParameterName { get; private set; }
        public string ParameterValue { get; private set; }

        public ParameterInputWindow(List<string> parameterNames)
        {
            Title = "选择参数";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            Grid grid = new Grid();
            grid.Margin = new Thickness(15);
            for (int i = 0; i < 5; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(new Label { Content = "选择项目参数：", Margin = new Thickness(0, 0, 0, 3) });
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 0);

            ComboBox comboBox = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
            // The caller's list is copied so the reordering leaves it untouched. The first name
            // containing "无关" is moved to the top so it is preselected; for example, ["A", "B",
            // "无关X"] becomes ["无关X", "A", "B"]. An index of 0 needs no move, and -1 means there is
            // no match.
            var sorted = new List<string>(parameterNames);
            int idxUnrelated = sorted.FindIndex(n => n.Contains("无关"));
            if (idxUnrelated > 0)
            {
                string item = sorted[idxUnrelated];
                sorted.RemoveAt(idxUnrelated);
                sorted.Insert(0, item);
            }
            foreach (string param in sorted)
                comboBox.Items.Add(param);
            // With an empty list nothing is selected, and OK then returns a null parameter name.
            if (comboBox.Items.Count > 0)
                comboBox.SelectedIndex = 0;
            Grid.SetRow(comboBox, 1);
            grid.Children.Add(comboBox);

            grid.Children.Add(new Label { Content = "参数值（输入要填写的文字）：", Margin = new Thickness(0, 0, 0, 3) });
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 2);

            // This is the prefilled default; whatever text is in the box when OK is pressed is
            // returned as is, including an empty string.
            TextBox textBox = new TextBox { Text = "无关管线", Margin = new Thickness(0, 0, 0, 15) };
            Grid.SetRow(textBox, 3);
            grid.Children.Add(textBox);

            StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button okButton = new Button { Content = "确定", Width = 75, Margin = new Thickness(0, 0, 10, 0) };
            okButton.Click += (s, e) =>
            {
                SelectedParameterName = comboBox.SelectedItem as string;
                ParameterValue = textBox.Text;
                DialogResult = true;
                Close();
            };
            buttonPanel.Children.Add(okButton);

            Button cancelButton = new Button { Content = "取消", Width = 75 };
            // Cancel leaves both result properties at null.
            cancelButton.Click += (s, e) => { DialogResult = false; Close(); };
            buttonPanel.Children.Add(cancelButton);
            Grid.SetRow(buttonPanel, 4);
            grid.Children.Add(buttonPanel);

            Content = grid;
        }
    }
}
