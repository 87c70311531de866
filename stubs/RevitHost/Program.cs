// The host example: does the CAD host's part for one add-in on a stand-in model.
//   mono RevitHost.exe <model.json> <add-in.dll> <FullClassName> [button text]
// It opens the model file, loads the add-in, creates the class and calls it as the host would:
// IExternalCommand.Execute, or IExternalApplication.OnStartup then the ribbon (and one button pressed).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitHost
{
    /// <summary>
    /// Main needs at least three arguments, loads the model through ModelFile and creates the named
    /// class by reflection. An IExternalApplication goes through Ribbon, which either returns an
    /// exit code or replaces obj with the pressed button's command. Anything else is run as an
    /// IExternalCommand by RunCommand, which prints the result and the elements deleted, created
    /// and changed between two snapshots. ModelFile adds levels before the views and curves that
    /// look them up by name, and system types before the curves that use them. It calls Ready
    /// before it sets the selection and queues picks and answers.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: RevitHost <model.json> <add-in.dll> <FullClassName> [button text]");
                return 2;
            }
            var model = ModelFile.Load(args[0]);
            Console.WriteLine($"Model: {model.Doc.Title} ({model.Doc.All.Count()} elements)");
            var obj = Create(args[1], args[2]);
            if (obj is IExternalApplication app)
            {
                // The ribbon has its own method: its icons are WPF types, which Mono cannot load,
                // so a command run must not compile it.
                int code = Ribbon(app, args, ref obj);
                if (code >= 0) return code;
            }
            return RunCommand(model, (IExternalCommand)obj);
        }

        /// <summary>OnStartup, the ribbon printed, and one button pressed (its command in obj, -1 returned) or OnShutdown.</summary>
        private static int Ribbon(IExternalApplication app, string[] args, ref object obj)
        {
            var ui = new UIControlledApplication();
            Console.WriteLine($"OnStartup: {app.OnStartup(ui)}");
            foreach (var tab in ui.Tabs)
            {
                Console.WriteLine($"Tab [{tab}]");
                foreach (var panel in ui.GetRibbonPanels(tab))
                {
                    Console.WriteLine($"  Panel [{panel.Name}]");
                    foreach (PushButton b in panel.Items.OfType<PushButton>())
                        Console.WriteLine($"    Button \"{b.ItemText}\" -> {b.AssemblyName} : {b.ClassName}" + (b.LargeImageValue != null ? " (icon)" : ""));
                }
            }
            if (args.Length > 3)
            {
                var button = ui.Panels.SelectMany(p => p.Panel.Items).OfType<PushButton>().FirstOrDefault(b => b.ItemText == args[3]);
                if (button == null) { Console.WriteLine($"No button \"{args[3]}\""); return 1; }
                Console.WriteLine($"Press \"{button.ItemText}\"");
                obj = Create(button.AssemblyName, button.ClassName);
            }
            else
            {
                // OnShutdown is called only when no button is pressed; after a press the command
                // runs and OnShutdown never comes. Revit, unlike this stub, calls it for each
                // loaded application when Revit closes.
                Console.WriteLine($"OnShutdown: {app.OnShutdown(ui)}");
                return 0;
            }
            return -1;
        }

        private static object Create(string dll, string className)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(dll));
            var type = asm.GetType(className, true);
            return Activator.CreateInstance(type);
        }

        private static int RunCommand(Model model, IExternalCommand command)
        {
            var before = model.Snapshot();
            Result result;
            string message;
            try { result = model.Run(command, out message); }
            catch (Exception ex)
            {
                // What the host shows when an add-in throws (a WPF window under Mono lands here).
                Console.WriteLine($"Command failed: {ex.GetType().FullName}: {ex.Message}");
                return 1;
            }
            Console.WriteLine($"Result: {result}" + (string.IsNullOrEmpty(message) ? "" : $" ({message})"));
            var after = model.Snapshot();
            foreach (var kv in before.Where(kv => !after.ContainsKey(kv.Key))) Console.WriteLine("  deleted " + kv.Value);
            foreach (var kv in after.Where(kv => !before.ContainsKey(kv.Key))) Console.WriteLine("  created " + kv.Value);
            foreach (var kv in after.Where(kv => before.TryGetValue(kv.Key, out var b) && b != kv.Value))
                Console.WriteLine("  changed " + kv.Value);
            return result == Result.Failed ? 1 : 0;
        }
    }

    /// <summary>Reads a model file (JSON; lengths in feet, sizes in mm) into a stand-in model.</summary>
    public static class ModelFile
    {
        public static Model Load(string path)
        {
            var j = JObject.Parse(File.ReadAllText(path));
            var m = new Model((string)j["title"] ?? Path.GetFileNameWithoutExtension(path), (string)j["path"] ?? "");
            foreach (var l in Items(j, "levels")) m.Level((string)l["name"], (double?)l["elevation"] ?? 0, Id(l));
            Level level(JToken t) => m.Doc.All.OfType<Level>().FirstOrDefault(x => x.Name == (string)t["level"]);
            foreach (var v in Items(j, "views"))
            {
                bool open = (bool?)v["open"] ?? true, active = (bool?)v["active"] ?? false;
                if ((string)v["type"] == "3d") m.View3D((string)v["name"], Box(v["sectionBox"]), open, active, Id(v));
                else m.Plan((string)v["name"], level(v), open, active, Id(v));
            }
            foreach (var s in Items(j, "systemTypes")) m.SystemType((string)s["name"], (string)s["kind"] != "duct", Id(s));
            ElementType sys(JToken t) => t["system"] == null ? null
                : m.Doc.All.OfType<ElementType>().First(x => x.Name == (string)t["system"] && x is MEPSystemType);
            foreach (var p in Items(j, "pipes")) Pinned(p, m.Pipe(Xyz(p["from"]), Xyz(p["to"]), sys(p), (double?)p["diameter"] ?? 100, level(p), Id(p)));
            foreach (var d in Items(j, "ducts"))
                Pinned(d, m.Duct(Xyz(d["from"]), Xyz(d["to"]), sys(d), (double?)d["width"] ?? 500, (double?)d["height"] ?? 400, level(d), Id(d)));
            foreach (var t in Items(j, "cableTrays")) Pinned(t, m.CableTray(Xyz(t["from"]), Xyz(t["to"]), (double?)t["width"] ?? 200, level(t), Id(t)));
            foreach (var f in Items(j, "fittings"))
                Pinned(f, m.Fitting((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_" + (string)f["category"]),
                    Xyz(f["at"]), f["ends"].Select(Xyz).ToList(), (string)f["name"], Id(f)));
            foreach (var g in Items(j, "grids")) m.Grid((string)g["name"], Line.CreateBound(Xyz(g["from"]), Xyz(g["to"])), Id(g));
            m.Ready();
            if (j["selection"] != null) m.UIDoc.Selection.SetElementIds(j["selection"].Select(i => new ElementId((int)i)).ToList());
            foreach (var pick in Items(j, "picks"))
                m.Pick(pick.Select(p => (m.Doc.GetElement(new ElementId((int)p["id"])), p["point"] == null ? null : Xyz(p["point"]))).ToArray());
            foreach (var a in Items(j, "answers")) m.Answer((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), (string)a));
            return m;
        }

        private static JToken[] Items(JObject j, string key) => j[key]?.ToArray() ?? new JToken[0];
        private static int Id(JToken t) => (int?)t["id"] ?? 0;
        private static XYZ Xyz(JToken t) => new XYZ((double)t[0], (double)t[1], (double)t[2]);
        private static void Pinned(JToken t, Element e) { if ((bool?)t["pinned"] ?? false) e.Pinned = true; }
        private static BoundingBoxXYZ Box(JToken t) => t == null ? null : new BoundingBoxXYZ { Min = Xyz(t["min"]), Max = Xyz(t["max"]) };
    }
}
