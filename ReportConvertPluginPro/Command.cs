using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ReportConvertPluginPro.Services;
using ReportConvertPluginPro.Views;

namespace ReportConvertPluginPro
{
    /// <summary>
    /// 报告转化入口：取本模型的激活工作区域（没有则先打开工作区域设定），再打开两级过滤转化窗口。
    /// The model is only read; the windows write the converted reports beside their sources.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // 配置按模型路径分开保存；未保存的模型没有路径，用标题（窗口拒绝空路径）
            string modelPath = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;

            var store = new SettingsStore();
            var appSettings = store.Load();

            // 1. 没有激活的工作区域 → 先设定，再读一次
            var workArea = FindActiveWorkArea(store, appSettings, modelPath);
            if (workArea == null)
            {
                ShowAndWait(new WorkAreaSettingsWindow(uidoc, store, appSettings, modelPath));
                workArea = FindActiveWorkArea(store, appSettings, modelPath);
                if (workArea == null) return Result.Cancelled;
            }

            // 2. 过滤转化窗口
            var window = new FilterConvertWindow(uidoc, workArea, store, modelPath);
            if (window.InitFailed) return Result.Failed;
            ShowAndWait(window);

            return Result.Succeeded;
        }

        /// <summary>
        /// Hiding a window for a pick ends ShowDialog, and the window is shown again from the
        /// dispatcher; the caller waits here until it is closed, so its host calls stay inside
        /// the command.
        /// </summary>
        internal static void ShowAndWait(Window window)
        {
            bool closed = false;
            var frame = new DispatcherFrame();
            window.Closed += (s, e) => { closed = true; frame.Continue = false; };
            window.ShowDialog();
            if (!closed) Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// The named work area whose name is this model's active one, else null.
        /// </summary>
        private static NamedWorkArea FindActiveWorkArea(SettingsStore store, AppSettings appSettings, string modelPath)
        {
            var modelSettings = store.GetOrCreateModel(appSettings, modelPath);
            var activeName = modelSettings.ActiveRegionName;
            return string.IsNullOrEmpty(activeName)
                ? null
                : modelSettings.NamedRegions?.FirstOrDefault(r => r.Name == activeName);
        }
    }
}
