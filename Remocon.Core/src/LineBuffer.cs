/*
 * Splits an incoming byte stream at newline bytes and keeps the unfinished tail between calls, so
 * a line that arrives across several reads comes out whole.
 */
namespace Remocon.Core;

/// <summary>改行で区切り、半分だけ届いた分をためる</summary>
public sealed class LineBuffer
{
    public const int MaxLineLength = 64 * 1024;
    private readonly List<byte> pending = [];

    /// <summary>届いた分を足して、出来上がった行を返す</summary>
    public List<byte[]> Append(ReadOnlySpan<byte> data)
    {
        pending.AddRange(data);
        var lines = new List<byte[]>();
        while (true)
        {
            var newline = pending.IndexOf((byte)'\n');
            if (newline < 0) break;
            // Empty segments, such as two newlines in a row, are skipped, and the newline byte is
            // never kept in a line.
            if (newline > 0)
                lines.Add(pending.GetRange(0, newline).ToArray());

            pending.RemoveRange(0, newline + 1);
        }

        // A tail longer than this without a newline is dropped, so the buffer stays bounded.
        if (pending.Count > MaxLineLength)
            pending.Clear();
        return lines;
    }
}
