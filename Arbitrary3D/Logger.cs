/*
 * Appends timestamped diagnostic lines to a log file in the roaming application-data folder. The
 * static constructor fixes the path and creates its folder. Each write swallows its own I/O
 * errors, so logging never throws to callers.
 */
using System;

namespace Arbitrary3D
{
    /// <summary>
    /// 日志文件写入  AppData\Roaming\Arbitrary3D\arbitrary3d.log
    /// </summary>
    public static class Logger
    {
        static readonly string LogPath;

        static Logger()
        {
            LogPath = System.IO.Path.Combine(
                Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ),
                "Arbitrary3D", "arbitrary3d.log" );
            try { System.IO.Directory.CreateDirectory( System.IO.Path.GetDirectoryName( LogPath ) ); }
            catch { }
        }

        public static void Clear()
        {
        }

        public static void Separator()
        {
            // A session banner framed by blank lines separates runs within the single file, which
            // keeps growing.
            try { System.IO.File.AppendAllText( LogPath,
                Environment.NewLine + "=== NEW SESSION " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===" + Environment.NewLine + Environment.NewLine ); }
            catch { }
        }

        public static void Log( string msg )
        {
            // Each entry gets a millisecond time of day but no date.
            try { System.IO.File.AppendAllText( LogPath,
                "[" + DateTime.Now.ToString( "HH:mm:ss.fff" ) + "] " + msg + Environment.NewLine ); }
            catch { }
        }
    }
}
