using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitSectionBoxShare.Model;
using RevitSectionBoxShare.Services;

namespace RevitSectionBoxShare
{
    /// <summary>
    /// What the panel asks for. Name and Note are used by Record; Boxes holds the box to apply
    /// (the first one) or the boxes to create views from.
    /// </summary>
    public class SectionBoxRequest
    {
        public RevitOperation Operation;
        public string Name;
        public string Note;
        public List<SectionBoxData> Boxes = new List<SectionBoxData>();
    }

    /// <summary>
    /// What the handler hands back. Recorded is set only by a successful Record.
    /// </summary>
    public class SectionBoxResult
    {
        public RevitOperation Operation;
        public bool Success;
        public string Message;
        public SectionBoxData Recorded;
    }

    /// <summary>
    /// Runs the panel's operation inside Revit's API context. Callback gets a result for every
    /// outcome except a null Request or RevitOperation.None.
    /// </summary>
    public class SectionBoxHandler : IExternalEventHandler
    {
        public SectionBoxRequest Request { get; set; }
        public Action<SectionBoxResult> Callback { get; set; }
        public ExternalEvent ExternalEvent { get; private set; }

        public SectionBoxHandler()
        {
            // Must be constructed where Revit allows ExternalEvent.Create, such as during a command.
            ExternalEvent = ExternalEvent.Create(this);
        }

        public void Execute(UIApplication app)
        {
            SectionBoxRequest req = this.Request;
            if (req == null || req.Operation == RevitOperation.None) return;

            var result = new SectionBoxResult { Operation = req.Operation };
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;
                View3D view3d = uidoc.ActiveView as View3D;

                switch (req.Operation)
                {
                    case RevitOperation.Record:
                    {
                        if (view3d == null) { result.Message = "请先切换到三维视图。"; break; }
                        // Only reads the view, so no transaction is needed.
                        SectionBoxData data = RevitService.CaptureSectionBox(doc, view3d);
                        data.Name = req.Name;
                        data.Note = req.Note;
                        result.Recorded = data;
                        result.Success = true;
                        result.Message = "已记录「" + data.Name + "」";
                        break;
                    }
                    case RevitOperation.ApplyToView:
                    {
                        SectionBoxData data = req.Boxes.FirstOrDefault();
                        if (data == null) { result.Message = "请先选择一个剖面框。"; break; }
                        if (view3d == null) { result.Message = "请先切换到三维视图。"; break; }
                        using (Transaction tx = new Transaction(doc, "应用剖面框"))
                        {
                            tx.Start();
                            RevitService.ApplySectionBoxToView(view3d, data);
                            tx.Commit();
                        }
                        result.Success = true;
                        result.Message = "已将「" + data.Name + "」应用到视图「" + view3d.Name + "」";
                        break;
                    }
                    case RevitOperation.CreateViews:
                    {
                        if (req.Boxes.Count == 0) { result.Message = "请先选择剖面框。"; break; }
                        var names = new List<string>();
                        // One transaction for all views: a failure on any box creates none.
                        using (Transaction tx = new Transaction(doc, "创建剖面框三维视图"))
                        {
                            tx.Start();
                            foreach (SectionBoxData data in req.Boxes)
                                names.Add(RevitService.Create3DViewWithSectionBox(doc, data).Name);
                            tx.Commit();
                        }
                        result.Success = true;
                        result.Message = "已创建 " + names.Count + " 个三维视图：" + string.Join("、", names);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A transaction left without Commit is rolled back when it is disposed.
                result.Success = false;
                result.Message = "错误：" + ex.Message;
            }
            this.Callback?.Invoke(result);
        }

        public string GetName() { return "共享三维 — ExternalEvent"; }
    }
}
