/*
 * Tests the newline-delimited JSON codec. Messages are encoded with LineCodec.Encode, fed through
 * a LineBuffer in two chunks to mimic a stream that arrives in pieces, and decoded with
 * DecodeClient or DecodeServer, which must give records equal to the originals. Other tests check
 * that a sealed pairing reply drops its plain token, that malformed client lines raise
 * ProtocolFormatException, and how LineBuffer treats empty and overlong lines.
 */
using System.Text;
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>1行 1 JSON の送りもの</summary>
public class LineCodecTests
{
    /// <summary>
    /// Feeds the data to one LineBuffer as two appends split at byte index at, and collects the
    /// complete lines each append returns. A line cut partway must be held back and finished by the
    /// second append.
    /// </summary>
    private static List<byte[]> Split(byte[] data, int at)
    {
        var buffer = new LineBuffer();
        var lines = buffer.Append(data.AsSpan(0, at));
        lines.AddRange(buffer.Append(data.AsSpan(at)));
        return lines;
    }

    [Fact]
    public void ClientMessageCrossesTheLineInPieces()
    {
        var message = new ClientMessage(RemoconCommand.Schedule,
            new LockSchedule([new LockWindow(1320, 360), null]), Timer: 1700000000, ClientID: "a",
            ClientName: "なまえ", Proof: "p", Seq: 7, Challenge: "c");
        // Splitting at byte 10 cuts the encoded line mid-JSON. Assert.Single confirms the buffer
        // yields exactly one line, so Encode must end the message with its own line break.
        var line = Assert.Single(Split(LineCodec.Encode(message), 10));

        var decoded = LineCodec.DecodeClient(line);
        Assert.Equal(message, decoded);
    }

    [Fact]
    public void EachServerMessageKindRoundTrips()
    {
        ServerMessage[] messages =
        [
            new ServerMessage.State(true, false, true, LockSchedule.Empty, 5, "windows", "h", "PC",
                new StateExtras(PowerOff: true, BluetoothAvailable: true, LockEnd: 9, LockDay: 2, ServerProof: "s", TimerCanceled: 4)),
            new ServerMessage.State(null, null, null, null),
            new ServerMessage.Paired("", "windows", "h", "PC", "sealed"),
            new ServerMessage.Hello("n", "h", "PC", "windows", "key"),
            new ServerMessage.Error("だめ", "h", "PC"),
        ];
        // All five messages are joined into one byte stream and split at its midpoint, so the
        // decoder must still separate lines correctly when one is cut across the two appends.
        var bytes = messages.SelectMany(LineCodec.Encode).ToArray();
        var decoded = Split(bytes, bytes.Length / 2).Select(l => LineCodec.DecodeServer(l)).ToList();

        Assert.Equal(messages, decoded);
    }

    [Fact]
    public void SealedPairingNeverCarriesThePlainToken()
    {
        var text = Encoding.UTF8.GetString(LineCodec.Encode(new ServerMessage.Paired("secret", "windows", Sealed: "box")));
        Assert.DoesNotContain("secret", text);
        // The decoded Paired message comes back with an empty token rather than the plain one.
        Assert.Equal("", ((ServerMessage.Paired)LineCodec.DecodeServer(Encoding.UTF8.GetBytes(text))).Token);
    }

    /// <summary>
    /// Each line breaks one rule: a missing version, a lowercase command, a version given as a
    /// string, a fractional seq, a day window with no end, a JSON array instead of an object, and
    /// truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"command":"Off"}""")]
    [InlineData("""{"command":"off","version":13}""")]
    [InlineData("""{"command":"Off","version":"13"}""")]
    [InlineData("""{"command":"Off","version":13,"seq":1.5}""")]
    [InlineData("""{"command":"Schedule","version":13,"schedule":{"days":[{"start":1}]}}""")]
    [InlineData("""["Off"]""")]
    [InlineData("""{"command":""")]
    public void BadClientLinesThrow(string line) =>
        Assert.Throws<ProtocolFormatException>(() => LineCodec.DecodeClient(Encoding.UTF8.GetBytes(line)));

    [Fact]
    public void UnknownServerTypeThrows() =>
        Assert.Throws<ProtocolFormatException>(() => LineCodec.DecodeServer("""{"type":"other"}"""u8));

    [Fact]
    public void LineBufferDropsEmptyLinesAndOverlongRemainders()
    {
        var buffer = new LineBuffer();
        // From "a\n\nb\nc" only a and b come out. The empty line between them is dropped, and c,
        // which has no newline yet, stays held in the buffer.
        Assert.Equal(["a"u8.ToArray(), "b"u8.ToArray()], buffer.Append("a\n\nb\nc"u8));
        // An append longer than MaxLineLength with no newline returns nothing. The held c and
        // these bytes are both discarded, because "d\n" then comes out alone.
        Assert.Empty(buffer.Append(new byte[LineBuffer.MaxLineLength + 1]));
        Assert.Equal(["d"u8.ToArray()], buffer.Append("d\n"u8));
    }
}
