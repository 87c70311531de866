/*
 * Launches or brings back a single floating conversion window, and routes the window's
 * model-changing requests back into Revit's API context. If MainWindow.Instance already exists,
 * the command reuses it. Otherwise it builds a window, fills it with the size of the one selected
 * rectangular duct in millimetres, creates both external events and shows the window modelessly.
 * ClearHandler and ApplySizeHandler each keep one static instance and event. Request stores the
 * target window and arguments on that instance, and Raise makes Revit later call Execute, which
 * forwards to the window's DoClear or DoApplySize.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using DuctSectionConverter.Models;
using DuctSectionConverter.Services;
using DuctSectionConverter.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuctSectionConverter
{
    [Transaction(TransactionMode.Manual)]
    public class DuctConvert : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var uidoc = uiApp.ActiveUIDocument;

            // 已有窗口 → 仅重新锚定到视图区域，不重新选风管、不触碰 ExternalEvent。
            var existing = MainWindow.Instance;
            // Reusing the window keeps its loaded duct, typed values and Idling subscription; only
            // its position is re-anchored to the current view.
            if (existing != null)
            {
                existing.RepositionToViewport();
                existing.Activate();
                return Result.Succeeded;
            }

            var window = new MainWindow(uiApp);

            var selectedDuct = GetSelectedRectangularDuct(uidoc);
            if (selectedDuct != null)
            {
                var wP = selectedDuct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var hP = selectedDuct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (wP != null && hP != null)
                {
                    // Revit stores lengths in feet, so multiplying by 304.8 and rounding gives
                    // whole millimetres; for example, 0.5 ft becomes 152.4, which rounds to 152.
                    int w = (int)Math.Round(wP.AsDouble() * 304.8);
                    int h = (int)Math.Round(hP.AsDouble() * 304.8);
                    window.ReceiveDuct(selectedDuct.Id, w, h);
                }
            }

            // ExternalEvent.Create must run in a valid API context, so both events are created
            // here while the command is running, before the window can request them.
            ApplySizeHandler.EnsureEvent();
            ClearHandler.EnsureEvent();
            window.Show();

            return Result.Succeeded;
        }

        private static Duct GetSelectedRectangularDuct(UIDocument uidoc)
        {
            var selIds = uidoc.Selection.GetElementIds();
            // Any selection other than exactly one element, including an empty one, yields null,
            // and the window then opens in free-input mode.
            if (selIds.Count != 1) return null;

            var elem = uidoc.Document.GetElement(selIds.First());
            if (elem is Duct duct && IsRectangularDuct(duct))
                return duct;

            return null;
        }

        private static bool IsRectangularDuct(Duct duct)
        {
            // A null DuctType makes the comparison false, so such ducts count as not rectangular.
            return duct.DuctType?.Shape == ConnectorProfileType.Rectangular;
        }
    }

    public class ClearHandler : IExternalEventHandler
    {
        private static ClearHandler _instance;
        private static ExternalEvent _event;
        private MainWindow _target;

        public static void EnsureEvent()
        {
            if (_event == null)
            {
                _instance = new ClearHandler();
                _event = ExternalEvent.Create(_instance);
            }
        }

        public static void Request(MainWindow target)
        {
            EnsureEvent();
            // One shared instance serves every request, so only the most recent target is kept for
            // Execute.
            _instance._target = target;
            _event.Raise();
        }

        public void Execute(UIApplication app)
        {
            try
            {
                // Any exception from clearing the Revit selection is swallowed, so the window is
                // still reset below.
                app.ActiveUIDocument?.Selection.SetElementIds(new List<ElementId>());
            }
            catch { }

            _target?.DoClear();
        }

        public string GetName() => "风管转换-清空";
    }

    public class ApplySizeHandler : IExternalEventHandler
    {
        private static ApplySizeHandler _instance;
        private static ExternalEvent _event;
        private MainWindow _target;
        private int _width;
        private int _height;

        public static void EnsureEvent()
        {
            if (_event == null)
            {
                _instance = new ApplySizeHandler();
                _event = ExternalEvent.Create(_instance);
            }
        }

        public static void Request(MainWindow target, int width, int height)
        {
            EnsureEvent();
            // Raise takes no arguments, so the size is parked on the shared instance and read back
            // when Revit calls Execute.
            _instance._target = target;
            _instance._width = width;
            _instance._height = height;
            _event.Raise();
        }

        public void Execute(UIApplication app)
        {
            _target?.DoApplySize(_width, _height);
        }

        public string GetName() => "风管转换-应用尺寸";
    }
}
