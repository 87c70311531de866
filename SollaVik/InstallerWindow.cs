/*
 * Builds a setup window in code with a welcome page, an options page where Revit versions are
 * checked, and a progress page. The constructor scans the machine-wide Revit Addins folder for
 * year-named subfolders, and those become the checkbox list. Start turns the checked versions into
 * three operations per version and runs one operation per DispatcherTimer tick on the UI thread,
 * so the window repaints between steps. Installing copies a DLL and writes a manifest into each
 * version folder, and also seeds shared resources and a plugin registry under the user's roaming
 * profile. Uninstalling removes the per-version files and can also delete named user data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SollaVik
{
    /// <summary>
    /// Setup wizard for MeldeRex. Step 1 is a welcome page, step 2 picks the Revit versions, and
    /// Start performs the install or uninstall on a timer.
    /// </summary>
    public class InstallerWindow : Window
    {
        /// <summary>
        /// Shown in the header text, and used by CopyMainDll to build fallback DLL names.
        /// </summary>
        public const string Ver = "3.12.2";

        /// <summary>
        /// Both are created by Start when it builds the progress page and are null before that;
        /// CopyMainDll writes to _statusText, so it is called only from Start's tick handler.
        /// </summary>
        private TextBlock _statusText, _resultText;
        private ProgressBar _pb;
        private Button _next, _back, _act, _cancel;
        private StackPanel _main;
        /// <summary>
        /// These two flags outlive each rebuild of step 2 and are read by Start's tick handler when
        /// the run finishes.
        /// </summary>
        private bool _uninstall = false;
        private bool _delUserData = false;
        /// <summary>
        /// Filled once by the constructor and stays empty if the Addins folder does not exist.
        /// </summary>
        private List<string> _versions = new List<string>();
        /// <summary>
        /// Rebuilt by ShowStep2 on every visit; Start reads the checked boxes' labels back into
        /// version strings.
        /// </summary>
        private List<CheckBox> _cbs = new List<CheckBox>();

        public InstallerWindow()
        {
            Width = 480; Height = 420;
            Title = "RentaRia 安装向导";
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            // The same machine-wide root that Start installs into.
            string bp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins");
            // Only folder names that parse as integers of 2020 or more are kept, e.g. "2024" stays
            // while "2019" or "Temp" are dropped. The names are sorted as strings, which matches
            // numeric order for four-digit years.
            if (Directory.Exists(bp))
                _versions = Directory.GetDirectories(bp)
                    .Select(Path.GetFileName)
                    .Where(n => int.TryParse(n, out int yr) && yr >= 2020)
                    .OrderBy(n => n).ToList();

            // Checked once while the window is built; Start checks again before doing any work.
            bool revitRunning = Process.GetProcessesByName("Revit").Length > 0;

            // Three rows: header, the step content in _main, and the button bar.
            var g = new Grid { Background = Brushes.White };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var tb = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(232,240,254)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(160,176,208)),
                BorderThickness = new Thickness(0,0,0,1),
                Padding = new Thickness(14,8,14,8),
                Child = new TextBlock { Text = $"RentaRiaV{Ver}  安装向导", FontSize=14, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(26,26,110)) }
            };
            Grid.SetRow(tb, 0);
            g.Children.Add(tb);

            // Every step clears this panel and refills it.
            _main = new StackPanel { Margin = new Thickness(20,16,20,0) };
            Grid.SetRow(_main, 1);
            g.Children.Add(_main);

            var bb = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(245,245,245)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(221,221,221)),
                BorderThickness = new Thickness(0,1,0,0),
                Padding = new Thickness(14,10,14,10)
            };
            // With LastChildFill off, every button is docked right in the order added, so Cancel
            // sits rightmost and each later button lands to the left of the previous one.
            var dp = new DockPanel { LastChildFill = false };
            // The four bottom buttons are shared by all steps; ShowStep1, ShowStep2 and Start
            // switch their visibility.
            _cancel = MakeButton("取消", 80, () => Close());
            DockPanel.SetDock(_cancel, Dock.Right); dp.Children.Add(_cancel);
            _next = MakeButton("下一步 >", 100, () => ShowStep2(), true);
            DockPanel.SetDock(_next, Dock.Right); _next.Margin = new Thickness(0,0,8,0); dp.Children.Add(_next);
            _back = MakeButton("< 上一步", 100, () => ShowStep1());
            DockPanel.SetDock(_back, Dock.Right); _back.Margin = new Thickness(0,0,8,0); _back.Visibility=Visibility.Collapsed; dp.Children.Add(_back);
            // The Uninstall checkbox on step 2 changes this button's label and colour.
            _act = MakeButton("安装", 100, () => Start(), true);
            DockPanel.SetDock(_act, Dock.Right); _act.Margin = new Thickness(0,0,8,0); _act.Background = new SolidColorBrush(Color.FromRgb(91,110,239)); _act.Foreground=Brushes.White; _act.Visibility=Visibility.Collapsed; dp.Children.Add(_act);
            bb.Child = dp;
            Grid.SetRow(bb, 2);
            g.Children.Add(bb);
            Content = g;
            // ShowStep1 must run first because the Insert at index 1 needs _main to hold children.
            // It places the warning between the welcome row and the detected-versions line.
            // ShowStep1 clears _main, so the warning appears only the first time the welcome page
            // is shown.
            ShowStep1();
            if (revitRunning) _main.Children.Insert(1, new TextBlock { Text="⚠ 检测到 Revit 正在运行。\n可以继续安装：正在运行的 Revit 不受影响，新打开的 Revit 将使用新版本。", FontSize=12, Foreground=new SolidColorBrush(Color.FromRgb(184,134,0)), FontWeight=FontWeights.Bold, Margin=new Thickness(0,0,0,8), TextWrapping=TextWrapping.Wrap });
        }

        /// <summary>
        /// Wraps the Action in a Click handler so callers pass plain lambdas; bold is optional.
        /// </summary>
        private Button MakeButton(string t, int w, Action a, bool bold=false)
        {
            var b = new Button{ Content=t, Width=w, Height=30, FontSize=12};
            if (bold) b.FontWeight=FontWeights.Bold;
            b.Click += (_,__) => a();
            return b;
        }

        private void ShowStep1()
        {
            // Removes whatever the previous step showed.
            _main.Children.Clear();

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,8,0,12) };

            // The picture is optional; without the file the row holds only the text.
            string imgPath = Path.Combine(App.TempDir, "形象.png");
            if (File.Exists(imgPath))
            {
                // The bytes are read into a MemoryStream, so the file is not held open. With
                // OnLoad the image is decoded at EndInit, at a width of 120 pixels with the height
                // scaled in proportion.
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = new MemoryStream(File.ReadAllBytes(imgPath));
                bi.DecodePixelWidth = 120;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();

                // The image is drawn over a white rectangle of the same size and rendered into a
                // 96-DPI bitmap, so any transparent pixels come out white.
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, bi.PixelWidth, bi.PixelHeight));
                    dc.DrawImage(bi, new Rect(0, 0, bi.PixelWidth, bi.PixelHeight));
                }
                var rtb = new RenderTargetBitmap(bi.PixelWidth, bi.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                rtb.Freeze();

                // The 120-pixel bitmap is shown 80 units wide, scaled uniformly.
                row.Children.Add(new Image { Source = rtb, Width = 80, Margin = new Thickness(0,0,14,0), Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top });
            }

            row.Children.Add(new TextBlock
            {
                Text = "欢迎使用 MeldeRex 插件管理器\n\n本向导将引导您完成安装。\n如果 Revit 正在运行也可以安装：\n正在运行的实例不受影响，新打开的 Revit 将使用新版本。",
                FontSize=12, Foreground=new SolidColorBrush(Color.FromRgb(68,68,68)),
                TextWrapping=TextWrapping.Wrap,
                VerticalAlignment=VerticalAlignment.Center
            });
            _main.Children.Add(row);

            // Detected versions are joined into one line; when none are found, step 2 offers a
            // fixed list instead.
            if (_versions.Count > 0) _main.Children.Add(new TextBlock {
                Text = "已检测到 Revit：" + string.Join("、", _versions),
                FontSize=11, Foreground=new SolidColorBrush(Color.FromRgb(16,124,16)), Margin=new Thickness(0,4,0,0)
            });
            else _main.Children.Add(new TextBlock {
                Text = "未检测到 Revit（可预装到以下版本）",
                FontSize=11, Foreground=Brushes.Red, Margin=new Thickness(0,4,0,0)
            });

            // On step 1 only Next and Cancel are visible.
            _next.Visibility=Visibility.Visible; _back.Visibility=Visibility.Collapsed; _act.Visibility=Visibility.Collapsed;
        }

        private void ShowStep2()
        {
            _main.Children.Clear();
            _main.Children.Add(new TextBlock { Text="选择安装选项", FontSize=16, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(0,102,192)), Margin=new Thickness(0,8,0,12) });
            _main.Children.Add(new TextBlock { Text="请选择要安装到的 Revit 版本：", FontSize=12, Foreground=new SolidColorBrush(Color.FromRgb(68,68,68)), Margin=new Thickness(0,0,0,8) });

            var pnl = new StackPanel { Margin = new Thickness(8,0,0,0) };
            // The list is cleared because the checkboxes are recreated, and otherwise Start would
            // also read boxes that are no longer on screen.
            _cbs.Clear();
            // When nothing was detected, the fallback list 2020 to 2025 is offered.
            var items = _versions.Count>0 ? _versions : new List<string> { "2020","2021","2022","2023","2024","2025" };
            foreach (var v in items)
            {
                // Only "2022" starts checked, and checks from an earlier visit are not carried
                // over. If the detected list has no 2022, nothing is checked and Start asks for a
                // selection.
                var cb = new CheckBox { Content="Revit " + v, FontSize=12, Margin=new Thickness(0,3,0,3), IsChecked=(v=="2022") };
                _cbs.Add(cb); pnl.Children.Add(cb);
            }
            _main.Children.Add(pnl);

            // Stays disabled until Uninstall is checked.
            var deleteDataCb = new CheckBox { Content="同时删除用户数据（插件注册与本地缓存）", FontSize=11, Foreground=new SolidColorBrush(Color.FromRgb(136,68,68)), Margin=new Thickness(20,4,0,0), IsEnabled=false };
            deleteDataCb.Checked += (_,__) => _delUserData=true;
            deleteDataCb.Unchecked += (_,__) => _delUserData=false;

            var uninstallCb = new CheckBox { Content="卸载", FontSize=11, Foreground=new SolidColorBrush(Color.FromRgb(136,68,68)), Margin=new Thickness(8,12,0,0) };
            // Checking Uninstall turns the action button red, relabels it and enables the
            // delete-data option.
            uninstallCb.Checked += (_,__) => { _uninstall=true; _act.Content="卸载"; _act.Background=new SolidColorBrush(Color.FromRgb(192,64,64)); deleteDataCb.IsEnabled=true; };
            // Unchecking Uninstall also unchecks delete-data, whose Unchecked handler then resets
            // _delUserData to false.
            uninstallCb.Unchecked += (_,__) => { _uninstall=false; _act.Content="安装"; _act.Background=new SolidColorBrush(Color.FromRgb(91,110,239)); deleteDataCb.IsEnabled=false; deleteDataCb.IsChecked=false; };
            // The boxes are new on every visit: they take the choice made on an earlier visit.
            uninstallCb.IsChecked = _uninstall; deleteDataCb.IsChecked = _delUserData;
            _main.Children.Add(uninstallCb);
            _main.Children.Add(deleteDataCb);

            // Runs FullUninstall directly and bypasses Start and its timer.
            var btnAll = new Button { Content="全部卸载", FontSize=11, Height=28, Width=90, Foreground=new SolidColorBrush(Color.FromRgb(192,64,64)), Margin=new Thickness(0,12,0,0), HorizontalAlignment=HorizontalAlignment.Left };
            btnAll.Click += (_,__) => {
                // Every version box is checked to show that every version is affected.
                foreach (var cb in _cbs) cb.IsChecked = true;
                // An empty Invoke at Render priority first lets the pending layout and render work
                // run, so the checked boxes are drawn before the modal message box blocks the
                // window.
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                // Answering No leaves the boxes checked and the window on step 2.
                if (MessageBox.Show("将卸载所有版本 MeldeRex 并删除全部配置和插件。\n此操作不可恢复。是否继续？", "全部卸载", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // A file in use (e.g. the DLL loaded by a running Revit) stops it; the window stays for another try.
                    try { FullUninstall(); }
                    catch (Exception ex) { MessageBox.Show("全部卸载未完成：" + ex.Message, "全部卸载", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                    // The window closes only after FullUninstall has succeeded.
                    Close();
                }
            };
            _main.Children.Add(btnAll);

            // On step 2, Back, the action button and Cancel are visible.
            _next.Visibility=Visibility.Collapsed; _back.Visibility=Visibility.Visible; _act.Visibility=Visibility.Visible;
        }

        /// <summary>
        /// This covers both the machine-wide and the per-user Addins roots. In every version folder
        /// it removes the manifest and the MeldeRex folder, then any MeldeRex*.addin left at the
        /// root. Finally it removes the whole per-user MeldeRex data folder, not just the listed
        /// user files.
        /// </summary>
        private void FullUninstall()
        {
            // Two roots are handled: machine-wide, then the roaming per-user folder.
            string commonRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins");
            string[] addinRoots = { commonRoot,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins") };
            foreach (string root in addinRoots)
            {
                // A root that does not exist is skipped.
                if (!Directory.Exists(root)) continue;
                // Every subfolder is visited, not only the year-named ones found by the
                // constructor.
                foreach (string d in Directory.GetDirectories(root))
                {
                    string addin = Path.Combine(d, "MeldeRex.addin");
                    if (File.Exists(addin)) File.Delete(addin);
                    string dd = Path.Combine(d, "MeldeRex");
                    if (Directory.Exists(dd)) Directory.Delete(dd, true);
                }
                // Matching manifests placed directly in the root, outside any version folder, are
                // removed here.
                foreach (string f in Directory.GetFiles(root, "MeldeRex*.addin"))
                    File.Delete(f);
            }

            // The entire folder is deleted recursively, including anything DeleteUserData would
            // leave.
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex");
            if (Directory.Exists(appData)) Directory.Delete(appData, true);

            // The confirmation is shown here; the caller closes the window afterwards.
            MessageBox.Show("MeldeRex 已完全卸载。", "完成");
        }

        /// <summary>
        /// This deletes only the named files and folders and leaves anything else in the folder.
        /// One try wraps both loops, so the first failure skips whatever is left and returns false.
        /// </summary>
        private bool DeleteUserData()
        {
            // Same roaming folder that the install step fills.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex");
            // A missing folder counts as success, so the result message reports that user data was
            // deleted.
            if (!Directory.Exists(p)) return true;
            try {
                // Four registry and resource files.
                foreach (var f in new[] { "plugins.json","builtin_tombstones.json","pending_cleanup.json","MeldeRex插件开发推荐标准.md" })
                { string fp=Path.Combine(p,f); if(File.Exists(fp)) File.Delete(fp); }
                // Three folders, each deleted recursively.
                foreach (var f in new[] { "Plugins","回收站","Icons" })
                { string fp=Path.Combine(p,f); if(Directory.Exists(fp)) Directory.Delete(fp,true); }
            } catch { return false; }
            return true;
        }

        private void Start()
        {
            // Labels are mapped back to versions by removing the prefix, e.g. "Revit 2024" becomes
            // "2024".
            var sel = _cbs.Where(c=>c.IsChecked==true).Select(c=>c.Content.ToString().Replace("Revit ","")).ToList();
            if (sel.Count==0) { MessageBox.Show("请至少选择一个版本。"); return; }

            // If Revit running, warn but allow continue
            if (Process.GetProcessesByName("Revit").Length>0)
            {
                // Answering anything but Yes returns and leaves step 2 as it was.
                if (MessageBox.Show("检测到 Revit 正在运行。\n\n安装将继续：正在运行的 Revit 不受影响，\n新打开的 Revit 将使用新版本。\n\n是否继续？",
                    "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }

            // The progress page replaces step 2.
            _main.Children.Clear();
            _main.Children.Add(new TextBlock { Text = _uninstall?"正在卸载...":"正在安装...", FontSize=16, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(0,102,192)), Margin=new Thickness(0,8,0,12) });
            _statusText = new TextBlock { Text="准备...", FontSize=12, Foreground=new SolidColorBrush(Color.FromRgb(68,68,68)), Margin=new Thickness(0,0,0,8) };
            _main.Children.Add(_statusText);
            // Three operations per version, e.g. two versions give a maximum of 6.
            _pb = new ProgressBar { Height=18, Minimum=0, Maximum=sel.Count*3, Margin=new Thickness(0,0,0,8) };
            _main.Children.Add(_pb);
            _resultText = new TextBlock { FontSize=12, Margin=new Thickness(0,8,0,0), Visibility=Visibility.Collapsed };
            _main.Children.Add(_resultText);
            // All four bottom buttons are hidden until the run finishes or fails.
            _next.Visibility=_back.Visibility=_act.Visibility=_cancel.Visibility=Visibility.Collapsed;

            // The tick handler closes over step, so it persists between ticks.
            int step=0;
            // Each 50 ms tick performs one operation on the UI thread, which lets the status text
            // and progress bar repaint between operations.
            var t = new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromMilliseconds(50) };
            // Maps each version to the DLL path chosen in operation 0; operation 1 reads it to
            // fill the manifest.
            var installedDll = new Dictionary<string,string>();
            t.Tick += (_,__) =>
            {
                // Reached on the tick after the last operation has succeeded.
                if (step>=sel.Count*3)
                {
                    t.Stop();
                    // Because && short-circuits, DeleteUserData runs only for an uninstall with
                    // the delete option checked.
                    bool deleteData = _uninstall && _delUserData;
                    bool deleted = deleteData && DeleteUserData();
                    // Four outcomes: uninstall with data deleted, uninstall with some data left,
                    // uninstall alone, or install.
                    _resultText.Text = _uninstall?(deleteData?(deleted?"✅ 卸载完成！用户数据已删除。":"✅ 卸载完成！部分用户数据未能删除。"):"✅ 卸载完成！"):"✅ 安装完成！新打开的 Revit 将使用新版本。";
                    _resultText.Foreground = new SolidColorBrush(Color.FromRgb(16,124,16));
                    _resultText.Visibility=Visibility.Visible;
                    _cancel.Content="关闭"; _cancel.Visibility=Visibility.Visible;
                    return;
                }
                // The step is split into a version index and an operation, e.g. step 5 gives pi 1,
                // op 2, which is the resource step for the second selected version.
                int pi=step/3, op=step%3;
                string v=sel[pi];
                string ad=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Autodesk","Revit","Addins",v);
                string ddir=Path.Combine(ad,"MeldeRex");
                // Only an install creates the add-in folder, so operation 0 has a target to copy
                // into.
                if (!_uninstall) Directory.CreateDirectory(ddir);
                try
                {
                    if (op==0)
                    {
                        _statusText.Text="Revit "+v+"：复制文件...";
                        if (_uninstall)
                        {
                            string ao=Path.Combine(ad,"MeldeRex.addin");
                            if (File.Exists(ao)) File.Delete(ao);
                            if (Directory.Exists(ddir)) Directory.Delete(ddir,true);
                        }
                        else
                        {
                            // May return a fallback file name when the usual DLL is locked.
                            installedDll[v] = CopyMainDll(ddir, v);
                            // Failures copying this library are ignored and the run continues.
                            try { File.Copy(Path.Combine(App.TempDir,"Newtonsoft.Json.dll"),Path.Combine(ddir,"Newtonsoft.Json.dll"),true); } catch { }
                        }
                    }
                    else if (op==1)
                    {
                        _statusText.Text="Revit "+v+"：写入 addin...";
                        // The manifest points at the path stored by operation 0 for the same
                        // version, which always runs first because operations go in step order.
                        // During an uninstall, operations 1 and 2 only update the status.
                        if (!_uninstall) File.WriteAllText(Path.Combine(ad,"MeldeRex.addin"),
"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<RevitAddIns>\n  <AddIn Type=\"Application\">\n    <Name>MeldeRex</Name>\n    <Assembly>"+installedDll[v]+"</Assembly>\n    <AddInId>6f8a4c2e-d1a5-4b3c-9e7f-8d2a1b5c3f6e</AddInId>\n    <FullClassName>MeldeRex.App</FullClassName>\n    <VendorId>MeldeRex</VendorId>\n    <VendorDescription>MeldeRex Plugin Manager</VendorDescription>\n  </AddIn>\n</RevitAddIns>");
                    }
                    else
                    {
                        _statusText.Text="Revit "+v+"：复制资源...";
                        if (!_uninstall)
                        {
                            // Resources go to the per-user roaming folder, not the version folder,
                            // so this repeats for every selected version; RegisterBuiltins adds
                            // only entries that are missing.
                            string r = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MeldeRex");
                            CopyDir(Path.Combine(App.TempDir,"Icons"),Path.Combine(r,"Icons"));
                            string ms=Path.Combine(App.TempDir,"MeldeRex插件开发推荐标准.md");
                            if (File.Exists(ms)) File.Copy(ms,Path.Combine(r,"MeldeRex插件开发推荐标准.md"),true);
                            RegisterBuiltins(r);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Messages longer than 100 characters are cut to 100 and end with an ellipsis.
                    string errMsg = ex.Message;
                    if (errMsg.Length>100) errMsg=errMsg.Substring(0,100)+"...";
                    _resultText.Text="❌ Revit "+v+"："+errMsg;
                    _resultText.Foreground=Brushes.Red; _resultText.Visibility=Visibility.Visible;
                    _cancel.Content="关闭"; _cancel.Visibility=Visibility.Visible;
                    // The first failure stops the timer; files from steps that already finished
                    // stay in place and the bar stays where it was.
                    t.Stop();
                    return;
                }
                // The step advances only after the operation succeeded.
                step++;
                _pb.Value=step;
            };
            t.Start();
        }

        /// <summary>
        /// If MeldeRex.dll cannot be overwritten, the DLL is copied under a versioned name, for
        /// example MeldeRex_3.12.2.dll. If that name is also busy, the time is added, for example
        /// MeldeRex_3.12.2_143005.dll. The caller must write whichever path is returned into the
        /// manifest.
        /// </summary>
        private string CopyMainDll(string ddir, string v)
        {
            // The usual name, which the manifest points to when the copy works.
            string target = Path.Combine(ddir, "MeldeRex.dll");
            try
            {
                File.Copy(Path.Combine(App.TempDir,"MeldeRex.dll"), target, true);
                return target;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Used when the usual file is locked or access is denied.
                string fallbackName = "MeldeRex_" + Ver + ".dll";
                string fallback = Path.Combine(ddir, fallbackName);
                try
                {
                    File.Copy(Path.Combine(App.TempDir,"MeldeRex.dll"), fallback, true);
                }
                catch (IOException)
                {
                    // Adds the hour, minute and second, e.g. 14:30:05 gives "_143005".
                    fallback = Path.Combine(ddir, "MeldeRex_" + Ver + "_" + DateTime.Now.ToString("HHmmss") + ".dll");
                    File.Copy(Path.Combine(App.TempDir,"MeldeRex.dll"), fallback, true);
                }
                // Removing the old DLL is attempted, and any failure, such as the file still being
                // locked, is ignored.
                try { File.Delete(target); } catch { }
                _statusText.Text="Revit "+v+"：原文件被占用，已改用新文件名安装（"+Path.GetFileName(fallback)+"）";
                return fallback;
            }
        }

        private void RegisterBuiltins(string appDir)
        {
            // Without this folder in the temp directory, no built-ins are registered.
            string rs = Path.Combine(App.TempDir, "内置插件");
            if (!Directory.Exists(rs)) return;
            string pDir = Path.Combine(appDir, "Plugins");

            // Names in this set are never re-registered. A missing or unreadable file gives an
            // empty set.
            var tombstones = new HashSet<string>();
            try
            {
                string tsp = Path.Combine(appDir, "builtin_tombstones.json");
                if (File.Exists(tsp))
                    tombstones = new HashSet<string>(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(tsp)) ?? new List<string>());
            }
            catch { }

            (string,string,string,string,string)[] bi =
            {
                ("轴网查找_v3.12.dll","轴网查找","GridIntersectionPlugin.GridLocate","查轴网交点图标-1785031248134","轴网查找定位"),
                ("风管转换_v1.7.dll","风管转换","DuctSectionConverter.DuctConvert","风管截面转换图标-1785031245038","风管转换工具"),
                ("报告转化_v1.19.dll","报告转化","ReportConvertPluginPro.Command","管井对齐图标-1785031258756","报告格式转化工具"),
                ("管线调直_v1.15.dll","管线调直","MEPStraighten.Straighten","管线拉直图标-1785031255301","管线自动调直"),
                ("共享三维_v1.3.dll","共享三维","RevitSectionBoxShare.ShowPanelCommand","剖面框共享图标-1785031236588","共享三维视图管理"),
                ("管线标记_v1.8.dll","管线标记","MEPRegionMarker.MEPMark","区域标记图标-1785031242354","机电管线批量标记"),
                ("任意三维_v2.4.dll","任意三维","Arbitrary3D.MakeArbitrary3D","任意三维图标-1785031244386","任意角度创建三维视图"),
                ("ID生三维_v2.3.dll","ID生三维","ID生三维.Command","系统传播图标-1785031251486","按 ID 生成三维视图"),
                ("修复系统_v2.6.dll","修复系统","SystemFixer.Command","系统修复图标-1785031249413","机电系统修复工具"),
                ("系统映射_v1.22.dll","系统映射","SysMapper.SmMainCommand","数据图标-1784734787427","机电系统批量映射")
            };

            foreach (var (fn, name, cls, icon, desc) in bi)
            {
                // A tombstoned or missing DLL skips just that entry.
                if (tombstones.Contains(name)) continue;
                string src = Path.Combine(rs, fn);
                if (!File.Exists(src)) continue;

                // The version comes from the file name, e.g. "Tool_v1.7.dll": the text after the
                // last underscore is "v1.7.dll", removing four characters gives "v1.7", and
                // trimming v gives "1.7".
                string ver = fn.Substring(fn.LastIndexOf('_') + 1);
                ver = ver.Substring(0, ver.Length - 4);
                ver = ver.TrimStart('v', 'V');

                // The registry is read again for every entry, so each entry sees what the previous
                // one wrote; a missing file starts from an empty skeleton with one tab.
                string pPath = Path.Combine(appDir, "plugins.json");
                string pJson = "{\"version\":\"1.0\",\"plugins\":[],\"tabs\":[{\"name\":\"MeldeRex\",\"plugin_ids\":[]}]}";
                if (File.Exists(pPath)) pJson = File.ReadAllText(pPath);
                var pDoc = JObject.Parse(pJson);
                // A missing plugins array is treated as empty and is written back below.
                var pArr = pDoc["plugins"] as JArray ?? new JArray();

                bool changed = false;
                // Entries are matched by their Name field, so a built-in that is already
                // registered is not copied again.
                var existing = pArr.FirstOrDefault(p => (string)p["Name"] == name) as JObject;
                if (existing == null)
                {
                    // Each new built-in gets its own GUID-named folder under Plugins that holds
                    // its DLL.
                    string pid = Guid.NewGuid().ToString();
                    string pPathPid = Path.Combine(pDir, pid);
                    Directory.CreateDirectory(pPathPid);
                    File.Copy(src, Path.Combine(pPathPid, fn), true);
                    // Dll stores the absolute path; timestamps use the round-trip "o" format.
                    pArr.Add(JObject.FromObject(new {
                        Id=pid, Name=name, Dll=Path.Combine(pPathPid,fn), RelativeDll="",
                        ClassName=cls, Version=ver, IsBuiltin=true, Source="builtin", BuiltinName=name,
                        Icon=icon, IconUrl=icon, Description=desc,
                        CreatedAt=DateTime.Now.ToString("o"), UpdatedAt=DateTime.Now.ToString("o")
                    }));
                    pDoc["plugins"] = pArr;

                    var pTabs = pDoc["tabs"] as JArray;
                    // If no tabs exist, a default MeldeRex tab is created. New ids always go into
                    // the first tab.
                    if (pTabs == null || pTabs.Count == 0)
                    {
                        pTabs = new JArray();
                        pTabs.Add(new JObject { ["name"] = "MeldeRex", ["plugin_ids"] = new JArray() });
                    }
                    (pTabs[0]["plugin_ids"] as JArray)?.Add(pid);
                    pDoc["tabs"] = pTabs;
                    changed = true;
                }
                else
                {
                    // For an existing entry only the version is repaired: an empty value is filled
                    // from the file name and a leading v is trimmed, e.g. "v1.7" becomes "1.7".
                    string sv = (string)existing["Version"] ?? "";
                    if (string.IsNullOrEmpty(sv)) { existing["Version"] = ver; changed = true; }
                    else if (sv.TrimStart('v','V') != sv) { existing["Version"] = sv.TrimStart('v','V'); changed = true; }
                }

                // The file is written only when something changed, with the top-level version set
                // and indented JSON.
                if (changed)
                {
                    pDoc["version"] = "1.0";
                    File.WriteAllText(pPath, pDoc.ToString(Formatting.Indented));
                }
            }
        }

        /// <summary>
        /// Recursive copy that overwrites files with the same name and leaves any extra files in
        /// the target.
        /// </summary>
        private void CopyDir(string s, string d)
        {
            // A missing source copies nothing and creates no target.
            if (!Directory.Exists(s)) return;
            Directory.CreateDirectory(d);
            foreach (var f in Directory.GetFiles(s)) File.Copy(f,Path.Combine(d,Path.GetFileName(f)),true);
            foreach (var sub in Directory.GetDirectories(s)) CopyDir(sub,Path.Combine(d,Path.GetFileName(sub)));
        }
    }
}
