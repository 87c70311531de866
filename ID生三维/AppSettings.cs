/*
 * Keeps the dialog's last offsets and checkbox states in a key=value text file beside the
 * executing assembly. The static constructor loads it on first use, and the window copies the
 * values into its controls when it opens. When its OK or Cancel button closes it, the window
 * copies them back and calls Save.
 */
using System;
using System.IO;
using System.Reflection;

namespace ID生三维
{
    // 持久化存储到 DLL 所在目录的 ID生三维_settings.txt
    public static class AppSettings
    {
        private static readonly string SettingsPath;

        public static string TopOffset { get; set; } = "6000";
        public static string BottomOffset { get; set; } = "0";
        public static bool Isolate { get; set; } = false;
        public static bool SectionBox { get; set; } = false;

        static AppSettings()
        {
            // Location is the loaded DLL's path, so the file sits wherever the add-in assembly
            // lives.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            SettingsPath = Path.Combine(dir, "ID生三维_settings.txt");
            Load();
        }

        public static void Load()
        {
            if (!File.Exists(SettingsPath)) return;
            try
            {
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    // Splits at the first '=' only; the key is trimmed but the value is kept as
                    // written, and lines without '=' or with unknown keys are skipped.
                    string[] parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length != 2) continue;
                    switch (parts[0].Trim())
                    {
                        case "top": TopOffset = parts[1]; break;
                        case "bottom": BottomOffset = parts[1]; break;
                        // Only the exact lowercase text "true" turns a flag on, which is what Save
                        // writes.
                        case "isolate": Isolate = parts[1] == "true"; break;
                        case "sectionbox": SectionBox = parts[1] == "true"; break;
                    }
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                File.WriteAllLines(SettingsPath, new[]
                {
                    $"top={TopOffset}",
                    $"bottom={BottomOffset}",
                    $"isolate={Isolate.ToString().ToLower()}",
                    $"sectionbox={SectionBox.ToString().ToLower()}",
                });
            }
            catch { }
        }
    }
}
