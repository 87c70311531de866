using System;
using System.IO;
using System.Linq;

namespace DuctSectionConverter.Services
{
    /// <summary>
    /// Keeps the standard size list in %APPDATA%\DuctSectionConverter\sizes.txt, one size in mm per
    /// line.
    /// </summary>
    public static class StorageService
    {
        /// <summary>
        /// The usual sides of rectangular ducts in mm.
        /// </summary>
        public static readonly int[] DefaultSizes =
        {
            120, 160, 200, 250, 320, 400, 500, 630, 800, 1000,
            1250, 1600, 2000, 2500, 3000, 3500, 4000
        };

        private static string SizesPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DuctSectionConverter", "sizes.txt");

        /// <summary>
        /// A missing file, a read error or a file with no positive whole number gives the default
        /// list. Lines that are not positive whole numbers are skipped.
        /// </summary>
        public static int[] LoadSizes()
        {
            try
            {
                if (File.Exists(SizesPath))
                {
                    var sizes = File.ReadAllLines(SizesPath)
                        .Select(l => int.TryParse(l.Trim(), out int v) ? v : 0)
                        .Where(v => v > 0)
                        .ToArray();
                    if (sizes.Length > 0) return sizes;
                }
            }
            catch { }
            return DefaultSizes.ToArray();
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file. Write errors reach the caller.
        /// </summary>
        public static void SaveSizes(int[] sizes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SizesPath));
            File.WriteAllLines(SizesPath, sizes.Select(s => s.ToString()));
        }
    }
}
