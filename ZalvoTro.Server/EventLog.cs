namespace ZalvoTro.Server;

/// <summary>
/// What happened on the server, for Config's event log: the newest entries in memory, and every
/// entry appended to a daily file in the log folder (none without a folder).
/// </summary>
public sealed class EventLog(string? folder, int capacity)
{
    public sealed record Entry(long Id, DateTime Time, string Category, string Text, string? EndpointId);

    private readonly LinkedList<Entry> _entries = new();
    private long _next = 1;

    public void Record(string category, string text, string? endpointId = null)
    {
        lock (_entries)
        {
            var entry = new Entry(_next++, DateTime.Now, category, text, endpointId);
            _entries.AddLast(entry);
            if (_entries.Count > capacity) _entries.RemoveFirst();
            if (folder is null) return;
            try
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, $"events-{entry.Time:yyyyMMdd}.log"),
                    $"{entry.Time:yyyy-MM-dd HH:mm:ss}\t{category}\t{endpointId}\t{text}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }

    /// <summary>The entries after <paramref name="after"/>, those containing <paramref name="text"/>, the newest <paramref name="limit"/>.</summary>
    public IReadOnlyList<Entry> Query(long after, string? text, int limit)
    {
        lock (_entries)
            return _entries.Where(e => e.Id > after && (string.IsNullOrEmpty(text)
                    || e.Text.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || e.Category.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .TakeLast(limit).ToList();
    }
}
