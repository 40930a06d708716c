using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    // v1.16.0.4: 행 단위 필터(.fi3) 사양.
    //
    //   fi3: { "cols": { "alarmid": ["01.", "02."] },              — 특정 열에 대한 부분문자열 필터링
    //          "exact": { "state": ["7"] },                        — 정확일치
    //          "tStart": 1750000000000, "tEnd": 1750999999999 }    — 이벤트 시간 범위 (epoch ms)
    //
    // 값 형식:
    //   cols    : 부분문자열(ci-substr, OR).
    //             AND/OR: 같은 열 배열 내 OR, 서로 다른 열은 AND
    //   exact   : 정확일치(OR, 완전히 같은 값)
    //   tStart/tEnd : epoch ms 범위. 둘 다 null이면 시간 규칙 미적용.

    public sealed class FilterSpec
    {
        // ci-substr 열(부분문자열, OR).
        // 키: alarmid | alarmid_props | v1 | v2 | v3 | dTime | rTime | time | state
        //     | msg | description | role
        public Dictionary<string, List<string>> ColsCi { get; } = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        private Dictionary<string, List<string>> _colsCiLower;

        /// <summary>
        /// The lowercased copy is built on first access and cached. Edits to ColsCi after that
        /// first read are not reflected.
        /// </summary>
        public Dictionary<string, List<string>> ColsCiLower
        {
            get
            {
                if (_colsCiLower == null)
                {
                    _colsCiLower = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                    foreach (var (col, lst) in ColsCi)
                        _colsCiLower[col] = lst.Select(t => t.ToLowerInvariant()).ToList();
                }
                return _colsCiLower;
            }
        }

        // 정확일치(바이트 동일, 대소문자·공백 그대로): alarmid 등 — OR
        public Dictionary<string, List<string>> Exact { get; } = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // epoch ms 범위. 포함(inclusive). null이면 해당 방향 규칙 미적용.
        public long? TimeRangeStart { get; set; }
        public long? TimeRangeEnd { get; set; }

        public bool IsEmpty()
        {
            // A column whose values were all empty is never stored, so it does not make the spec
            // non-empty.
            return ColsCi.Count == 0 && Exact.Count == 0 && !TimeRangeStart.HasValue && !TimeRangeEnd.HasValue;
        }

        public static FilterSpec FromJson(JObject obj)
        {
            var spec = new FilterSpec();
            if (obj == null) return spec;
            ReadColumnMap(obj["cols"] as JObject, spec.ColsCi);
            ReadColumnMap(obj["exact"] as JObject, spec.Exact);
            // Numeric strings are accepted here. A value that cannot be read leaves that bound
            // unset, so no rule applies in that direction.
            if (TryReadLong(obj["tStart"], out var ts)) spec.TimeRangeStart = ts;
            if (TryReadLong(obj["tEnd"], out var te)) spec.TimeRangeEnd = te;
            return spec;
        }

        private static void ReadColumnMap(JObject src, Dictionary<string, List<string>> dst)
        {
            if (src == null) return;
            foreach (var p in src.Properties())
            {
                if (!(p.Value is JArray arr)) continue;
                // Null and empty values are dropped. If no values remain, the column is omitted
                // and imposes no condition.
                var list = arr.Select(t => t?.ToString() ?? string.Empty).Where(t => !string.IsNullOrEmpty(t)).ToList();
                if (list.Count > 0) dst[p.Name] = list;
            }
        }

        // 정수·실수·문자열 순으로 long 변환 시도
        private static bool TryReadLong(JToken t, out long value)
        {
            value = 0;
            if (t == null) return false;
            if (t.Type == JTokenType.Integer) { value = t.Value<long>(); return true; }
            if (t.Type == JTokenType.Float) { value = (long)t.Value<double>(); return true; }
            if (long.TryParse(t.ToString(), out var l)) { value = l; return true; }
            return false;
        }

        // 캐시 키(fkey) 계산.
        // 항상 canonical JSON을 재구성한 뒤 serialize하므로 열 입력 순서·공백 차이와 무관함.
        public string Hash()
        {
            var s = ToCanonicalJson();
            // The key is the first 8 of the 32 SHA-256 bytes, giving 16 hex characters. Specs with
            // equal canonical JSON always get equal keys.
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s));
            var sb = new System.Text.StringBuilder(16);
            for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2")); // 앞 8바이트
            return sb.ToString();
        }

        private string ToCanonicalJson()
        {
            var root = new JObject();
            EmitMap(root, "cols", ColsCi);
            EmitMap(root, "exact", Exact);
            if (TimeRangeStart.HasValue) root["tStart"] = TimeRangeStart.Value;
            if (TimeRangeEnd.HasValue) root["tEnd"] = TimeRangeEnd.Value;
            return root.ToString(Formatting.None);
        }

        // 열 이름 ordinal 정렬, 각 열 값 배열 원래 순서 유지.
        private static void EmitMap(JObject root, string key, Dictionary<string, List<string>> map)
        {
            if (map.Count == 0) return;
            var sub = new JObject();
            foreach (var k in map.Keys.OrderBy(x => x, StringComparer.Ordinal))
                sub[k] = new JArray(map[k].Cast<object>().ToArray());
            root[key] = sub;
        }
    }
}
