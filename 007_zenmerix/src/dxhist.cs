/*
 * Counts alarm firings in newline-delimited JSON log files that match a filter sent from the front
 * end, and resolves alarm ids to message text loaded from a CSV. FilterSpec is built from a
 * JObject by FromJson, exposes a lowercased copy of its case-insensitive lists, and produces a
 * short deterministic hash of its contents. FilterEvaluator opens a file, parses each line as an
 * object mapping alarm ids to event arrays, keeps only state "7" events with plausible timestamps,
 * and hands each one with its optional AlarmRow to MatchEvent, which resolves columns through
 * GetColumnValue. Until IngestCsv has loaded a CSV with a name column, lookups find nothing and
 * filters on msg, description or role never match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// DX Broadcast 機能向けの共有プリミティブ。
    ///   FilterSpec        : フロント→サーバの JSON フィルタ表現
    ///   FilterEvaluator   : 1 行 JSON ログ (`{ alarmid: [[t, st, v...], …] }`) を走査して件数を返す純関数
    ///   AlarmIdMessageStore: alarm_main.csv を 1 回読んで alarmid → msg/description/role を引けるようにする
    /// </summary>
    namespace DXHist
    {
        // ══════════════════════════════════════════════
        // FilterSpec — フロント⇔サーバの JSON フィルタ
        // ══════════════════════════════════════════════

        /// <summary>
        /// フロントから渡ってくるフィルタ仕様。
        ///   cols:    列ごとのポジティブリスト (case-insensitive)
        ///   exact:   列ごとの等号リスト (case-sensitive, 全セル一致)
        ///   tStart / tEnd: 時刻バンド (epoch ms, null = 開放)
        /// </summary>
        public sealed class FilterSpec
        {
            /// <summary>
            /// Keys compare ordinally, so "Msg" and "msg" are different columns, and only the exact
            /// names GetColumnValue knows can ever match.
            /// </summary>
            public Dictionary<string, List<string>> ColsCi  { get; } = new(StringComparer.Ordinal);
            public Dictionary<string, List<string>> Exact   { get; } = new(StringComparer.Ordinal);
            /// <summary>
            /// Inclusive bounds in epoch milliseconds, checked against the event time in
            /// MatchEvent; null leaves that side open.
            /// </summary>
            public long? TimeRangeStart { get; set; }
            public long? TimeRangeEnd   { get; set; }

            private Dictionary<string, List<string>>? _colsCiLowerCache;

            /// <summary>lowercase 化済みポジティブリストを遅延構築してキャッシュする。FilterEvaluator の hot path は毎行これを使う。</summary>
            public Dictionary<string, List<string>> ColsCiLower
            {
                get
                {
                    // Built from ColsCi as it stands on the first read and then reused, so
                    // MatchEvent does not lowercase the filter values again for every event.
                    if (_colsCiLowerCache is null)
                    {
                        _colsCiLowerCache = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                        foreach (var (col, values) in ColsCi)
                            _colsCiLowerCache[col] = values.Select(s => s.ToLowerInvariant()).ToList();
                    }
                    return _colsCiLowerCache;
                }
            }

            /// <summary>
            /// True for FromJson(null) and for JSON with no usable cols, exact, tStart or tEnd
            /// entries.
            /// </summary>
            public bool IsEmpty()
                => ColsCi.Count == 0 && Exact.Count == 0 && TimeRangeStart == null && TimeRangeEnd == null;

            /// <summary>
            /// JSON からパースする。null の場合は空のフィルタを返す:
            ///   - cols / exact は { col: ["v1","v2",…] } の object。空配列はスキップ
            ///   - tStart / tEnd は数値 (ms) のみ受付。文字列も long に倒して受ける
            /// </summary>
            public static FilterSpec FromJson(JObject? obj)
            {
                var spec = new FilterSpec();
                if (obj is null) return spec;
                // A cols or exact value that is not an object becomes null through "as", and
                // ParseList treats it as absent.
                ParseList(obj["cols"]  as JObject, spec.ColsCi);
                ParseList(obj["exact"] as JObject, spec.Exact);
                if (TryGetLong(obj["tStart"], out var s)) spec.TimeRangeStart = s;
                if (TryGetLong(obj["tEnd"],   out var e)) spec.TimeRangeEnd   = e;
                return spec;
            }

            private static void ParseList(JObject? src, Dictionary<string, List<string>> dst)
            {
                if (src is null) return;
                foreach (var prop in src.Properties())
                {
                    // Non-array values are ignored, null tokens become empty strings and empty
                    // strings are dropped, so {"msg":["Err","",null]} stores ["Err"] and
                    // {"msg":[""]} stores nothing for msg.
                    if (prop.Value is not JArray arr) continue;
                    var list = arr.Select(t => t?.ToString() ?? string.Empty).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    if (list.Count > 0) dst[prop.Name] = list;
                }
            }

            private static bool TryGetLong(JToken? tok, out long v)
            {
                v = 0L;
                if (tok is null) return false;
                // Integer tokens are read directly, Float tokens are truncated toward zero (1700.9
                // gives 1700), and anything else is parsed from its text, so the string "1700"
                // also works; otherwise v stays 0 and false is returned.
                if (tok.Type == JTokenType.Integer) { v = tok.Value<long>(); return true; }
                if (tok.Type == JTokenType.Float)   { v = (long)tok.Value<double>(); return true; }
                if (long.TryParse(tok.ToString(), out var parsed)) { v = parsed; return true; }
                return false;
            }

            /// <summary>
            /// フィルタ状態の決定的ハッシュ。同じフィルタなら同じハッシュを返す。
            /// </summary>
            public string Hash()
            {
                // SHA-256 runs over the canonical JSON, and only the first 8 bytes are kept as 16
                // lowercase hex characters.
                var payload = CanonicalString();
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2")); // 先頭 8byte = 16 hex で十分
                return sb.ToString();
            }

            private string CanonicalString()
            {
                var root = new JObject();
                WriteListMap(root, "cols",  ColsCi);
                WriteListMap(root, "exact", Exact);
                if (TimeRangeStart.HasValue) root["tStart"] = TimeRangeStart.Value;
                if (TimeRangeEnd.HasValue)   root["tEnd"]   = TimeRangeEnd.Value;
                return root.ToString(Newtonsoft.Json.Formatting.None);
            }

            private static void WriteListMap(JObject root, string key, Dictionary<string, List<string>> map)
            {
                // Empty maps are omitted, so an empty spec serializes as {}; column keys are
                // sorted but each value list keeps its given order, so ["a","b"] and ["b","a"]
                // give different hashes.
                if (map.Count == 0) return;
                var sub = new JObject();
                // 列名は順序を保つために OrderBy してから書く (ハッシュの決定性用)
                foreach (var col in map.Keys.OrderBy(c => c, StringComparer.Ordinal))
                    sub[col] = new JArray(map[col].Cast<object>().ToArray());
                root[key] = sub;
            }
        }

        // ══════════════════════════════════════════════
        // FilterEvaluator — 1 行 / 1 ファイルを走査して件数を返す純関数
        // ══════════════════════════════════════════════

        public static class FilterEvaluator
        {
            /// <summary>
            /// epoch ms 値が「妥当な時刻範囲」かを判定する。
            /// ガーベッジ値を集計対象から外すために使う。
            /// 戻り値: true = UTC日付が ([today - windowYears, today + windowYears]) に入る。
            /// windowYears <= 0 なら常に true (フィルタ無効)。
            /// </summary>
            public static bool IsPlausibleEpoch(long epochMs, int windowYears)
            {
                if (windowYears <= 0) return true;
                try
                {
                    // FromUnixTimeMilliseconds throws for values outside its supported range, and
                    // the catch turns that into false; the comparison uses whole UTC days, so with
                    // windowYears 10 a timestamp of 0 is rejected.
                    var d = System.DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime.Date;
                    var today = DateTime.UtcNow.Date;
                    if (d < today.AddYears(-windowYears)) return false;
                    if (d > today.AddYears(windowYears)) return false;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>1 行 JSON を走査してフィルタ合致件数を返す。msgs は alarmid lookup 用に任意指定。
            /// plausibleWindowYears > 0 のとき、時刻が窓外の発火 (ガーベッジ値) はカウント対象から外す。
            /// デフォルト 10 年。0 で無効化。</summary>
            public static long CountInFile(
                string filePath,
                FilterSpec spec,
                AlarmIdMessageStore? msgs,
                int plausibleWindowYears = 10)
                => CountInFile(filePath, spec, msgs, CancellationToken.None, plausibleWindowYears);

            public static long CountInFile(
                string filePath,
                FilterSpec spec,
                AlarmIdMessageStore? msgs,
                CancellationToken ct,
                int plausibleWindowYears = 10)
            {
                // A missing path counts as zero rather than raising an error.
                if (!File.Exists(filePath)) return 0;

                long count = 0;
                // (alarmid, eventTime) ペアの dedup: 同一ファイル内で同じ発火が重複して書かれていても 1 件と数える。
                // メモリ: ファイル単位でしか保持せず, 戻り時に GC される。
                var seen = new HashSet<string>(StringComparer.Ordinal);

                try
                {
                    // FileShare.ReadWrite allows opening a file that another process still holds
                    // open for writing.
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    string? line;
                    while ((line = sr.ReadLine()) is not null)
                    {
                        // Checked once per line; cancellation escapes through the first catch
                        // below instead of returning a partial count.
                        ct.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        JObject root;
                        // Lines that do not parse as a JSON object are skipped silently.
                        try { root = JObject.Parse(line); } catch { continue; }

                        foreach (var prop in root.Properties())
                        {
                            // The property name is the alarm id and its value must be the event
                            // list; any other shape is ignored.
                            if (prop.Value is not JArray evtList) continue;
                            string alarmid = prop.Name;
                            AlarmIdMessageStore.AlarmRow? row = null;
                            // Looked up once per alarm id and shared by all of its events; row
                            // stays null when msgs is null or the id is unknown.
                            msgs?.TryGet(alarmid, out row);

                            foreach (var entryTok in evtList)
                            {
                                // Events with fewer than two elements, or without a non-empty
                                // state array, cannot be evaluated and are skipped before any
                                // counting.
                                if (entryTok is not JArray evtArr || evtArr.Count < 2) continue;
                                // [time, [state, v1, …]]
                                if (evtArr[1] is not JArray stateVals || stateVals.Count < 1) continue;
                                // state=7 のみ対象
                                if (!stateVals[0].ToString().Equals("7", StringComparison.Ordinal)) continue;
                                if (!TryGetLong(evtArr[0], out long eTime)) continue;
                                // The plausibility check runs before dedup, so a garbage time
                                // never takes a dedup slot.
                                if (!IsPlausibleEpoch(eTime, plausibleWindowYears)) continue;
                                // (alarmid, eventTime) ペアで dedup。
                                string dedupKey = $"{alarmid}-{eTime}";
                                // Dedup comes before MatchEvent, so a repeated firing is evaluated
                                // once; alarm "A" logged at time 5000 on two lines adds at most 1.
                                if (!seen.Add(dedupKey)) continue;

                                if (MatchEvent(alarmid, evtArr, stateVals, row, spec))
                                    count++;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* ファイル読取失敗 (アーカイブ中・権限無し) はそれまでの件数を返す */ }

                return count;
            }

            /// <summary>1 件の (alarmid, event) をフィルタ評価する。</summary>
            public static bool MatchEvent(
                string alarmid,
                JArray evtArr,
                JArray stateVals,
                AlarmIdMessageStore.AlarmRow? alarmRow,
                FilterSpec spec)
            {
                // 時刻窓
                if (spec.TimeRangeStart.HasValue || spec.TimeRangeEnd.HasValue)
                {
                    // Once any time bound is set, an event whose time cannot be read fails; both
                    // bounds are inclusive, so with start 1000 and end 2000 the times 1000 and
                    // 2000 pass and 2001 fails.
                    if (!TryGetLong(evtArr[0], out long t)) return false;
                    if (spec.TimeRangeStart.HasValue && t < spec.TimeRangeStart.Value) return false;
                    if (spec.TimeRangeEnd.HasValue   && t > spec.TimeRangeEnd.Value)   return false;
                }

                // cols: case-insensitive contains
                foreach (var (col, vals) in spec.ColsCiLower)
                {
                    // Columns combine with AND and values within a column with OR:
                    // {"msg":["temp","fan"],"role":["op"]} needs a msg containing either substring
                    // and a role containing "op"; "High Temp" lowercases to "high temp" and
                    // matches "temp".
                    string? v = GetColumnValue(col, alarmid, evtArr, stateVals, alarmRow);
                    if (v is null) return false; // 列が取れない (例 role/description 無し) は不合致
                    var lower = v.ToLowerInvariant();
                    if (!System.Linq.Enumerable.Any(vals, s => lower.Contains(s))) return false;
                }

                // exact
                foreach (var (col, vals) in spec.Exact)
                {
                    string? v = GetColumnValue(col, alarmid, evtArr, stateVals, alarmRow);
                    if (v is null) return false;
                    // The whole cell is compared ordinally, so an exact v1 of "3" matches a cell
                    // of 3 but not "03" or "3 ".
                    if (!System.Linq.Enumerable.Any(vals, s => string.Equals(v, s, StringComparison.Ordinal))) return false;
                }

                return true;
            }

            /// <summary>
            /// 列名を (alarmid, evt, stateVals, alarmRow) から解決する。
            /// 未対応の列 / 値が無い列は null を返す → 呼出側で「不合致」になる。
            /// </summary>
            private static string? GetColumnValue(
                string col,
                string alarmid,
                JArray evtArr,
                JArray stateVals,
                AlarmIdMessageStore.AlarmRow? alarmRow)
            {
                // Column names match case-sensitively; the state array is read as [state, v1, v2,
                // v3, dTime], and any position the array lacks yields null.
                switch (col)
                {
                    case "alarmid":
                    case "alarmid_props":
                        return alarmid;
                    case "time":
                        // Returns the token's text, for example "5000" for an integer time.
                        return evtArr.Count > 0 ? evtArr[0].ToString() : null;
                    case "state":
                        return stateVals.Count > 0 ? stateVals[0].ToString() : null;
                    case "v1":
                        return stateVals.Count > 1 ? stateVals[1].ToString() : null;
                    case "v2":
                        return stateVals.Count > 2 ? stateVals[2].ToString() : null;
                    case "v3":
                        return stateVals.Count > 3 ? stateVals[3].ToString() : null;
                    case "dTime":
                        return stateVals.Count > 4 ? stateVals[4].ToString() : null;
                    case "rTime":
                        // rTime = eTime - dTime。dTime(index 4) が欠損していると計算不可なので null
                        if (!TryGetLong(evtArr[0], out long etimeV)) return null;
                        if (stateVals.Count <= 4 || !TryGetLong(stateVals[4], out long dtime)) return null;
                        // A time of 5000 with a dTime of 1200 gives "3800"; a dTime that cannot be
                        // read as a number yields null.
                        return (etimeV - dtime).ToString();
                    case "msg":
                        // Null when no AlarmRow was found; if a row exists but the CSV had no such
                        // column, the value is an empty string, which fails any non-empty
                        // substring or exact value.
                        return alarmRow?.Msg;
                    case "description":
                        return alarmRow?.Description;
                    case "role":
                        return alarmRow?.Role;
                    default:
                        return null;
                }
            }

            /// <summary>
            /// FilterSpec に合致する alarmid を 1 ファイル分走査して件数を返す。
            /// 各 alarmid の先頭イベントのみを評価し、CountInFile と違い (alarmid, eventTime) の dedup は行わない。
            /// </summary>
            public static long CountAlarmInFile(
                string filePath,
                FilterSpec spec,
                AlarmIdMessageStore? msgs,
                int plausibleWindowYears = 10)
                => CountAlarmInFile(filePath, spec, msgs, CancellationToken.None, plausibleWindowYears);

            public static long CountAlarmInFile(
                string filePath,
                FilterSpec spec,
                AlarmIdMessageStore? msgs,
                CancellationToken ct,
                int plausibleWindowYears = 10)
            {
                if (!File.Exists(filePath)) return 0;
                long count = 0;
                try
                {
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    string? line;
                    while ((line = sr.ReadLine()) is not null)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        JObject root;
                        try { root = JObject.Parse(line); } catch { continue; }

                        foreach (var prop in root.Properties())
                        {
                            // Only the first event of each alarm id on a line is examined, so
                            // {"A":[[t1,[7]],[t2,[7]]]} adds at most 1 here where CountInFile
                            // could add 2.
                            if (prop.Value is not JArray evtList || evtList.Count == 0) continue;
                            // 単一イベント形式: evtList[0] が JArray
                            if (evtList[0] is not JArray evtArr || evtArr.Count < 2) continue;
                            if (evtArr[1] is not JArray stateVals || stateVals.Count < 1) continue;
                            if (!stateVals[0].ToString().Equals("7", StringComparison.Ordinal)) continue;
                            if (!TryGetLong(evtArr[0], out long eTime)) continue;
                            if (!IsPlausibleEpoch(eTime, plausibleWindowYears)) continue;

                            string alarmid = prop.Name;
                            AlarmIdMessageStore.AlarmRow? row = null;
                            msgs?.TryGet(alarmid, out row);

                            // With no dedup, the same alarm id repeated on several lines counts
                            // once per line that matches.
                            if (MatchEvent(alarmid, evtArr, stateVals, row, spec))
                                count++;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* ファイル読取失敗 (アーカイブ中・権限無し) はそれまでの件数を返す */ }
                return count;
            }

            /// <summary>
            /// Same conversion rules as FilterSpec.TryGetLong: integer read directly, float
            /// truncated, otherwise parsed from text.
            /// </summary>
            private static bool TryGetLong(JToken? tok, out long v)
            {
                v = 0L;
                if (tok is null) return false;
                if (tok.Type == JTokenType.Integer) { v = tok.Value<long>(); return true; }
                if (tok.Type == JTokenType.Float)   { v = (long)tok.Value<double>(); return true; }
                if (long.TryParse(tok.ToString(), out var parsed)) { v = parsed; return true; }
                return false;
            }
        }

        // ══════════════════════════════════════════════
        // AlarmIdMessageStore — alarmid → msg/description/role の lookup
        // ══════════════════════════════════════════════

        public sealed class AlarmIdMessageStore
        {
            /// <summary>
            /// Keys are ordinal, so alarm ids must equal the CSV names exactly, including case; the
            /// concurrent dictionary allows TryGet from several threads.
            /// </summary>
            private readonly ConcurrentDictionary<string, AlarmRow> _map
                = new(StringComparer.Ordinal);

            public bool TryGet(string alarmid, out AlarmRow? row)
                => _map.TryGetValue(alarmid, out row);

            public int Count => _map.Count;

            /// <summary>alarm_main.csv の生 CSV テキストからロードする。</summary>
            public void IngestCsv(string csv)
            {
                // Empty input, or a CSV without a name header, returns early and leaves the
                // current contents untouched.
                if (string.IsNullOrWhiteSpace(csv)) return;
                var rows = ParseCsv(csv);
                if (rows.Count == 0) return;

                var hdr = rows[0];
                // Header names are trimmed and compared case-insensitively; msg, description and
                // role are optional and fall back to empty strings.
                int iName  = IndexOf(hdr, "name");
                int iMsg   = IndexOf(hdr, "msg");
                int iDesc  = IndexOf(hdr, "description");
                int iRole  = IndexOf(hdr, "role");

                if (iName < 0) return; // 必須列がない CSV はスキップ

                // 「1 ロード = 1 スナップショット」にしたいので combine-then-swap。
                var combined = new ConcurrentDictionary<string, AlarmRow>(StringComparer.Ordinal);
                for (int ri = 1; ri < rows.Count; ri++)
                {
                    var r = rows[ri];
                    // Rows too short to hold a name are skipped; the name is trimmed, but the
                    // other cells are kept exactly as parsed.
                    if (r.Count <= iName) continue;
                    string nm = r[iName]?.Trim() ?? string.Empty;
                    if (string.IsNullOrEmpty(nm)) continue;
                    // A repeated name overwrites the earlier row, so the last occurrence in the
                    // CSV wins.
                    combined[nm] = new AlarmRow
                    {
                        Name        = nm,
                        Msg         = iMsg  >= 0 && r.Count > iMsg  ? r[iMsg]  : string.Empty,
                        Description = iDesc >= 0 && r.Count > iDesc ? r[iDesc] : string.Empty,
                        Role        = iRole >= 0 && r.Count > iRole ? r[iRole] : string.Empty,
                    };
                }

                // The new set replaces every previous entry, so ids missing from this CSV stop
                // resolving.
                _map.Clear();
                foreach (var kv in combined) _map[kv.Key] = kv.Value;
            }

            /// <summary>
            /// Returns the index of the first matching header cell, or -1 when none matches.
            /// </summary>
            private static int IndexOf(IList<string> hdr, string name)
            {
                for (int i = 0; i < hdr.Count; i++)
                {
                    if (string.Equals(hdr[i]?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Every property is required and init-only, so a row cannot change once it is built.
            /// </summary>
            public sealed class AlarmRow
            {
                public required string Name        { get; init; }
                public required string Msg         { get; init; }
                public required string Description { get; init; }
                public required string Role        { get; init; }
            }

            /// <summary>
            /// 簡易 CSV パーサ。
            /// クォートされたセル中の "" はエスケープされた " として読む。
            /// </summary>
            public static List<List<string>> ParseCsv(string csv)
            {
                var lines = new List<List<string>>();
                using var reader = new StringReader(csv);
                string? line;
                // Each physical line is parsed on its own, so a quoted cell never carries a line
                // break into the next row.
                while ((line = reader.ReadLine()) is not null)
                {
                    // Only blank lines before the first row are dropped; later blank lines become
                    // rows with one empty cell, which IngestCsv skips for lacking a name.
                    if (string.IsNullOrEmpty(line) && lines.Count == 0) continue;
                    lines.Add(ParseLine(line));
                }
                return lines;
            }

            private static List<string> ParseLine(string s)
            {
                var cells = new List<string>();
                if (s is null) return cells;
                int i = 0;
                int n = s.Length;
                // The loop runs up to i == n so that a trailing comma produces a final empty cell:
                // "a," gives ["a",""] and an empty line gives [""].
                while (i <= n)
                {
                    if (i == n) { cells.Add(string.Empty); break; }
                    if (s[i] == '"')
                    {
                        var sb = new StringBuilder();
                        i++;
                        while (i < n)
                        {
                            if (s[i] == '"')
                            {
                                // A doubled quote inside a quoted cell yields one quote character,
                                // so the text "a""b" inside quotes reads as a"b.
                                if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                                i++; break;
                            }
                            sb.Append(s[i]);
                            i++;
                        }
                        cells.Add(sb.ToString());
                        if (i < n && s[i] == ',') { i++; continue; }
                        // Text right after a closing quote that is not a comma starts a new cell,
                        // so "ab"cd,e gives ["ab","cd","e"]; an unclosed quote takes the rest of
                        // the line.
                        if (i < n) continue;
                        break;
                    }
                    // Unquoted cells run up to the next comma and are not trimmed.
                    int start = i;
                    while (i < n && s[i] != ',') i++;
                    cells.Add(s.Substring(start, i - start));
                    if (i < n && s[i] == ',') { i++; continue; }
                    break;
                }
                return cells;
            }
        }
    }
}
