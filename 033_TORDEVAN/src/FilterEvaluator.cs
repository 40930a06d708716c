/*
 * Counts alarm events in a line-delimited JSON file in which each line maps an alarm id to an
 * array of events shaped [epochMs, [state, v1, v2, v3, dTime]], judged against a FilterSpec. Both
 * counting methods stream the file line by line. They keep only events whose state is "7" and
 * whose epoch falls inside the plausibility window, then pass each one to MatchEvent, which reads
 * column text through ReadColumn and applies the time range, substring and exact rules.
 * CountInFile counts each surviving event once per alarm id and epoch, while CountAlarmInFile
 * looks only at the first event of each key. Cancellation propagates, and any other failure ends
 * the scan with the count reached so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    // v1.16.0.4: 행 단위 필터(.fi3)의 스트리밍 평가기.
    //
    // ctlevt 파일을 행 단위로 스트리밍 평가한다.
    public static class FilterEvaluator
    {
        // v1.16.0.5: 비정상 epoch(시계 리셋 등) 행 제외 판정.
        // 허용 창: 오늘 ± windowYears년. 파싱 불가·창 밖이면 false(집계 제외).
        public static bool IsPlausibleEpoch(long epochMs, int windowYears)
        {
            // A window of zero or less disables the check, so every epoch, even a negative one, is
            // accepted.
            if (windowYears <= 0) return true; // 창 비활성
            try
            {
                // FromUnixTimeMilliseconds throws for values outside the DateTimeOffset range, and
                // the catch turns that into false. Only the UTC calendar day is kept, so time of
                // day does not move the bounds.
                var dt = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime.Date;
                var today = DateTime.UtcNow.Date;
                // Bounds are inclusive by day: with windowYears 10, the day exactly ten years
                // before today passes and the day before it fails.
                if (dt < today.AddYears(-windowYears)) return false;
                if (dt > today.AddYears(windowYears)) return false;
                return true;
            }
            catch { return false; } // 범위 밖 epoch는 파싱 실패 -> 제외
        }

        //   cols       : 열 접두 → 허용 부분문자열(OR) AND 조합, ci-substr
        //   exact      : 열 접두 → 허용값(OR), 정확일치 (C# Dictionary는 생성자에서 Ordinal 지정됨)
        //   time range : epoch ms 범위 (tStart/tEnd)
        //
        // 열 접두: alarmid | alarmid_props | time | state | v1~v3 | dTime | rTime | msg | description | role
        //           (msg/description/role = AlarmID 기준 메시지 행)

        public static long CountInFile(string filePath, FilterSpec spec, AlarmIdMessageStore msgs, int plausibleWindowYears = 10)
        {
            // Same as the cancellable overload, using a token that never cancels.
            return CountInFile(filePath, spec, msgs, CancellationToken.None, plausibleWindowYears);
        }

        public static long CountInFile(string filePath, FilterSpec spec, AlarmIdMessageStore msgs, System.Threading.CancellationToken ct, int plausibleWindowYears = 10)
        {
            // A missing file counts as zero rather than raising an error.
            if (!System.IO.File.Exists(filePath)) return 0;
            long total = 0;
            // The set lives for one call, so duplicates are removed across all lines of this file
            // but not across files. Ordinal comparison keeps alarm ids case-sensitive.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            try
            {
                // FileShare.ReadWrite: 기록 중인 파일도 열 수 있음
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Checked once per line; the resulting OperationCanceledException passes
                        // through the rethrow below instead of being swallowed.
                        ct.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        JObject obj;
                        // Lines that are not a JSON object are skipped without affecting the
                        // count.
                        try { obj = JObject.Parse(line); } catch { continue; }
                        foreach (var p in obj.Properties())
                        {
                            // Properties whose value is not an array are ignored; the property
                            // name serves as the alarm id.
                            if (!(p.Value is JArray evts)) continue;
                            var alarmid = p.Name;
                            AlarmIdMessageStore.AlarmRow arow = null;
                            // The message row is looked up once per alarm id. With no store or no
                            // entry, arow stays null, so any filter on msg, description or role
                            // rejects the event.
                            msgs?.TryGet(alarmid, out arow);

                            foreach (var evt in evts)
                            {
                                // Each event needs at least the time and the state array, which
                                // also guarantees that evtArr[0] exists for MatchEvent and
                                // ReadColumn.
                                if (!(evt is JArray evtArr) || evtArr.Count < 2) continue;

                                // [time, [state_name, v1, v2, v3, dTime]] — state='7'(발생) 필터
                                if (!(evtArr[1] is JArray stateVals) || stateVals.Count < 1) continue;
                                // ToString yields "7" for both the string "7" and the integer 7,
                                // so either encoding counts.
                                if (!stateVals[0].ToString().Equals("7")) continue;

                                // v1.16.0.5: epoch 플라우저빌리티 검사(시계 리셋 행 제외)
                                if (!TryReadLong(evtArr[0], out long epochMs0)) continue;
                                // Checked before deduplication, so an implausible event never
                                // occupies a key in seen.
                                if (!IsPlausibleEpoch(epochMs0, plausibleWindowYears)) continue;

                                // v1.16.0.5: 중복 행 제거 — 동일 알람ID·동일 epoch(ms) 1건만 카운트.
                                string dedupKey = alarmid + "-" + epochMs0;
                                // Example: two events for "A01" both at 1700000000000 produce the
                                // key "A01-1700000000000" twice. Add returns false the second
                                // time, so only the first is considered. The key is recorded
                                // before MatchEvent runs, so a duplicate is dropped whether or not
                                // the first copy matched.
                                if (!seen.Add(dedupKey)) continue;

                                // msg/description/role: AlarmID 기준 메시지 행에서 읽음
                                if (!MatchEvent(alarmid, evtArr, stateVals, arow, spec)) continue;

                                total++;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { /* swallow — 단일 파일 I/O 오류는 전체 실패로 번지지 않음 */ }
            // Because total is declared outside the try, a swallowed I/O error still returns the
            // events counted before it.
            return total;
        }

        public static bool MatchEvent(string alarmid, JArray evtArr, JArray stateVals, AlarmIdMessageStore.AlarmRow alarmRow, FilterSpec spec)
        {
            // Every rule must pass, and an empty spec skips all three blocks and matches. The
            // range is inclusive at both ends; an unreadable event time fails only when a bound is
            // set.
            if (spec.TimeRangeStart.HasValue || spec.TimeRangeEnd.HasValue)
            {
                if (!TryReadLong(evtArr[0], out long epochMs)) return false;
                if (spec.TimeRangeStart.HasValue && epochMs < spec.TimeRangeStart.Value) return false;
                if (spec.TimeRangeEnd.HasValue  && epochMs > spec.TimeRangeEnd.Value) return false;
            }
            // Columns combine with AND and the values of one column with OR. Example: cols
            // {"alarmid": ["01.", "02."]} and alarm id "AB01.3" give cellLower "ab01.3", which
            // contains "01.", so this column passes.
            foreach (var (col, allowed) in spec.ColsCiLower)
            {
                var cell = ReadColumn(col, alarmid, evtArr, stateVals, alarmRow);
                // A column that ReadColumn cannot supply, including an unknown column name, fails
                // the event rather than being ignored.
                if (cell == null) return false;
                var cellLower = cell.ToLowerInvariant();
                if (!allowed.Any(t => cellLower.Contains(t))) return false; // allowed는 이미 소문자 정규화
            }
            foreach (var (col, allowed) in spec.Exact)
            {
                var cell = ReadColumn(col, alarmid, evtArr, stateVals, alarmRow);
                if (cell == null) return false;
                // Exact values compare ordinally, so case and whitespace must match byte for byte.
                if (!allowed.Any(t => string.Equals(cell, t, StringComparison.Ordinal))) return false;
            }
            return true;
        }

        private static string ReadColumn(string col, string alarmid, JArray evtArr, JArray stateVals, AlarmIdMessageStore.AlarmRow alarmRow)
        {
            // Maps a filter column name to the event's text. Any missing piece yields null, which
            // MatchEvent treats as a non-match.
            switch (col)
            {
                case "alarmid":
                case "alarmid_props":
                    // Both names return the raw alarm id.
                    return alarmid;
                case "time":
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
                    if (!TryReadLong(evtArr[0], out long epoch)) return null;
                    if (stateVals.Count <= 4 || !TryReadLong(stateVals[4], out long dur)) return null;
                    // rTime is the event time minus dTime: for time 5000 and dTime 1200 it returns
                    // "3800". If either value fails TryReadLong, the result is null.
                    return (epoch - dur).ToString();
                case "msg":
                    // These three columns come from the alarm id's message row, not from the
                    // event.
                    return alarmRow?.Msg;
                case "description":
                    return alarmRow?.Description;
                case "role":
                    return alarmRow?.Role;
                default:
                    return null;
            }
        }

        // ctlevt 파일용 집계: 파일 1행 = {키 → [[epochMs, [state, ...]], ...]}.
        //   키별 첫 행만 해석하여 발생('7') 상태이고 필터에 맞으면 1건으로 카운트한다.
        public static long CountAlarmInFile(string filePath, FilterSpec spec, AlarmIdMessageStore msgs, int plausibleWindowYears = 10)
        {
            // Runs the cancellable overload with a token that never cancels.
            return CountAlarmInFile(filePath, spec, msgs, CancellationToken.None, plausibleWindowYears);
        }

        public static long CountAlarmInFile(string filePath, FilterSpec spec, AlarmIdMessageStore msgs, System.Threading.CancellationToken ct, int plausibleWindowYears = 10)
        {
            if (!System.IO.File.Exists(filePath)) return 0;
            long total = 0;
            try
            {
                // FileShare.ReadWrite: 기록 중인 파일도 열 수 있음
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        JObject obj;
                        try { obj = JObject.Parse(line); } catch { continue; }
                        foreach (var p in obj.Properties())
                        {
                            // Only the first row of each key is examined; later rows are ignored
                            // even when they carry state "7".
                            if (!(p.Value is JArray rows) || rows.Count == 0) continue;
                            if (!(rows[0] is JArray firstRow) || firstRow.Count < 2) continue;

                            // [epochMs, [state, ...]] — state='7'(발생) 필터
                            if (!(firstRow[1] is JArray stateVals) || stateVals.Count < 1) continue;
                            // The first row must itself be an occurrence, so a key whose first row
                            // has another state contributes nothing.
                            if (!stateVals[0].ToString().Equals("7")) continue;

                            if (!TryReadLong(firstRow[0], out long epochMs)) continue;
                            // There is no seen set here, so the same key appearing on several
                            // lines is counted once per line.
                            if (!IsPlausibleEpoch(epochMs, plausibleWindowYears)) continue;

                            AlarmIdMessageStore.AlarmRow arow = null;
                            msgs?.TryGet(p.Name, out arow);

                            if (!MatchEvent(p.Name, firstRow, stateVals, arow, spec)) continue;

                            // Adds at most one per key per line.
                            total++;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { /* swallow — 단일 파일 I/O 오류는 전체 실패로 번지지 않음 */ }
            return total;
        }

        // 정수·실수·문자열 순으로 long 변환 시도
        private static bool TryReadLong(JToken t, out long value)
        {
            // value stays 0 whenever false is returned.
            value = 0;
            if (t == null) return false;
            if (t.Type == JTokenType.Integer) { value = t.Value<long>(); return true; }
            // Floats are truncated toward zero, so 12.7 becomes 12.
            if (t.Type == JTokenType.Float) { value = (long)t.Value<double>(); return true; }
            // Any other token, such as the string "123", is tried through its ToString form.
            if (long.TryParse(t.ToString(), out var l)) { value = l; return true; }
            return false;
        }
    }
}
