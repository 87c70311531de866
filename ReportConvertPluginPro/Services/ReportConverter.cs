/*
 * Turns a collision report's HTML table into a standalone interactive HTML page. Parse pulls each
 * three-cell table row out with a regex. It extracts element IDs and model/category names from the
 * component text and builds CollisionRecord objects. The Convert methods pass records, either
 * parsed here or supplied by the caller, to GenerateInternal. GenerateInternal serializes them as
 * a JSON array, fills the TEMPLATE placeholders and writes the page beside the given path. The
 * page keeps copy, mark and filter state in browser localStorage, under keys built from the output
 * name and the source file's last-write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ReportConvertPluginPro.Services
{
    /// <summary>
    /// Has no instance fields; its only shared state is the two static compiled regexes.
    /// </summary>
    public class ReportConverter
    {
        /// <summary>
        /// Page skeleton whose %NAME% placeholders are filled by GenerateInternal. The script
        /// virtualizes the table with fixed 40px rows and renders only the visible rows plus 12 on
        /// each side. For example, scrollTop 800 with a 400px viewport renders rows 8 to 41. A
        /// filter hides any row whose component text contains any '/'-separated term. Copy and mark
        /// states are keyed by record index. Marking clears the copied state, and unmarking sets
        /// it. The ID column cycles through merged, A and B IDs, read from DATA columns 3, 4 and 5.
        /// </summary>
        private const string TEMPLATE = @"<!DOCTYPE html>
<html lang='zh-CN'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<title>%TITLE%</title>
<style>
* { margin: 0; padding: 0; box-sizing: border-box; }
html, body { height: 100%; }
body { font-family: 'Microsoft YaHei', 'PingFang SC', sans-serif; background: #f5f5f5; display: flex; flex-direction: column; padding: 12px 16px 0; }
h1 { text-align: center; color: #333; font-size: 18px; margin-bottom: 4px; flex-shrink: 0; }
.info { text-align: center; color: #888; font-size: 12px; margin-bottom: 8px; flex-shrink: 0; }
.info span { margin: 0 12px; }
.toolbar { display: flex; justify-content: space-between; align-items: center; margin-bottom: 8px; flex-wrap: wrap; gap: 8px; flex-shrink: 0; }
.stats { font-size: 13px; color: #666; }
.stats strong { color: #4A90D9; }
.actions { display: flex; gap: 8px; }
.reset-btn, .clear-filter-btn { padding: 4px 12px; border: 1px solid #ccc; border-radius: 3px; background: #fff; color: #666; font-size: 12px; cursor: pointer; }
.reset-btn:hover { background: #fee; border-color: #e88; color: #c33; }
.clear-filter-btn:hover { background: #eef; border-color: #88c; color: #36c; }
.viewport { flex: 1; overflow-y: auto; overflow-x: hidden; background: #fff; box-shadow: 0 2px 8px rgba(0,0,0,0.08); border-radius: 4px; position: relative; }
.tbl { width: 100%; table-layout: fixed; border-collapse: separate; border-spacing: 0; }
.header-table { position: sticky; top: 0; z-index: 2; }
.header-table thead th { background: #4A90D9; color: #fff; padding: 6px 8px; font-size: 12px; text-align: center; vertical-align: bottom; border-bottom: 1px solid #3a7bc0; }
.header-table th.left { text-align: left; }
.header-table th .filter-wrap { display: flex; align-items: center; gap: 4px; margin-top: 3px; }
.header-table th .filter-wrap input { flex: 1; min-width: 0; padding: 2px 6px; border: 1px solid rgba(255,255,255,0.4); border-radius: 2px; background: rgba(255,255,255,0.15); color: #fff; font-size: 11px; outline: none; width: 100%; }
.header-table th .filter-wrap input::placeholder { color: rgba(255,255,255,0.5); }
.header-table th .filter-wrap input:focus { background: rgba(255,255,255,0.25); border-color: rgba(255,255,255,0.7); }
.header-table th .header-label { display: block; }
.scroller { position: relative; }
.body-table { position: absolute; top: 0; left: 0; }
.body-table td { height: 40px; padding: 0 8px; border-bottom: 1px solid #eee; font-size: 13px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
.body-table tr.done td { color: #aaa; background: #f5f5f5; }
.body-table tr.marked td { color: #333; background: #ffe0e0; }
.col-seq { width: 56px; text-align: center; }
.col-comp { text-align: left; }
.col-id { width: 190px; text-align: center; font-weight: bold; font-family: Consolas, monospace; }
.id-mode-btn { padding: 2px 8px; border: 1px solid rgba(255,255,255,0.5); border-radius: 3px; background: rgba(255,255,255,0.2); color: #fff; font-size: 11px; cursor: pointer; margin-top: 3px; }
.id-mode-btn:hover { background: rgba(255,255,255,0.35); }
.id-mode-label { display: block; }
.col-btn { width: 76px; text-align: center; }
.copy-btn { padding: 3px 10px; border: none; border-radius: 3px; cursor: pointer; background: #4A90D9; color: #fff; font-size: 12px; }
.copy-btn:hover { background: #357ABD; }
.copy-btn.copied { background: #e0e0e0; color: #aaa; cursor: default; pointer-events: none; }
.mark-btn { padding: 3px 8px; border: 1px solid #e88; border-radius: 3px; cursor: pointer; background: #fff; color: #c33; font-size: 12px; }
.mark-btn:hover { background: #fee; }
.mark-btn.unmark-btn { background: #c33; color: #fff; border-color: #c33; }
</style>
</head>
<body>
<h1>%TITLE%</h1>
<div class='info'><span>源文件: %SOURCE_FILE%</span><span>碰撞总数: <strong id='total-count'>%TOTAL%</strong></span><span>%STATS_EXTRA%</span></div>
<div class='toolbar'>
  <div class='stats'>
    已复制: <strong id='copied-count'>0</strong>
    &nbsp;|&nbsp; 已标记: <strong id='marked-count'>0</strong>
    &nbsp;|&nbsp; 可见: <strong id='visible-count'>%TOTAL%</strong>
  </div>
  <div class='actions'>
    <button class='clear-filter-btn' onclick='clearFilters()'>清除过滤</button>
    <button class='reset-btn' onclick='resetAll()'>重置全部</button>
  </div>
</div>
<div class='viewport' id='viewport'>
  <table class='tbl header-table'>
    <colgroup>
      <col class='col-seq'><col class='col-comp'><col class='col-comp'><col class='col-id'><col class='col-btn'><col class='col-btn'>
    </colgroup>
    <thead>
      <tr>
        <th class='col-seq'>序号</th>
        <th class='left col-comp'>
          <span class='header-label'>构件A</span>
          <div class='filter-wrap'><input type='text' id='filter-a' placeholder='过滤字段，/ 隔开'></div>
        </th>
        <th class='left col-comp'>
          <span class='header-label'>构件B</span>
          <div class='filter-wrap'><input type='text' id='filter-b' placeholder='过滤字段，/ 隔开'></div>
        </th>
        <th class='col-id'>
          <span class='header-label' id='id-mode-label'>合并ID</span>
          <button class='id-mode-btn' id='id-mode-btn' title='点击切换显示模式'>🔄 合并</button>
        </th>
        <th class='col-btn'>复制</th>
        <th class='col-btn'>标记</th>
      </tr>
    </thead>
  </table>
  <div class='scroller' id='scroller'>
    <table class='tbl body-table' id='body-table'>
      <colgroup>
        <col class='col-seq'><col class='col-comp'><col class='col-comp'><col class='col-id'><col class='col-btn'><col class='col-btn'>
      </colgroup>
      <tbody id='data-body'></tbody>
    </table>
  </div>
</div>
<script>
var DATA = %DATA_JSON%;
var ROW_H = 40;
var BUFFER = 12;
var STORAGE_KEY = '%STORAGE_KEY%';
var FILTER_KEY = '%FILTER_KEY%';
var MARK_KEY = '%MARK_KEY%';

var viewport = document.getElementById('viewport');
var scroller = document.getElementById('scroller');
var bodyTable = document.getElementById('body-table');
var dataBody = document.getElementById('data-body');
var inputA = document.getElementById('filter-a');
var inputB = document.getElementById('filter-b');

var copyState = {};
var markState = {};
var filtered = [];
var ID_MODE_KEY = STORAGE_KEY + '_idmode';
var idMode = 0;

var MODE_LABELS = ['🔄 合并', '🔄 构件A', '🔄 构件B'];
var MODE_HEADERS = ['合并ID', '构件A-ID', '构件B-ID'];

function getDisplayId(row) {
    if (idMode === 1) return row[4] || '';
    if (idMode === 2) return row[5] || '';
    return row[3] || '';
}

function loadState(key) {
    try { var raw = localStorage.getItem(key); return raw ? JSON.parse(raw) : {}; }
    catch(e) { return {}; }
}
function saveState(key, state) { localStorage.setItem(key, JSON.stringify(state)); }

function esc(s) {
    return String(s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;');
}

function updateStats() {
    document.getElementById('copied-count').textContent = Object.keys(copyState).length;
    document.getElementById('marked-count').textContent = Object.keys(markState).length;
    document.getElementById('visible-count').textContent = filtered.length;
}

function buildRowHtml(i) {
    var di = filtered[i];
    var row = DATA[di];
    var num = row[0];
    var isCopied = !!copyState[num];
    var isMarked = !!markState[num];
    var cls = isMarked ? 'marked' : (isCopied ? 'done' : '');
    var copyCls = isCopied ? 'copy-btn copied' : 'copy-btn';
    var markCls = isMarked ? 'mark-btn unmark-btn' : 'mark-btn';
    var markText = isMarked ? '取消标记' : '标记';
    var displayId = getDisplayId(row);
    return '<tr class=""' + cls + '"">'
        + '<td class=""col-seq"">' + num + '</td>'
        + '<td class=""col-comp"" title=""' + esc(row[1]) + '"">' + esc(row[1]) + '</td>'
        + '<td class=""col-comp"" title=""' + esc(row[2]) + '"">' + esc(row[2]) + '</td>'
        + '<td class=""col-id"">' + esc(displayId) + '</td>'
        + '<td class=""col-btn""><button class=""' + copyCls + '"" data-num=""' + num + '"" data-id=""' + esc(displayId) + '"">复制</button></td>'
        + '<td class=""col-btn""><button class=""' + markCls + '"" data-num=""' + num + '"">' + markText + '</button></td>'
        + '</tr>';
}

function render() {
    var total = filtered.length;
    var scrollTop = viewport.scrollTop;
    var viewH = viewport.clientHeight;
    var start = Math.max(0, Math.floor(scrollTop / ROW_H) - BUFFER);
    var end = Math.min(total, Math.ceil((scrollTop + viewH) / ROW_H) + BUFFER);
    bodyTable.style.transform = 'translateY(' + (start * ROW_H) + 'px)';
    var html = '';
    for (var i = start; i < end; i++) html += buildRowHtml(i);
    dataBody.innerHTML = html;
}

function setScrollerHeight() {
    scroller.style.height = (filtered.length * ROW_H) + 'px';
}

var ticking = false;
viewport.addEventListener('scroll', function() {
    if (!ticking) {
        requestAnimationFrame(function() { render(); ticking = false; });
        ticking = true;
    }
});
window.addEventListener('resize', function() { render(); });

dataBody.addEventListener('click', function(e) {
    var btn = e.target.closest('button');
    if (!btn) return;
    var num = btn.dataset.num;
    if (btn.classList.contains('copy-btn')) {
        navigator.clipboard.writeText(btn.dataset.id).then(function() {
            copyState[num] = true;
            saveState(STORAGE_KEY, copyState);
            render();
            updateStats();
        });
    } else if (btn.classList.contains('mark-btn')) {
        var isMarked = !!markState[num];
        if (isMarked) {
            delete markState[num];
            copyState[num] = true;
        } else {
            markState[num] = true;
            delete copyState[num];
        }
        saveState(MARK_KEY, markState);
        saveState(STORAGE_KEY, copyState);
        render();
        updateStats();
    }
});

var filterTimer = null;
function onFilterInput() {
    clearTimeout(filterTimer);
    filterTimer = setTimeout(applyFilter, 200);
}
inputA.addEventListener('input', onFilterInput);
inputB.addEventListener('input', onFilterInput);

function applyFilter() {
    var fA = inputA.value.trim();
    var fB = inputB.value.trim();
    var termsA = fA ? fA.split('/').map(function(s){ return s.trim(); }).filter(Boolean) : [];
    var termsB = fB ? fB.split('/').map(function(s){ return s.trim(); }).filter(Boolean) : [];
    saveState(FILTER_KEY, { a: fA, b: fB });
    filtered = [];
    for (var i = 0; i < DATA.length; i++) {
        var r = DATA[i];
        var hide = false;
        for (var j = 0; j < termsA.length; j++) { if (r[1].indexOf(termsA[j]) !== -1) { hide = true; break; } }
        if (!hide) for (var j = 0; j < termsB.length; j++) { if (r[2].indexOf(termsB[j]) !== -1) { hide = true; break; } }
        if (!hide) filtered.push(i);
    }
    viewport.scrollTop = 0;
    setScrollerHeight();
    updateStats();
    render();
}

function clearFilters() {
    inputA.value = '';
    inputB.value = '';
    applyFilter();
}

function resetAll() {
    if (!confirm('确定要重置所有复制和标记状态吗？')) return;
    copyState = {};
    markState = {};
    localStorage.removeItem(STORAGE_KEY);
    localStorage.removeItem(MARK_KEY);
    render();
    updateStats();
}

function switchIdMode() {
    idMode = (idMode + 1) % 3;
    localStorage.setItem(ID_MODE_KEY, String(idMode));
    document.getElementById('id-mode-btn').textContent = MODE_LABELS[idMode];
    document.getElementById('id-mode-label').textContent = MODE_HEADERS[idMode];
    render();
}

function init() {
    var savedMode = parseInt(localStorage.getItem(ID_MODE_KEY), 10);
    if (!isNaN(savedMode) && savedMode >= 0 && savedMode <= 2) idMode = savedMode;
    document.getElementById('id-mode-btn').textContent = MODE_LABELS[idMode];
    document.getElementById('id-mode-label').textContent = MODE_HEADERS[idMode];
    document.getElementById('id-mode-btn').addEventListener('click', switchIdMode);
    copyState = loadState(STORAGE_KEY);
    markState = loadState(MARK_KEY);
    var f = loadState(FILTER_KEY);
    if (f.a) inputA.value = f.a;
    if (f.b) inputB.value = f.b;
    applyFilter();
}

init();
</script>
</body>
</html>";

        /// <summary>
        /// Matches rows made of exactly three bare td cells, the first holding only digits.
        /// Singleline lets a cell span line breaks, and the lazy groups stop at the first closing
        /// td. Rows whose cells carry attributes are not matched.
        /// </summary>
        private static readonly Regex RowPattern = new Regex(
            @"<tr>\s*<td>\s*(\d+)\s*</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*</tr>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Finds "ID" followed by whitespace and digits. TryExtractId uses its first match, while
        /// ParseModelCategory strips every match.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(
            @"ID\s+(\d+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Reads the whole file as UTF-8 and returns one record per matched row, in document order.
        /// Text outside matching rows is ignored, so a file with no matching rows yields an empty
        /// list.
        /// </summary>
        public List<CollisionRecord> Parse(string filePath)
        {
            var html = File.ReadAllText(filePath, Encoding.UTF8);
            var matches = RowPattern.Matches(html);
            var records = new List<CollisionRecord>(matches.Count);

            foreach (Match match in matches)
            {
                // A failed parse, such as a number too large for int, leaves index at 0 rather
                // than skipping the row.
                int.TryParse(match.Groups[1].Value, out int index);
                string compA = match.Groups[2].Value.Trim();
                string compB = match.Groups[3].Value.Trim();

                int? idA = TryExtractId(compA);
                int? idB = TryExtractId(compB);
                // The merged ID is filled only when both sides have an ID, for example "12,34".
                // Otherwise it is empty, and the page's merged mode then shows and copies an empty
                // string.
                string mergedId = (idA.HasValue && idB.HasValue)
                    ? $"{idA.Value},{idB.Value}"
                    : "";

                ParseModelCategory(compA, out string modelA, out string categoryA);
                ParseModelCategory(compB, out string modelB, out string categoryB);

                records.Add(new CollisionRecord
                {
                    Index = index,
                    ComponentA = compA,
                    ComponentB = compB,
                    ElementIdA = idA,
                    ElementIdB = idB,
                    MergedId = mergedId,
                    ModelA = modelA,
                    ModelB = modelB,
                    CategoryA = categoryA,
                    CategoryB = categoryB,
                });
            }

            return records;
        }

        /// <summary>
        /// Returns null when no "ID n" is present or when the digits overflow int, so callers treat
        /// both cases as a missing element ID.
        /// </summary>
        private static int? TryExtractId(string text)
        {
            Match m = IdPattern.Match(text);
            if (!m.Success) return null;
            if (int.TryParse(m.Groups[1].Value, out int id)) return id;
            return null;
        }

        /// <summary>
        /// Splits component text on " : " after removing the ID. For "a : b : c : d : ID 7", the
        /// text cleans to "a : b : c : d", with four parts. Category is the third part from the end
        /// ("b"), and model is the first part ("a"). With only three parts, category is parts[0]
        /// and model stays empty. With fewer parts, or on any exception, both stay empty.
        /// </summary>
        private static void ParseModelCategory(string text, out string model, out string category)
        {
            model = "";
            category = "";
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                string clean = IdPattern.Replace(text, "").Trim();
                // Removing the ID leaves a trailing " :", which would otherwise remain attached to
                // the last part.
                clean = clean.TrimEnd(':', ' ').Trim();
                string[] parts = clean.Split(new[] { " : " }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3) category = parts[parts.Length - 3].Trim();
                if (parts.Length >= 4) model = parts[0].Trim();
            }
            catch { }
        }

        /// <summary>
        /// Converts the whole report. An afterWorkArea of -1 marks that no work-area stage ran, and
        /// 0 fills the unused exclusion count.
        /// </summary>
        public ConvertResult ConvertPlain(string filePath)
        {
            var all = Parse(filePath);
            return GenerateInternal(filePath, all, ConvertMode.Plain, all.Count, -1, 0);
        }

        /// <summary>
        /// The given path serves as the source name: the page is written in its directory under its
        /// base name plus the plain-mode suffix. Its last-write time also feeds the storage keys.
        /// originalCount only appears in the stats line; the row total comes from records.
        /// </summary>
        public ConvertResult ConvertFromRecords(string outputPath, List<CollisionRecord> records, int originalCount)
        {
            return GenerateInternal(outputPath, records, ConvertMode.Plain, originalCount, -1, 0);
        }

        /// <summary>
        /// Records are already filtered by the caller; the counts are shown only in the stats line
        /// and returned in the result.
        /// </summary>
        public ConvertResult ConvertWithFilter(
            string filePath,
            List<CollisionRecord> filteredRecords,
            ConvertMode mode,
            int originalCount,
            int afterWorkAreaCount,
            int afterExclusionCount,
            int notFoundCount)
        {
            // Plain mode forces -1 so the result matches the unfiltered conversions.
            int wa = mode == ConvertMode.Plain ? -1 : afterWorkAreaCount;
            var result = GenerateInternal(filePath, filteredRecords, mode,
                originalCount, wa, afterExclusionCount);
            // GenerateInternal always reports 0 not-found on success, so the caller's count is
            // applied here. A failed result keeps its default value.
            if (result.Success) result.NotFoundCount = notFoundCount;
            return result;
        }

        /// <summary>
        /// Builds the output name, storage keys and JSON data, fills the template, and writes the
        /// page. Any exception, whether from reading timestamps, serializing or writing, is caught
        /// and returned as Success = false with the message. Nothing is thrown to the caller.
        /// </summary>
        private ConvertResult GenerateInternal(
            string filePath,
            List<CollisionRecord> records,
            ConvertMode mode,
            int originalCount,
            int afterWorkArea,
            int afterExclusion)
        {
            try
            {
                string baseName = Path.GetFileNameWithoutExtension(filePath);

                string suffix;
                string statsExtra;
                // The mode picks both the file-name suffix and the stats line. Plain and any
                // unlisted mode fall to the default branch, which ignores the work-area and
                // exclusion counts.
                switch (mode)
                {
                    case ConvertMode.WorkArea:
                        suffix = "_工作区域已转化";
                        statsExtra = $"原始: {originalCount} 条 &rarr; 工作区域后: {afterWorkArea} 条";
                        break;
                    case ConvertMode.WorkAreaExclusion:
                        suffix = "_工作区域已过滤转化";
                        statsExtra = $"原始: {originalCount} &rarr; 工作区域: {afterWorkArea} &rarr; 排除后: {afterExclusion}";
                        break;
                    default:
                        suffix = "_已转化";
                        statsExtra = $"原始: {originalCount} 条（整份）";
                        break;
                }

                string dir = Path.GetDirectoryName(filePath);
                // The page lands beside the source, and File.WriteAllText replaces any earlier
                // page of the same name and mode.
                string outputPath = Path.Combine(dir, baseName + suffix + ".html");
                string outputBaseName = Path.GetFileNameWithoutExtension(outputPath);
                // Seconds between the source's local last-write time and 1970-01-01. When the
                // source changes, the keys change, so a regenerated page starts with fresh copy,
                // mark and filter state.
                long srcTs = (long)(File.GetLastWriteTime(filePath) - new DateTime(1970, 1, 1)).TotalSeconds;
                // Collapses every run of characters other than ASCII letters, digits and CJK
                // ideographs (U+4E00 to U+9FFF) into one underscore.
                string fileKey = Regex.Replace(outputBaseName + "_" + srcTs, @"[^a-zA-Z0-9一-鿿]+", "_");
                // Caps the key at 50 characters. A 40-character name plus "_" and a 10-digit
                // timestamp gives 51, so the last timestamp digit is dropped.
                if (fileKey.Length > 50) fileKey = fileKey.Substring(0, 50);
                // Separate prefixes keep the copy, filter and mark states apart in localStorage.
                // The page derives its ID-mode key from storageKey.
                string storageKey = "cc3_" + fileKey;
                string filterKey = "cf3_" + fileKey;
                string markKey = "cm3_" + fileKey;

                // Each record becomes a six-string array: index, component A, component B, merged
                // ID, ID A, ID B. The page script reads these positions as row[0] to row[5].
                var json = new StringBuilder("[");
                for (int i = 0; i < records.Count; i++)
                {
                    if (i > 0) json.Append(",");
                    var r = records[i];
                    // Missing IDs serialize as empty strings, so the page never sees null in the
                    // ID columns.
                    string idA = r.ElementIdA.HasValue ? r.ElementIdA.Value.ToString() : "";
                    string idB = r.ElementIdB.HasValue ? r.ElementIdB.Value.ToString() : "";
                    json.Append("[\"").Append(JsonEscape(r.Index.ToString())).Append("\",")
                        .Append("\"").Append(JsonEscape(r.ComponentA)).Append("\",")
                        .Append("\"").Append(JsonEscape(r.ComponentB)).Append("\",")
                        .Append("\"").Append(JsonEscape(r.MergedId)).Append("\",")
                        .Append("\"").Append(JsonEscape(idA)).Append("\",")
                        .Append("\"").Append(JsonEscape(idB)).Append("\"]");
                }
                json.Append("]");

                // Turns "</" into "<\/", which JavaScript still reads as the same string.
                // Component text containing "</script>" therefore cannot close the inline script
                // block.
                string dataJsonStr = json.ToString().Replace("</", "<\\/");
                string titleSuffix = mode == ConvertMode.Plain ? "" : (mode == ConvertMode.WorkArea ? "（工作区域）" : "（工作区域+排除）");
                string titleText = baseName + " 碰撞报告" + titleSuffix;
                // string.Replace substitutes every occurrence, which matters because %TITLE% and
                // %TOTAL% each appear twice. %TOTAL% is the count of records written, which is
                // also the page's initial visible count.
                string html = TEMPLATE
                    .Replace("%TITLE%", titleText)
                    .Replace("%SOURCE_FILE%", Path.GetFileName(filePath))
                    .Replace("%TOTAL%", records.Count.ToString())
                    .Replace("%STATS_EXTRA%", statsExtra)
                    .Replace("%DATA_JSON%", dataJsonStr)
                    .Replace("%STORAGE_KEY%", storageKey)
                    .Replace("%FILTER_KEY%", filterKey)
                    .Replace("%MARK_KEY%", markKey);

                File.WriteAllText(outputPath, html, Encoding.UTF8);

                // NotFoundCount starts at 0 here; ConvertWithFilter overwrites it on success.
                return new ConvertResult
                {
                    SourceFile = filePath,
                    OutputFile = outputPath,
                    OriginalCount = originalCount,
                    AfterWorkArea = afterWorkArea,
                    AfterExclusion = afterExclusion,
                    NotFoundCount = 0,
                    Success = true,
                };
            }
            catch (Exception ex)
            {
                return new ConvertResult { SourceFile = filePath, Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Escapes quotes, backslashes and control characters so the text can sit inside a
        /// double-quoted JSON and JavaScript string literal. Characters at or above 0x20, including
        /// non-ASCII, pass through unchanged.
        /// </summary>
        private static string JsonEscape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
