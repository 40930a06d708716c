using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace TORDEVAN;

/// <summary>
/// Real-time tag data cache and JSON serialization
/// </summary>
public static class Init
{
    private static Dictionary<string, TagData> _latestTagData = new();
    private static readonly object _latestTagDataLock = new();

    private static Dictionary<string, List<List<object>>> _tagsDataset = new();
    private static readonly object _tagsDatasetLocker = new();

    /// <summary>
    /// Updates the cache with new tag data
    /// </summary>
    /// <param name="data">Tag data to cache</param>
    public static void Update(TagData data)
    {
        TagData? old = null;
        if (data != null)
            lock (_latestTagDataLock)
            {
                // The chart lock is always taken inside the tag lock, the same order Read uses, so
                // the two paths do not wait on each other in opposite order.
                if (_latestTagData.TryGetValue(data.Name, out old))
                {
                    _latestTagData[data.Name] = data;
                    UpdateChartData(data);
                    return;
                }

                _latestTagData.Add(data.Name, data);
                UpdateChartData(data);
            }
    }


    private static void UpdateChartData(TagData data)
    {
        lock (_tagsDatasetLocker)
        {
            // Each tag keeps a single [timestamp, value] point: slot 0 is overwritten, so the list
            // never grows past one entry.
            if (_tagsDataset.TryGetValue(data.Name, out var old))
            {
                // K writes Z for UTC times, the offset for local times and nothing for unspecified
                // ones.
                var ts = data.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK");
                old[0] = new() { ts, data.Value };
                _tagsDataset[data.Name] = old;
                return;
            }

            var _timestamp = data.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK");
            var list = new List<List<object>> { new() { _timestamp, data.Value } };
            _tagsDataset.Add(data.Name, list);
        }
    }


    /// <summary>
    /// Reads tag data from cache for the specified tags and formats it as JSON.
    /// When n_payload=true, returns _tagsDataset format for charting.
    /// </summary>
    /// <param name="query">JSON object whose keys are the tags to retrieve.</param>
    /// <param name="prefix">Text to prepend to payload.</param>
    /// <param name="postfix">Text to append to payload.</param>
    /// <param name="n_payload">Return N payload data for initial chart data.</param>
    /// <returns>JSON formatted string of tag data.</returns>
    public static string? Read(string query, string prefix, string postfix, bool n_payload = false)
    {
        // Only the keys of the query object are used; its values are ignored.
        var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);
        string? result = null;
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(prefix)) sb.Append(prefix);

        foreach (var x in dict)
            lock (_latestTagDataLock)
            lock (_tagsDatasetLocker)
            {
                if (n_payload)
                {
                    var _dataP = new Dictionary<string, List<List<object>>>();
                    if (_tagsDataset.TryGetValue(x.Key, out var j)) _dataP.Add(x.Key, j);
                    // With n_payload, each found tag replaces result, so only the last matching
                    // tag in the query is returned, and prefix and postfix are not applied.
                    if (!_dataP.Any()) continue;
                    result = JsonConvert.SerializeObject(_dataP);
                    continue;
                }


                if (_latestTagData.TryGetValue(x.Key, out var data))
                {
                    var ins = new TagPayload(data);
                    string json = JsonConvert.SerializeObject(ins, new JsonSerializerSettings
                    {
                        DateFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK"
                    });
                    sb.Append(json).Append(", ");
                }
            }

        // Removes the comma of the last ", " separator but keeps its space; for example, "[{..},
        // {..}, " becomes "[{..}, {..} ".
        if (sb.Length > 1 && sb[sb.Length - 2] == ',')
            sb.Remove(sb.Length - 2, 1);
        if (!string.IsNullOrWhiteSpace(postfix)) sb.Append(postfix);
        // With n_payload the builder is discarded, and result stays null when no queried tag has
        // chart data.
        if (!n_payload) result = sb.ToString();
        return result;
    }
}
