/*
 * MotionProtocol: request building and reading, message ids, the access token and device classes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests.Devices;

/// <summary>
/// The tests call MotionProtocol's static members directly, so they need no bridge and no network;
/// only msgId depends on the clock.
/// </summary>
public class MotionProtocolTests
{
    /// <summary>
    /// Key and Token are each 16 single-byte characters, the length that isKey and accessToken
    /// require; below, Key's ASCII bytes also serve as a 16-byte AES key.
    /// </summary>
    const string Key = "74ae544c-d16e-4c";
    const string Token = "0123456789ABCDEF";

    [Fact]
    public void WriteDevice_BuildsCompactRequestThatParses()
    {
        // Reading targetPosition back with number gives 2, which shows that cStop reads as the
        // number 2.
        var data = new JObject { ["targetPosition"] = MotionProtocol.cStop };

        var text = MotionProtocol.writeDevice("abcdef012345", MotionProtocol.cBlind, "TOKEN", data);

        // The request must be compact JSON on a single line, with no line breaks inside it.
        Assert.DoesNotContain("\n", text);
        var o = MotionProtocol.parse(text);
        Assert.Equal("WriteDevice", MotionProtocol.text(o["msgType"]));
        Assert.Equal("abcdef012345", MotionProtocol.text(o["mac"]));
        Assert.Equal(MotionProtocol.cBlind, MotionProtocol.text(o["deviceType"]));
        Assert.Equal("TOKEN", MotionProtocol.text(o["AccessToken"]));
        Assert.Equal(2, MotionProtocol.number(o["data"]["targetPosition"]));
        // msgID holds only digits and has at least ten of them, which matches the ten-digit
        // yyMMddHHmm clock value used in the msgId test.
        Assert.Matches("^[0-9]{10,}$", MotionProtocol.text(o["msgID"]));
    }

    [Fact]
    public void ReadDeviceAndDeviceList_CarryTheirFields()
    {
        var read = MotionProtocol.parse(MotionProtocol.readDevice("m", MotionProtocol.cBridge1, "T"));
        var list = MotionProtocol.parse(MotionProtocol.getDeviceList());

        // The four fields are joined with "|" so that one assertion checks them all in order;
        // cBridge1 is sent as the deviceType "02000001".
        Assert.Equal("ReadDevice|m|02000001|T", string.Join("|", new[] { "msgType", "mac", "deviceType", "AccessToken" }.Select(k => (string)read[k])));
        // A ReadDevice request has no data member at all.
        Assert.Null(read["data"]);
        // GetDeviceList carries exactly two members, msgType and msgID, in that order.
        Assert.Equal(new[] { "msgType", "msgID" }, list.Properties().Select(p => p.Name));
        Assert.Equal("GetDeviceList", (string)list["msgType"]);
    }

    [Fact]
    public void MsgId_IsStrictlyIncreasingAcrossThreadsAndNotBehindTheClock()
    {
        // This is the current UTC minute as a yyMMddHHmm number; every id produced later must be
        // no smaller than it.
        var clock = long.Parse(DateTime.UtcNow.ToString("yyMMddHHmm", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        var perThread = new long[4][];

        // Four threads each take 500 ids at the same time, 2000 ids in all.
        Parallel.For(0, perThread.Length, t => perThread[t] = Enumerable.Range(0, 500).Select(_ => long.Parse(MotionProtocol.msgId())).ToArray());

        var all = perThread.SelectMany(ids => ids).ToArray();
        Assert.Equal(all.Length, all.Distinct().Count());
        // Within each thread, every id must be larger than the one before it, not just different
        // from it.
        Assert.All(perThread, ids => Assert.True(ids.Zip(ids.Skip(1)).All(p => p.Second > p.First)));
        Assert.True(all.Min() >= clock);
    }

    [Theory]
    [InlineData("{\"msgType\":\"Heartbeat\"}", true)]
    [InlineData("  \r\n{\"a\":1} ", true)]
    [InlineData("[{\"a\":1}]", false)]
    [InlineData("5", false)]
    [InlineData("\"{}\"", false)]
    [InlineData("{\"a\":", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Parse_AcceptsObjectsOnly(string text, bool isObject)
    {
        // parse returns null for anything other than a JSON object: an array, a number, a string
        // that holds braces, truncated text, empty text or null. Whitespace around an object is
        // accepted.
        Assert.Equal(isObject, MotionProtocol.parse(text) != null);
    }

    [Theory]
    [InlineData("7", 7)]
    [InlineData("-3", -3)]
    [InlineData("2.5", 2)]
    [InlineData("3.5", 4)]
    [InlineData("2.6", 3)]
    [InlineData("\"12\"", 12)]
    [InlineData("\" 12 \"", 12)]
    [InlineData("\"12.5\"", null)]
    [InlineData("\"abc\"", null)]
    [InlineData("true", null)]
    [InlineData("null", null)]
    public void Number_ReadsIntegersAndRoundsToEven(string json, int? expected)
    {
        // Floats are rounded half to even, so 2.5 becomes 2, 3.5 becomes 4 and 2.6 becomes 3. A
        // string that holds an integer is read even with spaces around it. A decimal string, other
        // text, a boolean or null gives null.
        Assert.Equal(expected, MotionProtocol.number(JToken.Parse(json)));
    }

    [Theory]
    [InlineData("\"abc\"", "abc")]
    [InlineData("5", "5")]
    [InlineData("false", "false")]
    [InlineData("{\"a\": [1, 2]}", "{\"a\":[1,2]}")]
    [InlineData("null", null)]
    public void Text_RendersAnyToken(string json, string expected)
    {
        // Strings come back unquoted and other values as compact JSON, so "{\"a\": [1, 2]}" loses
        // its spaces; a JSON null gives null.
        Assert.Equal(expected, MotionProtocol.text(JToken.Parse(json)));
    }

    [Theory]
    [InlineData(Key, true)]
    [InlineData("  " + Key + "\t", true)]
    [InlineData("74ae544c-d16e-4", false)]
    [InlineData("74ae544c-d16e-4cc", false)]
    [InlineData("74ae544c-d16e-4é", false)]
    [InlineData(null, false)]
    public void IsKey_Needs16SingleByteCharacters(string key, bool valid)
    {
        // The key is trimmed before it is checked, so spaces and a tab around it are accepted.
        // Fifteen or seventeen characters are refused, and so is sixteen when one of them (é) is
        // not a single byte.
        Assert.Equal(valid, MotionProtocol.isKey(key));
    }

    [Fact]
    public void AccessToken_IsTheTokenEncryptedWithTheKey()
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.ASCII.GetBytes(Key);
        // The expected value is built independently: AES in ECB mode with no padding over the 16
        // token bytes, which is exactly one block, written as 32 upper-case hex characters.
        var expected = Convert.ToHexString(aes.EncryptEcb(Encoding.ASCII.GetBytes(Token), PaddingMode.None));

        Assert.Equal(expected, MotionProtocol.accessToken(Token, Key));
        // The key is trimmed here in the same way isKey trims it.
        Assert.Equal(expected, MotionProtocol.accessToken(Token, " " + Key + " "));
    }

    [Theory]
    [InlineData(Token, "short")]
    [InlineData("0123456789ABCDE", Key)]
    [InlineData("0123456789ABCDEé", Key)]
    [InlineData(null, Key)]
    public void AccessToken_NullUnlessKeyAndToken16Bytes(string token, string key)
    {
        // The result is null for a short key, a 15-character token, a token with a non-ASCII
        // character, or a null token.
        Assert.Null(MotionProtocol.accessToken(token, key));
    }

    [Theory]
    [InlineData(MotionProtocol.cBridge1, true, false)]
    [InlineData(MotionProtocol.cBridge2, true, false)]
    [InlineData(MotionProtocol.cBlind, false, true)]
    [InlineData(MotionProtocol.cTopDownBottomUp, false, true)]
    [InlineData(MotionProtocol.cDoubleRoller, false, true)]
    [InlineData(MotionProtocol.cSunBlind, false, true)]
    [InlineData(MotionProtocol.cWiFiCurtain, false, true)]
    [InlineData(MotionProtocol.cWiFiBlind, false, true)]
    [InlineData(MotionProtocol.cWiFiGate, false, false)]
    [InlineData("2000001", false, false)]
    [InlineData(null, false, false)]
    public void BridgeOrMotor_ByExactDeviceType(string deviceType, bool bridge, bool motor)
    {
        // Device types must match exactly, so "2000001" without the leading zero of cBridge1 is
        // neither bridge nor motor. A bridge is never a motor, and cWiFiGate is neither.
        Assert.Equal(bridge, MotionProtocol.isBridge(deviceType));
        Assert.Equal(motor, MotionProtocol.isMotor(deviceType));
    }

    [Theory]
    [InlineData(1, "Roller")]
    [InlineData(12, "Curtain")]
    [InlineData(17, "TopBottom")]
    [InlineData(44, "ZebraF")]
    [InlineData(16, "Blind")]
    [InlineData(0, "Blind")]
    [InlineData(-1, "Blind")]
    public void TypeName_FallsBackToBlind(int type, string name)
    {
        // Types 16, 0 and -1 all give "Blind", the fallback name.
        Assert.Equal(name, MotionProtocol.typeName(type));
    }

    [Theory]
    [InlineData(12, MotionProtocol.cBlind, true, false, 180)]
    [InlineData(13, MotionProtocol.cBlind, true, false, 180)]
    [InlineData(14, MotionProtocol.cBlind, true, false, 180)]
    [InlineData(1, MotionProtocol.cWiFiCurtain, true, false, 180)]
    [InlineData(1, MotionProtocol.cBlind, false, false, 180)]
    [InlineData(2, MotionProtocol.cBlind, false, true, 180)]
    [InlineData(5, MotionProtocol.cBlind, false, true, 90)]
    [InlineData(60, MotionProtocol.cBlind, false, true, 180)]
    [InlineData(1, MotionProtocol.cWiFiBlind, false, true, 90)]
    public void CurtainTiltAndAngle(int type, string deviceType, bool curtain, bool tilt, int angle)
    {
        // Types 12 to 14, and any cWiFiCurtain, are curtains and have no tilt. Type 1 on cBlind
        // has neither curtain nor tilt. Type 5 and cWiFiBlind tilt up to 90 degrees; the other
        // cases give 180.
        Assert.Equal(curtain, MotionProtocol.isCurtain(type, deviceType));
        Assert.Equal(tilt, MotionProtocol.hasTilt(type, deviceType));
        Assert.Equal(angle, MotionProtocol.maxAngle(type, deviceType));
    }
}
