using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace MeldeRex
{
    /// <summary>
    /// The manager add-in. On startup it reads the plugins.json that the installer's
    /// RegisterBuiltins writes under %AppData%\MeldeRex, and gives each tab listed there a ribbon
    /// tab with one push button per plugin id. An id with no plugin entry gets no button; without
    /// the file the ribbon stays as it is.
    /// </summary>
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex");
            string pPath = Path.Combine(dir, "plugins.json");
            if (!File.Exists(pPath)) return Result.Succeeded;

            var pDoc = JObject.Parse(File.ReadAllText(pPath));
            var plugins = (pDoc["plugins"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            foreach (var tab in (pDoc["tabs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string tabName = (string)tab["name"];
                application.CreateRibbonTab(tabName);
                RibbonPanel panel = application.CreateRibbonPanel(tabName, tabName);
                foreach (var id in (tab["plugin_ids"] as JArray ?? new JArray()).Select(t => (string)t))
                {
                    var p = plugins.FirstOrDefault(x => (string)x["Id"] == id);
                    if (p == null) continue;
                    var data = new PushButtonData(id, (string)p["Name"], (string)p["Dll"], (string)p["ClassName"])
                    {
                        ToolTip = (string)p["Description"]
                    };
                    string icon = Path.Combine(dir, "Icons", (string)p["Icon"] + ".png");
                    if (File.Exists(icon)) SetIcon(data, icon);
                    panel.AddItem(data);
                }
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        private static void SetIcon(PushButtonData data, string path)
        {
            data.LargeImage = new BitmapImage(new Uri(path));
        }
    }
}
