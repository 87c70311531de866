/*
 * Converts Revit clash-check HTML reports into interactive HTML pages, one output per chosen
 * input. Execute lets the user pick report files and passes each one to ConvertOne. It sums the
 * returned row counts and collects per-file exceptions without stopping, then shows a summary.
 * ConvertOne pulls numbered two-component rows out of a report with a regex, takes the element ID
 * from each component, and fills the TEMPLATE page. That page's script keeps copy, mark and filter
 * state in browser localStorage, under keys built from the source file's name and last write time.
 * Nothing in the Revit model is read or changed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ReportConvertPlugin
{
    /// <summary>
    /// Manual mode leaves transactions to the command, and Execute starts none because it only
    /// reads and writes files on disk.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ReportConvert : IExternalCommand
    {
        /// <summary>
        /// Page skeleton that ConvertOne fills by plain string replacement of the percent-delimited
        /// placeholders. Its script stores copied rows, marked rows and both filter strings in
        /// localStorage under the three injected keys, with rows keyed by sequence number, so row
        /// ids, button ids and onclick arguments must all use that number. Unmarking a row records
        /// it as copied. On load, marked rows are restored before copied ones, so a row in both
        /// states shows as marked. The filters hide, rather than keep, rows whose component text
        /// contains any slash-separated term.
        /// </summary>
        private const string TEMPLATE = @"<!DOCTYPE html>
<html lang=""zh-CN"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<title>%TITLE%</title>
<style>
* { margin: 0; padding: 0; box-sizing: border-box; }
body { font-family: ""Microsoft YaHei"", ""PingFang SC"", sans-serif; background: #f5f5f5; padding: 20px; }
h1 { text-align: center; color: #333; margin-bottom: 8px; font-size: 20px; }
.info { text-align: center; color: #888; font-size: 13px; margin-bottom: 20px; }
.info span { margin: 0 12px; }
table { width: 100%; border-collapse: collapse; background: #fff; box-shadow: 0 2px 8px rgba(0,0,0,0.08); border-radius: 4px; overflow: hidden; }
th { background: #4A90D9; color: #fff; padding: 8px 8px; font-size: 13px; text-align: center; position: sticky; top: 0; z-index: 2; vertical-align: bottom; }
th.left { text-align: left; }
th .filter-wrap { display: flex; align-items: center; gap: 4px; margin-top: 4px; }
th .filter-wrap input { flex: 1; min-width: 0; padding: 3px 6px; border: 1px solid rgba(255,255,255,0.4); border-radius: 2px; background: rgba(255,255,255,0.15); color: #fff; font-size: 11px; outline: none; }
th .filter-wrap input::placeholder { color: rgba(255,255,255,0.5); }
th .filter-wrap input:focus { background: rgba(255,255,255,0.25); border-color: rgba(255,255,255,0.7); }
th .header-label { display: block; }
td { padding: 8px; border-bottom: 1px solid #eee; font-size: 13px; }
tr:hover { background: #f8fbff; }
tr.done { background: #f5f5f5; }
tr.done td { color: #aaa; }
tr.marked { background: #ffe0e0; }
tr.marked td { color: #333; }
tr.hidden { display: none; }
.col-seq { width: 50px; text-align: center; }
.col-comp { text-align: left; }
.col-id { width: 180px; text-align: center; font-weight: bold; font-family: Consolas, monospace; }
.col-btn { width: 70px; text-align: center; }
.copy-btn {
    padding: 4px 14px; border: none; border-radius: 3px; cursor: pointer;
    background: #4A90D9; color: #fff; font-size: 12px; transition: all 0.2s;
}
.copy-btn:hover { background: #357ABD; }
.copy-btn.copied {
    background: #f5f5f5; color: #aaa; cursor: default; pointer-events: none;
}
.mark-btn {
    padding: 4px 10px; border: 1px solid #e88; border-radius: 3px; cursor: pointer;
    background: #fff; color: #c33; font-size: 12px; transition: all 0.2s;
}
.mark-btn:hover { background: #fee; }
.mark-btn.unmark-btn {
    background: #c33; color: #fff; border-color: #c33;
}
.mark-btn.unmark-btn:hover { background: #a22; }
.toolbar { display: flex; justify-content: space-between; align-items: center; margin-bottom: 12px; flex-wrap: wrap; gap: 8px; }
.stats { font-size: 13px; color: #666; }
.stats strong { color: #4A90D9; }
.actions { display: flex; gap: 8px; }
.reset-btn, .clear-filter-btn { padding: 4px 12px; border: 1px solid #ccc; border-radius: 3px; background: #fff; color: #666; font-size: 12px; cursor: pointer; }
.reset-btn:hover { background: #fee; border-color: #e88; color: #c33; }
.clear-filter-btn:hover { background: #eef; border-color: #88c; color: #36c; }
</style>
</head>
<body>
<h1>%TITLE%</h1>
<div class=""info""><span>源文件: %SOURCE_FILE%</span><span>碰撞总数: <strong id=""total-count"">%TOTAL%</strong></span></div>
<div class=""toolbar"">
  <div class=""stats"">
    已复制: <strong id=""copied-count"">0</strong>
    &nbsp;|&nbsp; 已标记: <strong id=""marked-count"">0</strong>
    &nbsp;|&nbsp; 可见: <strong id=""visible-count"">%TOTAL%</strong>
  </div>
  <div class=""actions"">
    <button class=""clear-filter-btn"" onclick=""clearFilters()"">清除过滤</button>
    <button class=""reset-btn"" onclick=""resetAll()"">重置全部</button>
  </div>
</div>
<table>
<thead>
<tr>
  <th class=""col-seq"">序号</th>
  <th class=""left"">
    <span class=""header-label"">构件A</span>
    <div class=""filter-wrap""><input type=""text"" id=""filter-a"" placeholder=""过滤字段，/ 隔开"" oninput=""applyFilters()""></div>
  </th>
  <th class=""left"">
    <span class=""header-label"">构件B</span>
    <div class=""filter-wrap""><input type=""text"" id=""filter-b"" placeholder=""过滤字段，/ 隔开"" oninput=""applyFilters()""></div>
  </th>
  <th class=""col-id"">合并ID</th>
  <th class=""col-btn"">复制</th>
  <th class=""col-btn"">标记</th>
</tr>
</thead>
<tbody>
%ROWS%
</tbody>
</table>
<script>
var STORAGE_KEY = '%STORAGE_KEY%';
var FILTER_KEY = '%FILTER_KEY%';
var MARK_KEY = '%MARK_KEY%';
var TOTAL = %TOTAL%;

function loadState(key) {
    try {
        var raw = localStorage.getItem(key);
        return raw ? JSON.parse(raw) : {};
    } catch(e) { return {}; }
}

function saveState(key, state) {
    localStorage.setItem(key, JSON.stringify(state));
}

function updateStats() {
    var copyState = loadState(STORAGE_KEY);
    var markState = loadState(MARK_KEY);
    document.getElementById('copied-count').textContent = Object.keys(copyState).length;
    document.getElementById('marked-count').textContent = Object.keys(markState).length;
    document.getElementById('visible-count').textContent = document.querySelectorAll('tbody tr:not(.hidden)').length;
}

function copyId(rowNum, btn) {
    var idText = document.getElementById('id-' + rowNum).textContent;
    navigator.clipboard.writeText(idText).then(function() {
        btn.classList.add('copied');
        btn.textContent = '复制';
        var state = loadState(STORAGE_KEY);
        state[rowNum] = true;
        saveState(STORAGE_KEY, state);
        updateStats();
    });
}

function toggleMark(rowNum, btn) {
    var tr = document.getElementById('row-' + rowNum);
    var copyBtn = document.getElementById('btn-' + rowNum);
    var isMarked = btn.classList.contains('unmark-btn');

    if (isMarked) {
        btn.classList.remove('unmark-btn');
        btn.textContent = '标记';
        tr.classList.remove('marked');
        tr.classList.add('done');
        if (copyBtn) {
            copyBtn.classList.add('copied');
            copyBtn.textContent = '复制';
        }
        var state = loadState(MARK_KEY);
        delete state[rowNum];
        saveState(MARK_KEY, state);
        var copyState = loadState(STORAGE_KEY);
        copyState[rowNum] = true;
        saveState(STORAGE_KEY, copyState);
    } else {
        btn.classList.add('unmark-btn');
        btn.textContent = '取消标记';
        tr.classList.add('marked');
        tr.classList.remove('done');
        if (copyBtn) {
            copyBtn.classList.remove('copied');
            copyBtn.textContent = '复制';
        }
        var state = loadState(MARK_KEY);
        state[rowNum] = true;
        saveState(MARK_KEY, state);
    }
    updateStats();
}

function applyFilters() {
    var termsA = document.getElementById('filter-a').value.trim().split('/').map(function(s) { return s.trim(); }).filter(Boolean);
    var termsB = document.getElementById('filter-b').value.trim().split('/').map(function(s) { return s.trim(); }).filter(Boolean);

    saveState(FILTER_KEY, { a: document.getElementById('filter-a').value.trim(), b: document.getElementById('filter-b').value.trim() });

    document.querySelectorAll('tbody tr').forEach(function(tr) {
        var a = tr.querySelector('.col-comp-a'), b = tr.querySelector('.col-comp-b');
        if (!a || !b) return;
        var hide = termsA.some(function(t) { return a.textContent.indexOf(t) !== -1; })
                || termsB.some(function(t) { return b.textContent.indexOf(t) !== -1; });
        tr.classList.toggle('hidden', hide);
    });
    updateStats();
}

function clearFilters() {
    document.getElementById('filter-a').value = '';
    document.getElementById('filter-b').value = '';
    applyFilters();
}

function restoreState() {
    var markState = loadState(MARK_KEY);
    Object.entries(markState).forEach(function(e) {
        var tr = document.getElementById('row-' + e[0]);
        var markBtn = document.getElementById('mark-' + e[0]);
        var copyBtn = document.getElementById('btn-' + e[0]);
        if (tr) { tr.classList.add('marked'); tr.classList.remove('done'); }
        if (markBtn) { markBtn.classList.add('unmark-btn'); markBtn.textContent = '取消标记'; }
        if (copyBtn) { copyBtn.classList.remove('copied'); copyBtn.textContent = '复制'; }
    });

    var copyState = loadState(STORAGE_KEY);
    Object.entries(copyState).forEach(function(e) {
        if (markState[e[0]]) return;
        var tr = document.getElementById('row-' + e[0]);
        var copyBtn = document.getElementById('btn-' + e[0]);
        if (tr) { tr.classList.add('done'); tr.classList.remove('marked'); }
        if (copyBtn) { copyBtn.classList.add('copied'); copyBtn.textContent = '复制'; }
    });

    var f = loadState(FILTER_KEY);
    if (f.a) document.getElementById('filter-a').value = f.a;
    if (f.b) document.getElementById('filter-b').value = f.b;
    applyFilters();
}

function resetAll() {
    if (!confirm('确定要重置所有复制和标记状态吗？')) return;
    localStorage.removeItem(STORAGE_KEY);
    localStorage.removeItem(MARK_KEY);
    document.querySelectorAll('.copy-btn').forEach(function(b) { b.classList.remove('copied'); b.textContent = '复制'; });
    document.querySelectorAll('.mark-btn').forEach(function(b) { b.classList.remove('unmark-btn'); b.textContent = '标记'; });
    document.querySelectorAll('tr.done, tr.marked').forEach(function(r) { r.classList.remove('done', 'marked'); });
    updateStats();
}

document.addEventListener('DOMContentLoaded', restoreState);
</script>
</body>
</html>";

        /// <summary>
        /// Entry point Revit calls when the command runs; commandData, message and elements are not
        /// used. It returns Cancelled only when the file dialog is dismissed. Otherwise it returns
        /// Succeeded, even if every file failed or yielded no rows, because failures are reported
        /// in the summary dialog instead.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // The using block disposes the WinForms dialog only after the summary is shown, since
            // the whole conversion runs inside it.
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择 Revit 碰撞检查报告（可多选）";
                dlg.Filter = "HTML 文件|*.html|所有文件|*.*";
                dlg.Multiselect = true;
                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() != DialogResult.OK)
                    return Result.Cancelled;

                string[] files = dlg.FileNames;

                int success = 0;
                int totalRows = 0;
                var errors = new System.Collections.Generic.List<string>();

                // Each file is converted separately, so one unreadable or malformed report does
                // not stop the rest.
                foreach (string file in files)
                {
                    try
                    {
                        int rows = ConvertOne(file);
                        // A file with no matching rows returns 0 and is neither counted nor listed
                        // as failed, so it drops out of the summary. This includes an already
                        // converted page, whose rows carry id and class attributes that the row
                        // pattern does not allow.
                        if (rows > 0)
                        {
                            success++;
                            totalRows += rows;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the file name and the exception message are kept, so the summary
                        // reads as the name followed by the error text.
                        errors.Add(Path.GetFileName(file) + ": " + ex.Message);
                    }
                }

                // The summary gives the number of files converted and the clash rows summed across
                // them. When any exist, it then lists the failed files with their messages.
                var msg = new StringBuilder();
                msg.AppendLine("转换完成！");
                msg.AppendLine("文件数: " + success);
                msg.AppendLine("碰撞记录: " + totalRows);
                if (errors.Count > 0)
                {
                    msg.AppendLine();
                    msg.AppendLine("失败的文件:");
                    foreach (string err in errors)
                        msg.AppendLine("  " + err);
                }
                TaskDialog.Show("报告转化", msg.ToString());
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Converts one report and returns its clash row count, where 0 means nothing was written.
        /// The output goes beside the input and replaces any earlier output of the same name.
        /// Exceptions from reading or writing propagate to Execute.
        /// </summary>
        private static int ConvertOne(string filePath)
        {
            string html = File.ReadAllText(filePath, Encoding.UTF8);

            // Matches a row of exactly three bare cells: a number, then two component cells.
            // Singleline lets the lazy captures span line breaks, and each capture stops at the
            // first closing cell tag. Rows with attributes on tr or td, th header cells or another
            // cell count are skipped. Group 1 is the sequence number; groups 2 and 3 are the raw
            // inner HTML of the component cells.
            var reRows = new Regex(
                @"<tr>\s*<td>\s*(\d+)\s*</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*</tr>",
                RegexOptions.Singleline | RegexOptions.Compiled);

            // Only the first "ID" followed by whitespace and digits is used; for a component
            // ending in ": ID 123456", group 1 is 123456.
            var reId = new Regex(@"ID\s+(\d+)", RegexOptions.Compiled);

            MatchCollection matches = reRows.Matches(html);
            if (matches.Count == 0)
                return 0;

            string baseName = Path.GetFileNameWithoutExtension(filePath);
            // Whole seconds between the file's last write time and the Unix epoch;
            // GetLastWriteTime gives local time, so the count follows the local clock. Rewriting
            // the report changes this value and gives the page fresh localStorage keys.
            // Reconverting an unchanged report keeps the old keys and their saved state.
            long fileTimestamp = (long)(File.GetLastWriteTime(filePath) - new DateTime(1970, 1, 1)).TotalSeconds;
            // The appended underscore separates the name from the timestamp, and each run of
            // characters other than ASCII letters, digits and CJK ideographs collapses to one
            // underscore. For example, "Level 1 clash" becomes "Level 1 clash_" and then
            // "Level_1_clash_".
            string safeName = Regex.Replace(baseName + "_", @"[^a-zA-Z0-9一-鿿]+", "_");
            // Only the name is cut, so the timestamp always stays in the key.
            if (safeName.Length > 40)
                safeName = safeName.Substring(0, 40);
            safeName += fileTimestamp;
            // The three prefixes keep copy, filter and mark state apart for one report; with
            // timestamp 1700000000 the copy key is "cc_Level_1_clash_1700000000".
            string storageKey = "cc_" + safeName;
            string filterKey = "cf_" + safeName;
            string markKey = "cm_" + safeName;

            var rows = new StringBuilder();
            foreach (Match m in matches)
            {
                string seq = m.Groups[1].Value;
                // Trim removes only surrounding whitespace; inner markup stays and is encoded when
                // written.
                string compA = m.Groups[2].Value.Trim();
                string compB = m.Groups[3].Value.Trim();

                Match mA = reId.Match(compA);
                Match mB = reId.Match(compB);

                // The combined ID stays empty unless both components carry an ID, and then the
                // copy button copies an empty string; IDs 123456 and 789012 give "123456,789012".
                string combinedId = "";
                if (mA.Success && mB.Success)
                    combinedId = mA.Groups[1].Value + "," + mB.Groups[1].Value;

                // The regex allows only digits in the sequence number, so it goes unescaped into
                // element ids and the quoted onclick arguments. A number repeated in a report
                // would give repeated ids and shared localStorage entries.
                rows.AppendLine($"<tr id=\"row-{seq}\">");
                rows.AppendLine($"<td class=\"col-seq\">{seq}</td>");
                // Component text is HTML-encoded, so any markup in the source cell shows as
                // literal text; applyFilters searches the col-comp-a and col-comp-b cells.
                rows.AppendLine($"<td class=\"col-comp col-comp-a\">{WebUtility.HtmlEncode(compA)}</td>");
                rows.AppendLine($"<td class=\"col-comp col-comp-b\">{WebUtility.HtmlEncode(compB)}</td>");
                // copyId reads this id-{seq} cell. Its value holds only digits and a comma, so it
                // is inserted unencoded.
                rows.AppendLine($"<td class=\"col-id\" id=\"id-{seq}\">{combinedId}</td>");
                rows.AppendLine($"<td class=\"col-btn\"><button class=\"copy-btn\" id=\"btn-{seq}\" onclick=\"copyId('{seq}', this)\">复制</button></td>");
                rows.AppendLine($"<td class=\"col-btn\"><button class=\"mark-btn\" id=\"mark-{seq}\" onclick=\"toggleMark('{seq}', this)\">标记</button></td>");
                rows.AppendLine($"</tr>");
            }

            // Replace substitutes every occurrence, which covers the title appearing twice and
            // %TOTAL% appearing three times: header count, visible counter and the script's TOTAL.
            string output = TEMPLATE
                .Replace("%TITLE%", baseName + " 碰撞报告")
                .Replace("%SOURCE_FILE%", Path.GetFileName(filePath))
                .Replace("%TOTAL%", matches.Count.ToString())
                .Replace("%ROWS%", rows.ToString())
                .Replace("%STORAGE_KEY%", storageKey)
                .Replace("%FILTER_KEY%", filterKey)
                .Replace("%MARK_KEY%", markKey);

            // The output takes the source name plus a fixed suffix in the same folder, so
            // clash.html becomes clash_交互版.html.
            string outputPath = Path.Combine(Path.GetDirectoryName(filePath), baseName + "_交互版.html");
            // Encoding.UTF8 writes a byte order mark, consistent with the page's UTF-8 meta
            // charset.
            File.WriteAllText(outputPath, output, Encoding.UTF8);

            // The match count equals the number of rows written, and Execute adds it to its total.
            return matches.Count;
        }
    }
}
