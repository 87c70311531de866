/*
 * Runs MeldeRex.App.OnStartup against a plugins.json written into a throw-away AppData folder and
 * inspects the ribbon it builds. The constructor points XDG_CONFIG_HOME at a temporary directory
 * for each test instance and creates the MeldeRex folder inside it. Start writes the JSON there,
 * or writes nothing when given null, and then starts the app. Dispose restores the variable and
 * deletes the folder. Buttons are expected per tab in plugin_ids order, and ids with no matching
 * plugin are expected to add nothing.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The manager's OnStartup on a plugins.json as the installer's RegisterBuiltins writes it.</summary>
public class ManagerTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps tests from reading each other's plugins.json.
    /// </summary>
    private readonly string _appData = Path.Combine(Path.GetTempPath(), "mgr-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so that Dispose can restore the variable, to null if it was unset.
    /// </summary>
    private readonly string _saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ManagerTests()
    {
        // %AppData% under Mono is XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        // ApplicationData is resolved after the variable changes, so the MeldeRex folder is
        // created inside _appData.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _saved);
        // Cleanup errors are swallowed so that they cannot fail a test.
        try { Directory.Delete(_appData, true); } catch { }
    }

    /// <summary>
    /// Dll follows the form /plugins/&lt;id&gt;/&lt;name&gt;_v1.0.dll. The first test expects that
    /// exact string as the button's AssemblyName and Description as its tooltip.
    /// </summary>
    private static JObject Plugin(string id, string name, string cls) => new JObject
    {
        ["Id"] = id, ["Name"] = name, ["Dll"] = "/plugins/" + id + "/" + name + "_v1.0.dll", ["RelativeDll"] = "",
        ["ClassName"] = cls, ["Version"] = "1.0", ["IsBuiltin"] = true, ["Source"] = "builtin", ["BuiltinName"] = name,
        ["Icon"] = name + "图标", ["IconUrl"] = name + "图标", ["Description"] = name + "工具",
    };

    private static UIControlledApplication Start(JObject json)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex");
        // A null json leaves no file behind, which is the missing-file case.
        if (json != null) File.WriteAllText(Path.Combine(dir, "plugins.json"), json.ToString());
        var ui = new UIControlledApplication();
        Assert.Equal(Result.Succeeded, new MeldeRex.App().OnStartup(ui));
        return ui;
    }

    [Fact]
    public void EachListedPluginGetsAButtonWithItsDllAndClass()
    {
        var ui = Start(new JObject
        {
            ["version"] = "1.0",
            ["plugins"] = new JArray(Plugin("a1", "管线调直", "MEPStraighten.Straighten"), Plugin("b2", "系统映射", "SysMapper.SmMainCommand")),
            ["tabs"] = new JArray(new JObject { ["name"] = "MeldeRex", ["plugin_ids"] = new JArray("a1", "b2") }),
        });
        var buttons = ui.GetRibbonPanels("MeldeRex").Single().GetItems().Cast<PushButton>().ToList();
        Assert.Equal(new[] { "管线调直", "系统映射" }, buttons.Select(b => b.ItemText));
        Assert.Equal("/plugins/a1/管线调直_v1.0.dll", buttons[0].AssemblyName);
        Assert.Equal("SysMapper.SmMainCommand", buttons[1].ClassName);
        Assert.Equal("管线调直工具", buttons[0].ToolTip);
    }

    [Fact]
    public void MissingFileAndUnknownIdsAddNothing()
    {
        Assert.Empty(Start(null).Tabs);

        var ui = Start(new JObject
        {
            ["plugins"] = new JArray(Plugin("a1", "管线调直", "MEPStraighten.Straighten")),
            ["tabs"] = new JArray(
                new JObject { ["name"] = "MeldeRex", ["plugin_ids"] = new JArray("gone") },
                new JObject { ["name"] = "我的", ["plugin_ids"] = new JArray("a1") }),
        });
        // The MeldeRex tab lists only the unknown id "gone", so its panel exists but stays empty;
        // a1 appears only under the tab that names it.
        Assert.Empty(ui.GetRibbonPanels("MeldeRex").Single().GetItems());
        Assert.Equal("管线调直", ((PushButton)ui.GetRibbonPanels("我的").Single().GetItems().Single()).ItemText);
    }
}
