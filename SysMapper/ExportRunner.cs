/*
 * Collects every placed duct and pipe in the active Revit document and filters them in one pass.
 * For each one that has an MEP system, connectors and a resolvable system type, it records the
 * origin of every connector and the endpoints of the element's curve, tagged with the system
 * type's name and UniqueId. Run drives the whole flow: a guard dialog, a size check, the scan with
 * skip counters, building an SmExportData, a save dialog, XML serialization and a summary dialog.
 * Cancelling at any prompt returns Cancelled before anything is written.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace SysMapper
{
    /// <summary>
    /// 风管／管道的系统数据批量导出器。
    /// 扫描文档中所有风管（Duct）和管道（Pipe），将每个连接件的系统名和系统类型 Uid
    /// 写入 .sysmap 文件，同时导出管段骨架（起点/终点坐标），供接收端按坐标匹配。
    ///
    /// 导出顺序（先输出进度到 Revit 状态栏，防止卡死误判）：
    ///   1. 扫描数量
    ///   2. 参数诊断汇总（边遍历边统计，不二次遍历）
    ///   3. 选择保存路径
    ///   4. 序列化并写磁盘
    ///   5. 弹窗报告
    /// </summary>
    public class ExportRunner
    {
        /// <summary>
        /// Returns Cancelled when the user backs out, Succeeded after the file is written and the
        /// report is shown, and Failed when anything in the try block throws.
        /// </summary>
        public Result Run(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            var uiApp = cmdData.Application;
            Document doc = uiApp.ActiveUIDocument.Document;

            try
            {
                // A false result from the guard dialog stops the command before any element is
                // read.
                if (!SmGuardDialog.Show("导出系统数据", cmdData.Application.MainWindowHandle))
                    return Result.Cancelled;

                uiApp.StatusText = "[1/4] 正在收集风管 / 管道...";

                // ── 扫描所有 Duct + Pipe，含自动规模预检 ──────────────
                int estimate = new FilteredElementCollector(doc)
                    .OfClass(typeof(Duct)).WhereElementIsNotElementType().GetElementCount()
                    + new FilteredElementCollector(doc)
                    .OfClass(typeof(Pipe)).WhereElementIsNotElementType().GetElementCount();
                // The estimate is the sum of two separate counts of Duct and Pipe instances,
                // excluding types. ScalePreflight decides from this total whether to go on, and a
                // false result cancels before the full list is built.
                if (!ScalePreflight.CheckOrAsk(estimate, uiApp))
                    return Result.Cancelled;

                // One collector with an OR filter gathers both classes, so the loop below visits
                // each element once.
                List<Element> ductsAndPipes = new FilteredElementCollector(doc)
                    .WherePasses(new LogicalOrFilter(
                        new ElementClassFilter(typeof(Duct)),
                        new ElementClassFilter(typeof(Pipe))))
                    .WhereElementIsNotElementType()
                    .ToList();

                // ── 边遍历边建模型，诊断统计在同一轮中完成 ──
                var connRecords = new List<SmConnectorRecord>();
                var segRecords = new List<SmSegmentRecord>();

                // The three checks in the loop each end with continue, so a skipped element raises
                // only one of noSystem, noConn or noSysType.
                int noSystem = 0, noConn = 0, noSysType = 0, noSegment = 0;

                uiApp.StatusText = "[2/4] 正在读取连接件与系统类型...";

                foreach (Element elem in ductsAndPipes)
                {
                    MEPSystem mepSys = SmMEPHelper.GetMEPSystem(elem);
                    if (mepSys == null) { noSystem++; continue; }

                    var connectors = SmMEPHelper.GetConnectors(elem);
                    if (connectors.Count == 0) { noConn++; continue; }

                    // 系统类型参数
                    Parameter sysTypeParam = SmMEPHelper.FindSysTypeParam(elem);
                    Element sysType = null;
                    // Only an ElementId-typed parameter holding a valid id is resolved. Otherwise
                    // sysType stays null and the element counts as lacking a system type.
                    if (sysTypeParam != null && sysTypeParam.StorageType == StorageType.ElementId)
                    {
                        ElementId typeId = sysTypeParam.AsElementId();
                        if (typeId != ElementId.InvalidElementId)
                            sysType = doc.GetElement(typeId);
                    }

                    if (sysType == null) { noSysType++; continue; }

                    // Any element that is not a Pipe is labelled Duct, which holds because the
                    // collector returns only these two classes.
                    string category = (elem is Pipe) ? "Pipe" : "Duct";

                    // Every connector gets its own record, and all of them share the element's
                    // system type name and UniqueId. For example, a pipe with two end connectors
                    // yields two records.
                    foreach (Connector conn in connectors)
                    {
                        connRecords.Add(new SmConnectorRecord
                        {
                            X = conn.Origin.X,
                            Y = conn.Origin.Y,
                            Z = conn.Origin.Z,
                            SystemName = sysType.Name,
                            SystemUid = sysType.UniqueId,
                            Category = category
                        });
                    }

                    // 管段骨架
                    Curve curve = (elem.Location as LocationCurve)?.Curve;
                    // An element without a curve location keeps the connector records already
                    // added; only its segment record is skipped.
                    if (curve == null) { noSegment++; continue; }

                    XYZ pt0 = curve.GetEndPoint(0);
                    XYZ pt1 = curve.GetEndPoint(1);
                    segRecords.Add(new SmSegmentRecord
                    {
                        X1 = pt0.X,
                        Y1 = pt0.Y,
                        Z1 = pt0.Z,
                        X2 = pt1.X,
                        Y2 = pt1.Y,
                        Z2 = pt1.Z,
                        SystemName = sysType.Name,
                        SystemUid = sysType.UniqueId,
                        Category = category
                    });
                }

                // ── 组装导出数据 ─────────────────────────────────
                string sourceFile = System.IO.Path.GetFileName(doc.PathName);
                // The source counts stored with the data mirror the loop counters, and ExportedAt
                // uses local time.
                var exportData = new SmExportData
                {
                    Version = "2.0",
                    SourceFile = string.IsNullOrEmpty(sourceFile) ? "(未保存)" : sourceFile,
                    ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ToleranceMm = 5.0,
                    Connectors = connRecords,
                    Segments = segRecords,
                    SrcTotalCount = ductsAndPipes.Count,
                    SrcNoSystemCount = noSystem,
                    SrcNoConnCount = noConn,
                    SrcNoSysTypeCount = noSysType
                };

                uiApp.StatusText = "[3/4] 请选择保存路径...";

                // ── 保存文件对话框 ───────────────────────────────
                var saveDlg = new SaveFileDialog
                {
                    Title = "保存系统接头数据",
                    Filter = "系统映射文件 (*.sysmap)|*.sysmap|XML 文件 (*.xml)|*.xml",
                    DefaultExt = ".sysmap",
                    FileName = System.IO.Path.GetFileNameWithoutExtension(doc.PathName)
                               + "_系统数据.sysmap"
                };

                // ShowDialog returns a nullable bool, so comparing with true treats both false and
                // null as a cancel.
                if (saveDlg.ShowDialog() != true)
                    return Result.Cancelled;

                uiApp.StatusText = "正在写入文件...";

                // ── 序列化写入 ───────────────────────────────────
                var serializer = new XmlSerializer(typeof(SmExportData));
                // Passing false for append overwrites an existing file at the chosen path.
                using (var stream = new StreamWriter(saveDlg.FileName, false, Encoding.UTF8))
                {
                    serializer.Serialize(stream, exportData);
                }

                uiApp.StatusText = "操作完成";

                // ── 报告 ─────────────────────────────────────────
                int exportedCount = ductsAndPipes.Count - noSystem - noConn - noSysType;
                // exportedCount subtracts only the three skip counters, so elements lacking a
                // curve still count as exported. For example, 100 scanned with 5 without a system,
                // 3 without connectors and 2 without a type gives 90.
                var sb = new StringBuilder();
                sb.AppendLine("风管 / 管道系统数据导出完成  【" + SmVersion.Display + "】");
                sb.AppendLine();
                sb.AppendLine($"扫描风管与管道：{ductsAndPipes.Count} 根");
                sb.AppendLine($"已导出（含系统）：{exportedCount} 根");
                sb.AppendLine($"  ├ 接头坐标：{connRecords.Count} 条");
                sb.AppendLine($"  └ 管段骨架：{segRecords.Count} 条");
                sb.AppendLine();
                sb.AppendLine("未导出：");
                sb.AppendLine($"  无系统：{noSystem} 根");
                sb.AppendLine($"  无接头：{noConn} 根");
                sb.AppendLine($"  无系统类型参数：{noSysType} 根");
                sb.AppendLine();
                sb.AppendLine("保存至：" + saveDlg.FileName);

                TaskDialog.Show("系统映射 - 导出", sb.ToString());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from collection, parameter reading or serialization ends here, and
                // the status bar keeps the last step text that was set.
                TaskDialog.Show("系统映射 - 导出", "错误：" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
