namespace Alrero.Offline.Host.Usb;

public sealed record UsbTrafficEntry(string Direction, byte Endpoint, int Requested, int Transferred, int Result, string Hex);
public sealed record UsbTrafficSnapshot(IReadOnlyList<UsbTrafficEntry> Entries, long Cursor, long Dropped);

/// <summary>A bounded ring of USB transfers; readers follow it with a cursor and learn how many entries they missed.</summary>
public sealed class UsbTrafficLog(bool enabled, bool showPayloads, int capacity = 512)
{
    private readonly UsbTrafficEntry[] _ring = new UsbTrafficEntry[capacity];
    private long _next, _cleared;
    private volatile bool _enabled = enabled;

    public void SetEnabled(bool value) => _enabled = value;

    public void Record(string direction, byte endpoint, ReadOnlySpan<byte> data, int requested, int result)
    {
        if (!_enabled) return;
        var entry = new UsbTrafficEntry(direction, endpoint, requested, data.Length, result, showPayloads ? Convert.ToHexString(data) : "");
        lock (_ring) _ring[_next++ % _ring.Length] = entry;
    }

    public UsbTrafficSnapshot Read(long cursor)
    {
        lock (_ring)
        {
            var from = Math.Max(cursor, _cleared);
            var oldest = Math.Max(from, _next - _ring.Length);
            var entries = new List<UsbTrafficEntry>();
            for (var i = oldest; i < _next; i++) entries.Add(_ring[i % _ring.Length]);
            return new(entries, _next, oldest - from);
        }
    }

    public void Clear()
    {
        // The sequence keeps counting so a reader's cursor stays valid; it just finds nothing older.
        lock (_ring) _cleared = _next;
    }
}
