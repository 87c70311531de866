/*
 * Modal list of scope boxes. OK is enabled only while a row is selected, and pressing it copies
 * that item's ElementId and Name into SelectedId and SelectedName and closes the dialog with
 * DialogResult true. Cancel closes with false and leaves both properties null, so a caller should
 * read them only after a true result.
 */
#nullable disable
using System.Collections.Generic;
using System.Windows;
using ReportConvertPluginPro.Services;

namespace ReportConvertPluginPro.Views
{
    /// <summary>
    /// V1.16 — 簡易スコープボックスピッカー。
    /// ドキュメント内の ScopeBox を ListView で表示し、選択して OK。
    /// </summary>
    public partial class ScopeBoxPickerWindow : Window
    {
        public int? SelectedId { get; private set; }
        public string SelectedName { get; private set; }

        public ScopeBoxPickerWindow(List<ScopeBoxSelector.ScopeBoxItem> items)
        {
            InitializeComponent();
            List.ItemsSource = items;
            List.SelectionChanged += (s, e) => OkBtn.IsEnabled = List.SelectedItem != null;
            OkBtn.Click += (s, e) =>
            {
                var item = List.SelectedItem as ScopeBoxSelector.ScopeBoxItem;
                if (item == null) return;
                SelectedId = item.ElementId;
                SelectedName = item.Name;
                DialogResult = true;
                Close();
            };
            CancelBtn.Click += (s, e) => { DialogResult = false; Close(); };
        }
    }
}
