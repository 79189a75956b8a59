/*
 * Parses Server-Sent Events text one line at a time. Field lines build up a pending event, and a
 * blank line dispatches it. LastEventId and RetryMilliseconds carry across events, while Reset
 * clears only the pending event.
 */
using System;
using System.Linq;
using System.Text;

namespace BeltaRen;

public sealed record SseEvent(string? Id, string Event, string Data);

public sealed class SseParser
{
    private readonly StringBuilder _data = new();
    private string? _eventType;
    private bool _hasData;

    public string? LastEventId { get; private set; }
    public int? RetryMilliseconds { get; private set; }

    public SseEvent? ProcessLine(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        if (line.Length == 0)
        {
            return Dispatch();
        }

        if (line[0] == ':')
        {
            // Comment - ignore
            return null;
        }

        // Split field and value
        string field;
        string value;
        // Only the first colon splits, so "data: a:b" gives value "a:b", and one leading space is
        // dropped.
        var colonIndex = line.IndexOf(':');
        if (colonIndex < 0)
        {
            field = line;
            value = "";
        }
        else
        {
            field = line.Substring(0, colonIndex);
            value = line.Substring(colonIndex + 1);
            if (value.Length > 0 && value[0] == ' ')
            {
                value = value.Substring(1);
            }
        }

        switch (field)
        {
            case "event":
                _eventType = value;
                break;
            case "data":
                // Data lines join with newlines, so "data: a" then "data: b" yields "a\nb".
                if (_hasData)
                {
                    _data.Append('\n');
                }
                _data.Append(value);
                _hasData = true;
                break;
            case "id":
                // An id containing NUL is ignored and keeps the previous id.
                if (!value.Contains('\0'))
                {
                    LastEventId = value;
                }
                break;
            case "retry":
                // Digits that overflow int fail TryParse and keep the prior value.
                if (value.Length > 0 && value.All(char.IsAsciiDigit))
                {
                    if (int.TryParse(value, out var ms))
                    {
                        RetryMilliseconds = ms;
                    }
                }
                break;
        }

        return null;
    }

    public void Reset()
    {
        _data.Clear();
        _hasData = false;
        _eventType = null;
    }

    private SseEvent? Dispatch()
    {
        // A blank line with no data drops any pending event type but emits nothing.
        if (!_hasData)
        {
            _eventType = null;
            return null;
        }

        var evt = new SseEvent(
            Id: LastEventId,
            Event: string.IsNullOrEmpty(_eventType) ? "message" : _eventType,
            Data: _data.ToString());

        Reset();
        return evt;
    }
}
