// Stand-in for the host API (Autodesk.Revit.UI, .UI.Selection, .UI.Events, .Attributes): only the members the project calls.
// What the person at the screen does (picks, dialog answers) comes from the host's queues in HostSession.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }
    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is dropped in this stub; Revit's attribute keeps it as its Mode property.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        internal Reference(ElementId id, XYZ point) { ElementId = id; GlobalPoint = point; }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
    }
}

namespace Autodesk.Revit.UI
{
    /// <summary>The host's side of the session: queued picks and dialog answers, and what was shown.</summary>
    internal static class HostSession
    {
        /// <summary>Each entry is one pick action: one reference for PickObject, any number for PickObjects; an empty one is Esc.</summary>
        internal static readonly Queue<List<Reference>> Picks = new Queue<List<Reference>>();
        internal static readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();
        internal static readonly List<string> Dialogs = new List<string>();
        internal static readonly List<ExternalEvent> Pending = new List<ExternalEvent>();
        internal static readonly TextWriter Out = Console.Out;

        internal static void Reset()
        {
            Picks.Clear(); Answers.Clear(); Dialogs.Clear(); Pending.Clear();
        }
        internal static void Show(string text) { Dialogs.Add(text); Out.WriteLine(text); }
    }

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        internal UIApplication(UIDocument doc) { ActiveUIDocument = doc; }
        public UIDocument ActiveUIDocument { get; }
        /// <summary>
        /// Always a zero handle in this stub; Revit gives the handle of its main window, so a
        /// dialog parented to this value has no owner here.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>One pass of the host's idle loop: the Idling event, then the raised external events.</summary>
        internal void Idle()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
            foreach (var ev in HostSession.Pending.ToList())
            {
                HostSession.Pending.Remove(ev);
                ev.Handler.Execute(this);
            }
        }
    }

    public partial class UIDocument
    {
        internal readonly List<UIView> OpenViews = new List<UIView>();
        internal UIDocument(Document doc) { Document = doc; Selection = new Autodesk.Revit.UI.Selection.Selection(doc); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (Document.OpenTransactions > 0)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Document.ActiveView = value;
                if (!OpenViews.Any(v => v.ViewId == value.Id)) OpenViews.Add(new UIView(value.Id));
            }
        }
        public IList<UIView> GetOpenUIViews() => OpenViews.ToList();
        /// <summary>
        /// Does nothing in this stub; Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public partial class UIView
    {
        internal IList<XYZ> Corners = new List<XYZ> { new XYZ(-50, -50, 0), new XYZ(50, 50, 0) };
        /// <summary>
        /// A fixed 1600 by 900 rectangle for every view in this stub; Revit reports the screen
        /// rectangle of the view's actual window.
        /// </summary>
        internal Rectangle Window = new Rectangle(0, 0, 1600, 900);
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public Rectangle GetWindowRectangle() => Window;
        public IList<XYZ> GetZoomCorners() => Corners.ToList();
        /// <summary>
        /// This stub stores the corners as given; Revit fits the rectangle to the window, so the
        /// corners it reports afterwards need not equal these.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ corner1, XYZ corner2) { Corners = new List<XYZ> { corner1, corner2 }; }
    }

    public enum TaskDialogResult { None = 0, Cancel = 2, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003 }
    [Flags] public enum TaskDialogCommonButtons { Yes = 2, No = 4, Cancel = 8 }

    public partial class TaskDialog
    {
        private readonly List<string> _links = new List<string>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) { _links.Add($"[{id}] {text}"); }

        /// <summary>Shows the texts; the answer is the host's next queued one, else the default button.</summary>
        public TaskDialogResult Show()
        {
            HostSession.Show($"[TaskDialog] {Title}: {MainInstruction}" + (string.IsNullOrEmpty(MainContent) ? "" : " | " + MainContent)
                + string.Concat(_links.Select(l => " " + l)));
            var answer = HostSession.Answers.Count > 0 ? HostSession.Answers.Dequeue()
                : DefaultButton != TaskDialogResult.None ? DefaultButton
                : CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel) ? TaskDialogResult.Cancel : TaskDialogResult.Close;
            HostSession.Out.WriteLine("  -> " + answer);
            return answer;
        }
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            HostSession.Show($"[TaskDialog] {title}: {mainInstruction}");
            return TaskDialogResult.Close;
        }
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1 }

    public partial class ExternalEvent
    {
        internal readonly IExternalEventHandler Handler;
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        /// <summary>Queues the handler; the host runs it on its next idle pass.</summary>
        public ExternalEventRequest Raise()
        {
            if (HostSession.Pending.Contains(this)) return ExternalEventRequest.Pending;
            HostSession.Pending.Add(this);
            return ExternalEventRequest.Accepted;
        }
    }

    // ---- ribbon ----

    public partial class UIControlledApplication
    {
        internal readonly List<(string Tab, RibbonPanel Panel)> Panels = new List<(string, RibbonPanel)>();
        internal readonly List<string> Tabs = new List<string>();
        internal UIControlledApplication() { }
        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with the name \"" + tabName + "\" already exists.");
            Tabs.Add(tabName);
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tabName + "\" does not exist.");
            if (Panels.Any(p => p.Tab == tabName && p.Panel.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel \"" + panelName + "\" already exists in tab \"" + tabName + "\".");
            var panel = new RibbonPanel(panelName);
            Panels.Add((tabName, panel));
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => Panels.Where(p => p.Tab == tabName).Select(p => p.Panel).ToList();
    }

    public partial class RibbonPanel
    {
        internal readonly List<RibbonItem> Items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData data)
        {
            if (Items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named \"" + data.Name + "\" already exists in the panel.");
            // Only push buttons are built here: other item data, such as a pulldown or split
            // button's, fails this cast, while Revit's AddItem accepts those kinds too.
            var b = new PushButton((PushButtonData)data);
            Items.Add(b);
            return b;
        }
        public IList<RibbonItem> GetItems() => Items.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public partial class ButtonData : RibbonItemData
    {
        public ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; }
        // Images are kept as plain objects so that a host without WPF can load the class.
        internal object LargeImageValue;
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)LargeImageValue; set => LargeImageValue = value; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(string name, string itemText, string toolTip) { Name = name; ItemText = itemText; ToolTip = toolTip; }
        public string Name { get; }
        public string ItemText { get; }
        public string ToolTip { get; }
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) : base(d.Name, d.Text, d.ToolTip)
        {
            AssemblyName = d.AssemblyName; ClassName = d.ClassName; LargeImageValue = d.LargeImageValue;
        }
        internal object LargeImageValue;
        public string AssemblyName { get; }
        public string ClassName { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        private readonly Document _doc;
        private List<ElementId> _ids = new List<ElementId>();
        internal Selection(Document doc) { _doc = doc; }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); }

        /// <summary>The person's next pick from the host's queue; an empty queue or pick is Esc.</summary>
        private List<Reference> Next(ISelectionFilter filter, string prompt)
        {
            HostSession.Out.WriteLine("[Pick] " + prompt);
            if (HostSession.Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            var refs = HostSession.Picks.Dequeue()
                .Where(r => filter == null || (_doc.GetElement(r) is Element e && filter.AllowElement(e) && filter.AllowReference(r, r.GlobalPoint)))
                .ToList();
            if (refs.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return refs;
        }
        /// <summary>
        /// The object type is ignored in this stub; Revit uses it to choose whether elements,
        /// faces, edges or points are picked.
        /// </summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt) => Next(null, statusPrompt)[0];
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => Next(selectionFilter, statusPrompt)[0];
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => Next(selectionFilter, statusPrompt);
    }
}
