/*
 * Feeds clash-report HTML to ReportConvert's private ConvertOne and reads back the page it writes
 * beside the source as "<name>_交互版.html". Convert writes the report into a temp folder created for
 * each test instance, optionally backdates the file's last-write time, invokes ConvertOne by
 * reflection and returns the row count it reports.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

/// <summary>ReportConvertPlugin's conversion of a clash report, through its private ConvertOne.</summary>
public class ReportConvertPluginTests : IDisposable
{
    /// <summary>
    /// Created at construction and removed in Dispose, with any errors ignored.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rc-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private int Convert(string name, string html, DateTime? written = null)
    {
        string path = Path.Combine(_dir, name + ".html");
        File.WriteAllText(path, html, Encoding.UTF8);
        // Setting the write time lets two conversions of identical content differ only in the
        // file's timestamp.
        if (written != null) File.SetLastWriteTime(path, written.Value);
        var m = typeof(ReportConvertPlugin.ReportConvert).GetMethod("ConvertOne", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)m.Invoke(null, new object[] { path });
    }

    [Fact]
    public void RowsBecomeAnInteractivePageWithMergedIds()
    {
        // The cells carry padding and line breaks. Row 2's B cell holds two IDs, and only the
        // first, 8, is expected in the merged column. Row 3 has no ID in A and is expected to get
        // an empty merged column.
        int rows = Convert("碰撞1", "<table>" +
            "<tr><td>1</td><td>管道 : 给水 : ID 123456</td><td>风管 : 送风 : ID 654321</td></tr>\n" +
            "<tr>\n<td> 2 </td>\n<td>桥架 ID 7</td><td>墙 ID 8 ID 9</td></tr>" +
            "<tr><td>3</td><td>无编号</td><td>ID 5</td></tr></table>");

        Assert.Equal(3, rows);
        string page = File.ReadAllText(Path.Combine(_dir, "碰撞1_交互版.html"), Encoding.UTF8);
        Assert.Contains("<td class=\"col-id\" id=\"id-1\">123456,654321</td>", page);
        Assert.Contains("<td class=\"col-id\" id=\"id-2\">7,8</td>", page);
        Assert.Contains("<td class=\"col-id\" id=\"id-3\"></td>", page);
    }

    [Fact]
    public void AReExportedReportWithALongNameGetsNewStorageKeys()
    {
        string name = "项目一期_机电综合_给排水与暖通_地下一层至三层_碰撞检查报告_2024版_第二轮";
        string html = "<table><tr><td>1</td><td>ID 1</td><td>ID 2</td></tr></table>";
        Convert(name, html, new DateTime(2024, 5, 1, 9, 0, 0));
        string first = File.ReadAllText(Path.Combine(_dir, name + "_交互版.html"), Encoding.UTF8);
        Convert(name, html, new DateTime(2024, 5, 8, 9, 0, 0));
        string second = File.ReadAllText(Path.Combine(_dir, name + "_交互版.html"), Encoding.UTF8);
        // Only the write time changes between the two runs, so the STORAGE_KEY must depend on it
        // even with this long file name.
        Assert.NotEqual(Key(first), Key(second));
    }

    private static string Key(string page) => System.Text.RegularExpressions.Regex.Match(page, "var STORAGE_KEY = '([^']*)'").Groups[1].Value;

    [Fact]
    public void AReportWithoutMatchingRowsWritesNoFile()
    {
        // The header row uses th cells and the data row's index is not a number, so no row counts
        // and no page is written.
        Assert.Equal(0, Convert("空", "<table><tr><th>序号</th></tr><tr><td>x</td><td>ID 1</td><td>ID 2</td></tr></table>"));
        Assert.False(File.Exists(Path.Combine(_dir, "空_交互版.html")));
    }
}
