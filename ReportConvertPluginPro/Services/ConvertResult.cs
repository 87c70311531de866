/*
 * Plain mutable holder for one file's conversion outcome: source and output paths, record counts
 * after each stage, and a success flag with error text.
 */
#nullable disable

namespace ReportConvertPluginPro.Services
{
    /// <summary>
    /// 1ファイル分の変換結果。
    /// </summary>
    public class ConvertResult
    {
        public string SourceFile { get; set; }
        public string OutputFile { get; set; }
        public int OriginalCount { get; set; }
        public int AfterWorkArea { get; set; }
        public int AfterExclusion { get; set; }
        public int NotFoundCount { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }
}
