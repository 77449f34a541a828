using System.Globalization;
using System.Text;

namespace Remocon.Core;

/// <summary>公開する名前を DNS の長さの制限に収める</summary>
/// <remarks>
/// RFC 6763 7.2 / DNS ラベルの長さ制限。
/// </remarks>
public static class DnsLabel
{
    /// <summary>DNS ラベル 1つの最大バイト数（RFC 1035）</summary>
    public const int MaxBytes = 63;

    /// <summary>TXT record の最大バイト数（RFC 1035 3.3.14）</summary>
    public const int MaxTxtBytes = 255;

    /// <summary>
    /// <paramref name="maxBytes"/> バイトを超えるとき、文字の途中で切らずに縮めて返す。
    /// 足りているときの値を変えない。
    /// </summary>
    public static string Truncate(string label, int maxBytes = MaxBytes)
    {
        // A label that already fits comes back unchanged, with no copy made.
        if (Encoding.UTF8.GetByteCount(label) <= maxBytes) return label;
        var builder = new StringBuilder();
        var bytes = 0;
        // Text elements keep surrogate pairs and combining sequences whole, so the cut never lands
        // inside a character.
        var enumerator = StringInfo.GetTextElementEnumerator(label);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            var count = Encoding.UTF8.GetByteCount(element);
            // The cut stops at the first element that would overflow. With a 5-byte budget, "abあい"
            // becomes "abあ" (1+1+3 bytes).
            if (bytes + count > maxBytes) break;
            builder.Append(element);
            bytes += count;
        }
        return builder.ToString();
    }

    /// <summary>TXT record の 1 行「key=value」を 255 バイト以内に収める</summary>
    public static string TxtValue(string key, string value) =>
        Truncate(value, MaxTxtBytes - Encoding.UTF8.GetByteCount(key) - 1);
}
