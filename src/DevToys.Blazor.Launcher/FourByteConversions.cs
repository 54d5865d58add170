/*
 * Converts between a four-byte text form and the decimal value of those bytes read as a big-endian
 * unsigned 32-bit integer. StringToInteger parses bare printable ASCII or a quoted string with
 * escapes, and IntegerToString always writes a double-quoted string that ParseBytes reads back to
 * the same bytes.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace DevToys.Blazor.Launcher;

public static class FourByteConversions
{
    public static string StringToInteger(string input)
    {
        byte[] bytes = ParseBytes(input);
        return BinaryPrimitives.ReadUInt32BigEndian(bytes).ToString(CultureInfo.InvariantCulture);
    }

    public static string IntegerToString(string input)
    {
        // NumberStyles.None rejects signs, inner spaces and separators. Only surrounding
        // whitespace is trimmed.
        if (!uint.TryParse(input.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
            throw new FormatException("请输入 0 到 4294967295 之间的十进制整数；不支持负数、小数或超范围数值。");
        Span<byte> bytes = stackalloc byte[4];
        // Big-endian, so 1094861636 becomes bytes 65 66 67 68 and the output is "ABCD", while 0
        // becomes "\000\000\000\000".
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        var text = new StringBuilder("\"");
        foreach (byte item in bytes)
        {
            if (item is (byte)'"' or (byte)'\\') text.Append('\\').Append((char)item);
            else if (item is >= 32 and <= 126) text.Append((char)item);
            else text.Append('\\').Append(item.ToString("D3", CultureInfo.InvariantCulture));
        }
        return text.Append('"').ToString();
    }

    private static byte[] ParseBytes(string input)
    {
        // Either quote style opens a string, and it must be closed by the same character. The
        // other quote style is then an ordinary byte.
        bool quoted = input.Length > 0 && (input[0] is '"' or '\'');
        int start = quoted ? 1 : 0;
        var end = input.Length;
        if (quoted)
        {
            if (input.Length < 2 || input[^1] != input[0]) throw new FormatException("Lua 字节串必须使用成对的单引号或双引号。");
            end--;
        }

        var values = new List<byte>(4);
        for (var index = start; index < end; index++)
        {
            char c = input[index];
            if (quoted && c == '\\')
            {
                index++;
                if (index >= end) throw InvalidEscape();
                if (input[index] == '\\' || input[index] == input[0]) values.Add((byte)input[index]);
                else if (index + 2 < end && byte.TryParse(input.AsSpan(index, 3), NumberStyles.None, CultureInfo.InvariantCulture, out byte escaped))
                {
                    values.Add(escaped);
                    index += 2;
                }
                else throw InvalidEscape();
            }
            else
            {
                if (quoted && c == input[0]) throw new FormatException("字节串内的引号需要用反斜杠转义。");
                // Also applies unquoted, where escapes are not recognized and a backslash is a
                // literal byte.
                if (c is < ' ' or > '~') throw new FormatException("原文只接受可见 ASCII 字符；其他字节请在引号中使用三位十进制转义，例如 \\000。");
                values.Add((byte)c);
            }
            if (values.Count > 4) throw InvalidLength();
        }
        if (values.Count != 4) throw InvalidLength();
        return values.ToArray();
    }

    private static FormatException InvalidLength()
        => new("必须恰好包含 4 个字节；不会补零或截断。空格也占 1 个字节。");

    private static FormatException InvalidEscape()
        => new("仅支持转义引号、反斜杠，以及三位十进制字节转义（\\000 到 \\255）；不执行 Lua 代码。");
}
