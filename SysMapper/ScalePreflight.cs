using Autodesk.Revit.UI;

namespace SysMapper
{
    /// <summary>
    /// 导出前的规模预检：风管／管道数量较大时导出耗时较长，先询问是否继续。
    /// </summary>
    public static class ScalePreflight
    {
        // 超过此数量视为大模型，需要确认
        public const int AskThreshold = 20000;

        /// <summary>
        /// Returns true below the threshold without asking. From the threshold on, a Yes/No
        /// TaskDialog decides, and only Yes goes on.
        /// </summary>
        public static bool CheckOrAsk(int estimate, UIApplication uiApp)
        {
            if (estimate < AskThreshold) return true;

            uiApp.StatusText = $"规模预检：约 {estimate} 根风管 / 管道";
            var td = new TaskDialog("系统映射 - 规模预检")
            {
                MainInstruction = $"模型中约有 {estimate} 根风管 / 管道",
                MainContent = "数量较大，导出可能需要较长时间，期间 Revit 无响应。\n\n是否继续导出？",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.Yes
            };
            return td.Show() == TaskDialogResult.Yes;
        }
    }
}
