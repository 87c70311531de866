using DuctSectionConverter.Services;
using System;
using System.Linq;
using System.Windows;
using Wpf = System.Windows;

namespace DuctSectionConverter.Views
{
    /// <summary>
    /// Modal editor of the standard size list. OK saves through StorageService and sets
    /// ResultSizes; Cancel leaves ResultSizes null and the file as it was.
    /// </summary>
    public partial class SettingsDialog : Wpf.Window
    {
        public int[] ResultSizes { get; private set; }

        public SettingsDialog(int[] sizes)
        {
            InitializeComponent();
            SizesBox.Text = string.Join(Environment.NewLine, sizes ?? new int[0]);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Entries are split on line breaks, commas and spaces.
            var entries = SizesBox.Text.Split(new[] { '\r', '\n', ',', '，', ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                if (!int.TryParse(entry, out int v) || v <= 0)
                {
                    Wpf.MessageBox.Show($"「{entry}」不是正整数。", "标准尺寸",
                        Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Exclamation);
                    return;
                }
            }
            if (entries.Length == 0)
            {
                Wpf.MessageBox.Show("请至少输入一个尺寸。", "标准尺寸",
                    Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Exclamation);
                return;
            }

            var sizes = entries.Select(int.Parse).Distinct().OrderBy(s => s).ToArray();
            try
            {
                StorageService.SaveSizes(sizes);
            }
            catch (Exception ex)
            {
                Wpf.MessageBox.Show("保存失败：" + ex.Message, "标准尺寸",
                    Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Error);
                return;
            }

            ResultSizes = sizes;
            DialogResult = true;
        }
    }
}
