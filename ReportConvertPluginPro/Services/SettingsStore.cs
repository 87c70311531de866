/*
 * Keeps per-model work-area settings in a settings.json file under the user's roaming application
 * data folder, using a hand-written JSON reader and writer. Load reads the file and turns it into
 * AppSettings, Save writes it back, and GetOrCreateModel finds or adds a model's entry in memory,
 * so a caller must Save afterwards to keep changes. The reader works on text, not a parsed tree.
 * It finds a key by its first textual occurrence, cuts container bodies by counting brackets, and
 * splits items at top-level commas. It therefore relies on the layout SerializeJson writes. Both
 * Load and Save swallow every exception.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ReportConvertPluginPro.Services
{
    /// <summary>
    /// One saved work area; all three id fields are written and read regardless of SourceType, and
    /// FilledRegionIds starts as an empty list so serialization has something to join.
    /// </summary>
    public class NamedWorkArea
    {
        public string Name { get; set; }
        public WorkAreaSourceType SourceType { get; set; }
        public int? ViewId { get; set; }
        public int? ScopeBoxId { get; set; }
        public List<int> FilledRegionIds { get; set; } = new List<int>();
    }

    public class ModelSettings
    {
        public string ActiveRegionName { get; set; }
        /// <summary>
        /// Initialized to an empty list so deserialization can add to it directly.
        /// </summary>
        public List<NamedWorkArea> NamedRegions { get; set; } = new List<NamedWorkArea>();
    }

    public class AppSettings
    {
        /// <summary>
        /// Keyed by model path with the dictionary's default case-sensitive comparer; an empty or
        /// null path goes under a fixed placeholder key via GetOrCreateModel.
        /// </summary>
        public Dictionary<string, ModelSettings> Models { get; set; } = new Dictionary<string, ModelSettings>();
    }

    /// <summary>
    /// settings.json を %APPDATA%/ReportConvertPro/ 配下に保存・読み込むストア。
    /// 外部ライブラリに依存しない簡易 JSON 読み書きを使用する。
    /// v1.17: 既存エントリ読み込み後に Null / WorkAreaRegions だった旧データを
    /// FilledRegion 扱いに自動修正する。
    /// </summary>
    public class SettingsStore
    {
        /// <summary>
        /// Computed once per process; both Load and Save use the same folder and file.
        /// </summary>
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ReportConvertPro");
        private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

        public AppSettings Load()
        {
            try
            {
                // A missing file is not an error: callers get an empty settings object with no
                // models.
                if (!File.Exists(SettingsPath)) return new AppSettings();
                string raw = File.ReadAllText(SettingsPath, Encoding.UTF8);
                return DeserializeJson(raw);
            }
            catch
            {
                return new AppSettings();
            }
        }

        public void Save(AppSettings settings)
        {
            try
            {
                // Needed before the first write, since WriteAllText does not create folders.
                if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
                string json = SerializeJson(settings);
                // Encoding.UTF8 writes a byte-order mark here, and Load reads with the same
                // encoding, which strips it again.
                File.WriteAllText(SettingsPath, json, Encoding.UTF8);
            }
            catch
            {
                // 設定保存失敗は黙って無視
            }
        }

        public ModelSettings GetOrCreateModel(AppSettings app, string modelPath)
        {
            // All unsaved documents share this one entry, so their regions are mixed together.
            if (string.IsNullOrEmpty(modelPath)) modelPath = "__unsaved__";
            // Adds the new entry to the passed AppSettings in place.
            if (!app.Models.ContainsKey(modelPath))
                app.Models[modelPath] = new ModelSettings();
            return app.Models[modelPath];
        }

        // --- 読込 ------------------------------------------------------------

        private static AppSettings DeserializeJson(string json)
        {
            var app = new AppSettings();
            // Returns the text between the braces after the first "models" key, or null when the
            // key is absent or its value is not an object, which gives empty settings.
            string modelsBody = ParseObject(json, "models");
            if (modelsBody == null) return app;

            foreach (var entry in SplitObjectEntries(modelsBody))
            {
                // Keys come back still escaped, so a stored "C:\\m.rvt" becomes C:\m.rvt here,
                // matching the escaping JsonEscape applied on save.
                string modelKey = UnescapeJsonString(entry.Key);
                var model = new ModelSettings();

                string regionsBody = ParseArray(entry.Value, "namedRegions");
                // A missing or empty namedRegions array gives a model with no regions rather than
                // an error.
                var regionItems = string.IsNullOrEmpty(regionsBody) ? new List<string>() : SplitArrayItems(regionsBody);
                foreach (var item in regionItems)
                {
                    // Catches bodies like " " from "[ ]", which SplitArrayItems returns as a
                    // single blank item.
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    // Each field is looked up by name inside this region's own text;
                    // filledRegionIds arrives as the bracket content, e.g. "4,7", which
                    // ParseIntArray turns into [4, 7].
                    model.NamedRegions.Add(new NamedWorkArea
                    {
                        Name = GetStringField(item, "name"),
                        SourceType = ParseSourceType(GetStringField(item, "sourceType")),
                        ViewId = ParseNullableInt(GetStringField(item, "viewId")),
                        ScopeBoxId = ParseNullableInt(GetStringField(item, "scopeBoxId")),
                        FilledRegionIds = ParseIntArray(GetStringField(item, "filledRegionIds"))
                    });
                }

                // GetStringField already maps bare null to null; NullAsNull also maps a quoted
                // "null" string to null, so a region literally named null cannot be read back as
                // active.
                model.ActiveRegionName = NullAsNull(GetStringField(entry.Value, "activeRegionName"));
                app.Models[modelKey] = model;
            }
            return app;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "scopebox" falls through to FilledRegion.
        /// </summary>
        private static WorkAreaSourceType ParseSourceType(string s)
        {
            if (string.Equals(s, "ViewRange", StringComparison.Ordinal)) return WorkAreaSourceType.ViewRange;
            if (string.Equals(s, "ScopeBox", StringComparison.Ordinal)) return WorkAreaSourceType.ScopeBox;
            // 不明値・旧データは FilledRegion 扱い
            return WorkAreaSourceType.FilledRegion;
        }

        private static int? ParseNullableInt(string s)
        {
            // Null covers both a missing key and a bare null in the file.
            if (s == null) return null;
            int value;
            // Non-numeric text such as "abc" also becomes null instead of throwing.
            return int.TryParse(s, out value) ? value : (int?)null;
        }

        private static string NullAsNull(string s)
        {
            if (s == null || string.Equals(s, "null", StringComparison.Ordinal)) return null;
            return s;
        }

        /// <summary>
        /// Items that fail to parse are silently dropped: "1,x,3" gives [1, 3], and empty or null
        /// content gives an empty list.
        /// </summary>
        private static List<int> ParseIntArray(string arrayContent)
        {
            var result = new List<int>();
            if (string.IsNullOrEmpty(arrayContent)) return result;
            foreach (var item in SplitArrayItems(arrayContent))
            {
                int value;
                if (int.TryParse(item.Trim(), out value)) result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// オブジェクト文字列から指定キーの値を取り出す。
        /// 文字列はアンエスケープ、配列は括弧内の中身、null は null を返す。
        /// </summary>
        private static string GetStringField(string objContent, string field)
        {
            // The search takes the first occurrence anywhere in the given text, including inside
            // nested values, so the field name must first appear as the intended key.
            string token = "\"" + field + "\"";
            int pos = objContent.IndexOf(token, StringComparison.Ordinal);
            if (pos < 0) return null;

            pos = SkipWhitespace(objContent, pos + token.Length);
            // The token matched but no colon follows, e.g. the name appeared inside a string
            // value; treated as absent.
            if (pos >= objContent.Length || objContent[pos] != ':') return null;
            pos = SkipWhitespace(objContent, pos + 1);
            if (pos >= objContent.Length) return null;

            char first = objContent[pos];
            if (first == '"')
            {
                int start = pos + 1;
                // FindClosingQuote skips escaped characters; if no closing quote exists it returns
                // the text length and the rest of the text is taken as the value.
                int end = FindClosingQuote(objContent, start);
                return UnescapeJsonString(objContent.Substring(start, end - start));
            }
            // A literal null gives the same result as a missing key.
            if (first == 'n' && pos + 4 <= objContent.Length && objContent.Substring(pos, 4) == "null")
                return null;
            // Arrays return their inner text without the brackets, so callers split it themselves.
            if (first == '[')
                return ExtractBracketed(objContent, pos, '[', ']');

            // Bare scalars such as numbers are read up to whitespace, a comma or a closing brace:
            // "viewId": 123, gives "123".
            int valueStart = pos;
            while (pos < objContent.Length
                   && !char.IsWhiteSpace(objContent[pos])
                   && objContent[pos] != ','
                   && objContent[pos] != '}')
                pos++;
            return objContent.Substring(valueStart, pos - valueStart);
        }

        private static string ParseObject(string json, string key)
        {
            return ParseContainer(json, key, '{', '}');
        }

        private static string ParseArray(string objContent, string key)
        {
            return ParseContainer(objContent, key, '[', ']');
        }

        /// <summary>
        /// Shared by ParseObject and ParseArray; it returns the body without its delimiters, or
        /// null when the key is missing or its value does not start with the expected opener.
        /// </summary>
        private static string ParseContainer(string text, string key, char open, char close)
        {
            string token = "\"" + key + "\"";
            int pos = text.IndexOf(token, StringComparison.Ordinal);
            if (pos < 0) return null;

            pos += token.Length;
            while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == ':')) pos++;
            if (pos >= text.Length || text[pos] != open) return null;
            return ExtractBracketed(text, pos, open, close);
        }

        /// <summary>
        /// Returns the text strictly between openPos and its matching closer by counting nesting
        /// depth; for "[1,[2]]" at position 0 it returns "1,[2]". If the closer is never found, it
        /// returns everything to the end of the text.
        /// </summary>
        private static string ExtractBracketed(string text, int openPos, char open, char close)
        {
            int depth = 1;
            int pos = openPos + 1;
            int start = pos;
            while (pos < text.Length && depth > 0)
            {
                if (text[pos] == open) depth++;
                else if (text[pos] == close) depth--;
                // On the final closer pos is not advanced, so it points at the closer and the
                // closer stays out of the substring.
                if (depth > 0) pos++;
            }
            return text.Substring(start, pos - start);
        }

        private static int SkipWhitespace(string text, int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            return pos;
        }

        /// <summary>
        /// Returns the index of the next unescaped quote at or after pos, or text.Length if there
        /// is none; a backslash skips the character after it, so \" does not end the string.
        /// </summary>
        private static int FindClosingQuote(string text, int pos)
        {
            while (pos < text.Length && text[pos] != '"')
            {
                if (text[pos] == '\\' && pos + 1 < text.Length) pos += 2;
                else pos++;
            }
            return pos;
        }

        /// <summary>
        /// Splits an object body into raw key/value pairs, e.g. "p": {...} gives ("p", "{...}");
        /// parts that do not start with a quote are skipped, and keys are left escaped for the
        /// caller.
        /// </summary>
        private static List<KeyValuePair<string, string>> SplitObjectEntries(string s)
        {
            var entries = new List<KeyValuePair<string, string>>();
            foreach (var part in SplitArrayItems(s))
            {
                string item = part.Trim();
                if (item.Length == 0 || item[0] != '"') continue;

                int keyEnd = FindClosingQuote(item, 1);
                // keyEnd is the index of the closing quote, so the key spans positions 1 to
                // keyEnd-1.
                string key = item.Substring(1, keyEnd - 1);
                int pos = keyEnd + 1;
                while (pos < item.Length && (char.IsWhiteSpace(item[pos]) || item[pos] == ':')) pos++;
                // The value is everything after the colon, including any trailing whitespace.
                entries.Add(new KeyValuePair<string, string>(key, item.Substring(pos)));
            }
            return entries;
        }

        /// <summary>
        /// Splits on commas only at depth 0 and outside quoted text, with {} and [] counted
        /// together. A trailing comma adds no empty item: "1,2," gives two items and "" gives none.
        /// </summary>
        private static List<string> SplitArrayItems(string s)
        {
            var items = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Quoted text is skipped by jumping to its closing quote, so commas and brackets
                // inside strings neither split items nor change depth; the loop's i++ then steps
                // past that quote.
                if (c == '"') i = FindClosingQuote(s, i + 1);
                else if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
                else if (c == ',' && depth == 0)
                {
                    items.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            if (start < s.Length) items.Add(s.Substring(start));
            return items;
        }

        /// <summary>
        /// Reverses JSON escapes. An unknown escape keeps the following character, e.g. \q gives q,
        /// and a lone trailing backslash is kept as is.
        /// </summary>
        private static string UnescapeJsonString(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }

                char next = s[i + 1];
                switch (next)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 5 < s.Length)
                        {
                            sb.Append((char)Convert.ToInt32(s.Substring(i + 2, 4), 16));
                            i += 4;
                        }
                        break;
                    default: sb.Append(next); break;
                }
                i++;
            }
            return sb.ToString();
        }

        // --- 書出 ------------------------------------------------------------

        private static string SerializeJson(AppSettings app)
        {
            // Writes a fixed two-space-indented layout with CRLF line ends that the text-scanning
            // reader above can read back.
            const string nl = "\r\n";
            var sb = new StringBuilder();
            sb.Append('{').Append(nl + "  \"models\": {");

            bool firstModel = true;
            foreach (var pair in app.Models)
            {
                // A comma goes before every model entry except the first, so no trailing comma is
                // written.
                if (!firstModel) sb.Append(',');
                firstModel = false;

                sb.Append(nl + "    ").Append(JsonEscape(pair.Key)).Append(": {");
                var model = pair.Value;
                sb.Append(nl + "      \"namedRegions\": [");

                bool firstRegion = true;
                foreach (var region in model.NamedRegions)
                {
                    if (!firstRegion) sb.Append(',');
                    firstRegion = false;

                    // Any enum value other than ViewRange or ScopeBox is written as FilledRegion,
                    // matching ParseSourceType's fallback.
                    string sourceType = region.SourceType == WorkAreaSourceType.ViewRange ? "ViewRange"
                        : region.SourceType == WorkAreaSourceType.ScopeBox ? "ScopeBox"
                        : "FilledRegion";

                    sb.Append(nl + "        {");
                    sb.Append(nl + "          \"name\": ").Append(JsonEscape(region.Name)).Append(',');
                    sb.Append(nl + "          \"sourceType\": ").Append(JsonEscape(sourceType)).Append(',');
                    sb.Append(nl + "          \"viewId\": ").Append(region.ViewId.HasValue ? region.ViewId.Value.ToString() : "null").Append(',');
                    sb.Append(nl + "          \"scopeBoxId\": ").Append(region.ScopeBoxId.HasValue ? region.ScopeBoxId.Value.ToString() : "null").Append(',');
                    // Ids are joined without spaces, e.g. [3,5,8]; a null list makes string.Join
                    // throw, and Save's catch then drops the whole write.
                    sb.Append(nl + "          \"filledRegionIds\": [").Append(string.Join(",", region.FilledRegionIds)).Append(']');
                    sb.Append(nl + "        }");
                }

                sb.Append(nl + "      ],");
                // A null name is written as a bare null, which GetStringField reads back as null.
                sb.Append(nl + "      \"activeRegionName\": ").Append(model.ActiveRegionName == null ? "null" : JsonEscape(model.ActiveRegionName));
                sb.Append(nl + "    }");
            }

            sb.Append(nl + "  }");
            sb.Append(nl + "}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a quoted JSON string, or a bare null for null input, which is why callers append
        /// its result without adding quotes.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder();
            sb.Append('"');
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
                        if (c < ' ') sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
