/*
 * Thin wrappers that convert strings to and from UTF-8 bytes.
 */
namespace Remocon.Core;

/// <summary>UTF-8 を文字列へ</summary>
public static class Utf8
{
    public static string Text(byte[] data) => System.Text.Encoding.UTF8.GetString(data);
    public static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);
}
