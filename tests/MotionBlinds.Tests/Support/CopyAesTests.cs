/*
 * SOLNOTECCopy byte/text conversions and SOLNOTECAesEcb against the FIPS-197 appendix C.1 vector.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests.Support;

public class CopyAesTests
{
    static readonly byte[] Key = Convert.FromHexString("000102030405060708090a0b0c0d0e0f");
    static readonly byte[] Plain = Convert.FromHexString("00112233445566778899aabbccddeeff");
    /// <summary>
    /// Kept as lowercase hex to compare directly with Convert.ToHexStringLower.
    /// </summary>
    const string Cipher = "69c4e0d86a7b0430d8cdb78070b4c55a";

    [Fact]
    public void BytesAndString_RoundTripEveryByte()
    {
        var all = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();

        var text = SOLNOTECCopy.BytesToString(all);

        // Each byte maps to the char with the same code, so character i must equal i.
        Assert.True(text.Length == 256 && text.Select((c, i) => c == i).All(same => same));
        Assert.Equal(all, SOLNOTECCopy.StringToBytes(text));
        // Only the low byte of each char is kept: U+0141 becomes 0x41.
        Assert.Equal(new byte[] { 0x41, 0x41 }, SOLNOTECCopy.StringToBytes("A\u0141"));
        // Null input gives an empty result in both directions rather than null.
        Assert.Equal("", SOLNOTECCopy.BytesToString(null));
        Assert.Empty(SOLNOTECCopy.StringToBytes(null));
    }

    [Theory]
    [InlineData(false, "", "0fa2ff")]
    [InlineData(true, ":", "0F:A2:FF")]
    [InlineData(false, null, "0fa2ff")]
    public void ToHex(bool upper, string separator, string expected)
    {
        // A null separator behaves like an empty one.
        Assert.Equal(expected, SOLNOTECCopy.ToHex(new byte[] { 0x0F, 0xA2, 0xFF }, upper, separator));
    }

    [Fact]
    public void ToHex_Range()
    {
        // Offset 1 and count 2 take only the bytes 0xA2 and 0xFF.
        Assert.Equal("a2-ff", SOLNOTECCopy.ToHex(new byte[] { 0x0F, 0xA2, 0xFF, 0x00 }, 1, 2, false, "-"));
    }

    [Theory]
    [InlineData("0F02", "0f02")]
    [InlineData(" a2ff\r\n", "a2ff")]
    [InlineData("", "")]
    [InlineData(null, "")]
    [InlineData("F02", null)]
    [InlineData("0G", null)]
    [InlineData("+1", null)]
    [InlineData("a 1b", null)]
    public void FromHex(string text, string expected)
    {
        var bytes = SOLNOTECCopy.FromHex(text);
        // Surrounding whitespace is trimmed; odd length, non-hex digits, signs and inner spaces
        // give null, while null or empty text gives an empty array.
        Assert.Equal(expected, bytes == null ? null : Convert.ToHexStringLower(bytes));
    }

    [Theory]
    [InlineData(@"\xAA\x01\x05\x00", "\u00AA\u0001\u0005\u0000")]
    [InlineData(@"\x0Ahi\x0a", "\nhi\n")]
    [InlineData(@"\xG1", @"\xG1")]
    [InlineData(@"ab\x4", @"ab\x4")]
    [InlineData(@"\\x41", @"\A")]
    [InlineData("", "")]
    [InlineData(null, "")]
    public void ToBinaryString(string input, string expected)
    {
        // A backslash-x escape with exactly two hex digits, in either case, becomes that char; an
        // incomplete or invalid escape is kept as written, and a backslash just before one is kept
        // without blocking it.
        Assert.Equal(expected, SOLNOTECCopy.ToBinaryString(input));
    }

    [Fact]
    public void AesEcb_Fips197Vector()
    {
        Assert.Equal(Cipher, Convert.ToHexStringLower(SOLNOTECAesEcb.encrypt(Key, Plain, false)));
        Assert.Equal(Plain, SOLNOTECAesEcb.decrypt(Key, Convert.FromHexString(Cipher), false));
        // The transform returned by encryptor works on its own and gives the same block.
        Assert.Equal(Cipher, Convert.ToHexStringLower(SOLNOTECAesEcb.encryptor(Key).TransformFinalBlock(Plain, 0, 16)));
    }

    [Fact]
    public void AesEcb_RangeAndPadding()
    {
        // One leading byte, then a full block, then 4 more bytes: 21 bytes in all.
        var framed = new byte[] { 0xEE }.Concat(Plain).Concat(Plain.Take(4)).ToArray();

        // Offset 1 and count 20 skip the leading byte; with padding on by default, 20 bytes round
        // up to 32.
        var padded = SOLNOTECAesEcb.encrypt(Key, framed, 1, 20);

        Assert.Equal(32, padded.Length);
        // ECB encrypts each block independently, so the first block matches the vector.
        Assert.Equal(Cipher, Convert.ToHexStringLower(padded, 0, 16));
        Assert.Equal(framed.Skip(1), SOLNOTECAesEcb.decrypt(Key, padded));
        // Decrypting only the first 16 bytes, without padding, returns the plain block.
        Assert.Equal(Plain, SOLNOTECAesEcb.decrypt(Key, new byte[] { 0 }.Concat(padded).ToArray(), 1, 16, false));
    }

    [Fact]
    public void AesEcb_RejectsBadKeyAndUnpaddedPartialBlock()
    {
        Assert.ThrowsAny<CryptographicException>(() => SOLNOTECAesEcb.encrypt(Key.Take(15).ToArray(), Plain));
        // 20 bytes are not a multiple of 16, so with padding off encryption is refused.
        Assert.ThrowsAny<CryptographicException>(() => SOLNOTECAesEcb.encrypt(Key, new byte[20], false));
    }
}
