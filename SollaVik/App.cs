using System;
using System.Windows;

namespace SollaVik
{
    /// <summary>
    /// Starts the setup wizard. TempDir is the folder that holds the payload the wizard installs:
    /// MeldeRex.dll, Newtonsoft.Json.dll and the built-in plugins under 内置插件, laid out beside
    /// this program.
    /// </summary>
    public class App : Application
    {
        public static string TempDir { get; private set; }

        [STAThread]
        public static void Main()
        {
            TempDir = AppDomain.CurrentDomain.BaseDirectory;
            new App().Run(new InstallerWindow());
        }
    }
}
