/*
 * Converts between bytes and text for protocol framing. It covers a one-char-per-byte mapping in
 * both directions, hex formatting and parsing, and expansion of \xNN escapes written in text into
 * the byte values they name.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace SOLNOTEC.Support;

/// <summary>
/// SOLNOTECCopy is a utility class for converting byte arrays into text.
/// </summary>
public static class SOLNOTECCopy
{
	/// <returns>Non-null text equal to the bytes. NUL remains NUL.</returns>
	public static string BytesToString(byte[] data)
	{
		// Each byte becomes the char with the same code from 0 to 255, so no encoding is applied
		// and bytes above 127 survive. StringToBytes reverses it. Null gives an empty string.
		if (data == null) { return string.Empty; }

		var chars = new char[data.Length];
		for (int i = 0; i < data.Length; i++)
		{
			chars[i] = (char)data[i];
		}
		return new string(chars);
	}

	public static byte[] StringToBytes(string data)
	{
		if (data == null) { return new byte[0]; }

		var bytes = new byte[data.Length];
		for (int i = 0; i < data.Length; i++)
		{
			// Keeps only the low 8 bits of each char: 'A' becomes 0x41, and a char such as U+0141
			// also becomes 0x41.
			bytes[i] = (byte)data[i];
		}
		return bytes;
	}

    public static string ToHex(byte[] data, bool upper = false, string separator = "")
    {
        if (data == null) { return string.Empty; }
        return ToHex(data, 0, data.Length, upper, separator);
    }

    /// <summary>
    /// Formats bytes as hex. <paramref name="separator"/> is empty by default: e.g. "0F02".
    /// If <paramref name="upper"/> then A-F letters are uppercase.
    /// </summary>
    public static string ToHex(byte[] data, int offset, int count, bool upper = false, string separator = "")
    {
        if (data == null) { return string.Empty; }
        string fmt = upper ? "X2" : "x2";
        string sep = separator ?? string.Empty;

        // The capacity fits the result exactly. Example: {0x0F, 0xA2} with separator ":" gives
        // "0f:a2", or "0F:A2" when upper is true.
        var sb = new System.Text.StringBuilder(count * (2 + sep.Length));
        for (int i = 0; i < count; i++)
        {
            if (i > 0 && sep.Length > 0) { sb.Append(sep); }
            sb.Append(data[offset + i].ToString(fmt, CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Parses a hex string of even length ("0F02") into bytes. Returns null on odd length or non-hex characters.</summary>
    public static byte[] FromHex(string text)
    {
        text = (text ?? string.Empty).Trim();
        // Example: "0F02" gives {0x0F, 0x02}. "F02" is rejected for odd length, and an empty or
        // null string gives an empty array.
        if (text.Length % 2 != 0) { return null; }

        var bytes = new byte[text.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(text.Substring(i * 2, 2),
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
            {
                return null;
            }
        }
        return bytes;
    }

    // -------------------------------------------------------------------------
    // String escape conversion
    // -------------------------------------------------------------------------

    /// <summary>
    /// Converts a text string containing \xNN escape sequences into a binary string.
    /// Each \xNN is replaced with the character for that byte value (0x00-0xFF);
    /// all other characters are passed through unchanged.
    /// Returns an empty string when <paramref name="input"/> is null or empty.
    /// </summary>
    /// <example>
    /// ToBinaryString(@"\xAA\x01\x05\x00")  → "\xAA\x01\x05\x00"
    /// </example>
    public static string ToBinaryString(string input)
    {
        if (string.IsNullOrEmpty(input)) { return string.Empty; }
        return convertEscapes(input, strict: false);
    }

    /// <summary>
    /// Scans left to right; a \x followed by two hex digits becomes one char and all four chars are
    /// consumed. A malformed or truncated escape is copied as written when strict is false, and
    /// makes the whole result null when strict is true. Example: "\x0Ahi" gives a line feed
    /// followed by "hi", while "\xG1" stays "\xG1" in non-strict mode.
    /// </summary>
    internal static string convertEscapes(string text, bool strict)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == 'x')
            {
                // Checks that both digit positions exist before reading them.
                if (i + 3 < text.Length)
                {
                    int hi = hexVal(text[i + 2]);
                    int lo = hexVal(text[i + 3]);
                    if (hi >= 0 && lo >= 0)
                    {
                        sb.Append((char)((hi << 4) | lo));
                        i += 3;
                        continue;
                    }
                }
                if (strict) { return null; }
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the digit's value from 0 to 15 for either letter case, or -1 for anything else,
    /// which callers treat as not hex.
    /// </summary>
    internal static int hexVal(char c)
    {
        if (c >= '0' && c <= '9') { return c - '0'; }
        if (c >= 'a' && c <= 'f') { return c - 'a' + 10; }
        if (c >= 'A' && c <= 'F') { return c - 'A' + 10; }
        return -1;
    }
}
