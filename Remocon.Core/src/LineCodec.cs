/*
 * Converts protocol messages to and from single-line UTF-8 JSON frames. Both Encode overloads
 * build the object through Write, which owns the stream and writer and appends the newline.
 * DecodeClient and DecodeServer go through Parse and RequireObject, then read each key with the
 * Require and Optional helpers. Those helpers share TryGet's rule that a JSON null and a missing
 * key are the same. Every decoding failure, whether malformed JSON, a wrong value kind, a missing
 * required key, or an unknown command or type, is reported as ProtocolFormatException, so callers
 * catch just that one type.
 */
namespace Remocon.Core;

using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// Thrown by every check in LineCodec's decoders. JsonException from the parser is also rewrapped
/// as this type, keeping the parser's message text.
/// </summary>
public sealed class ProtocolFormatException : Exception
{
    public ProtocolFormatException(string message) : base(message) { }
}

/// <summary>1行 = 1つのJSON。字下げしないので改行を含まない</summary>
public static class LineCodec
{
    /// <summary>
    /// Relaxed escaping writes Japanese names as they are. Newlines inside strings are still
    /// escaped, and Indented false keeps each message on one line.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };

    /// <summary>
    /// Command is written with ToString, which gives the enum member name, the same text
    /// DecodeClient compares against. Timer and Seq go out as JSON numbers, matching the numeric
    /// readers used on decode.
    /// </summary>
    public static byte[] Encode(ClientMessage message) => Write(w =>
    {
        // Keys are written in alphabetical order; keep that when adding fields. Null fields are
        // left out, not written as null.
        w.WriteStartObject();
        if (message.Challenge is { } challenge) w.WriteString("challenge", challenge);
        if (message.ClientID is { } clientID) w.WriteString("clientID", clientID);
        if (message.ClientKey is { } clientKey) w.WriteString("clientKey", clientKey);
        if (message.ClientName is { } clientName) w.WriteString("clientName", clientName);
        if (message.Code is { } code) w.WriteString("code", code);
        // Command and version are always present, because DecodeClient requires both.
        w.WriteString("command", message.Command.ToString());
        if (message.Proof is { } proof) w.WriteString("proof", proof);
        // The schedule is a nested object rather than a scalar, so the property name is written
        // here and WriteSchedule supplies the value.
        if (message.Schedule is { } schedule)
        {
            w.WritePropertyName("schedule");
            WriteSchedule(w, schedule);
        }

        if (message.Sealed is { } seal) w.WriteString("sealed", seal);
        if (message.Seq is { } seq) w.WriteNumber("seq", seq);
        if (message.Timer is { } timer) w.WriteNumber("timer", timer);
        w.WriteNumber("version", message.Version);
        w.WriteEndObject();
    });

    /// <summary>
    /// The concrete ServerMessage subtype picks which keys are written, and each branch writes the
    /// type tag that DecodeServer dispatches on. A message matching none of the cases is written as
    /// an empty object.
    /// </summary>
    public static byte[] Encode(ServerMessage message) => Write(w =>
    {
        w.WriteStartObject();
        switch (message)
        {
            case ServerMessage.State state:
                // A missing Extras encodes the same as an empty one.
                var extras = state.Extras ?? StateExtras.None;
                // Extras members are written flat, mixed in alphabetical order with the State
                // members. DecodeServer regroups them into a StateExtras by key name.
                if (extras.BluetoothAvailable is { } available)
                    w.WriteBoolean("bluetoothAvailable", available);
                if (state.BluetoothOn is { } bluetoothOn) w.WriteBoolean("bluetoothOn", bluetoothOn);
                if (state.DisplayOn is { } displayOn) w.WriteBoolean("displayOn", displayOn);
                if (state.HostID is { } hostID) w.WriteString("hostID", hostID);
                if (extras.LockDay is { } lockDay) w.WriteNumber("lockDay", lockDay);
                if (extras.LockEnd is { } lockEnd) w.WriteNumber("lockEnd", lockEnd);
                if (state.Locked is { } locked) w.WriteBoolean("locked", locked);
                if (state.Name is { } name) w.WriteString("name", name);
                if (state.Platform is { } platform) w.WriteString("platform", platform);
                if (extras.PowerOff is { } powerOff) w.WriteBoolean("powerOff", powerOff);
                if (state.Schedule is { } schedule)
                {
                    w.WritePropertyName("schedule");
                    WriteSchedule(w, schedule);
                }

                if (extras.ServerProof is { } serverProof) w.WriteString("serverProof", serverProof);
                if (state.Timer is { } timer) w.WriteNumber("timer", timer);
                if (extras.TimerCanceled is { } canceled) w.WriteNumber("timerCanceled", canceled);
                w.WriteString("type", "state");
                break;

            case ServerMessage.Paired paired:
                if (paired.HostID is { } pairHostID) w.WriteString("hostID", pairHostID);
                if (paired.Name is { } pairHostName) w.WriteString("name", pairHostName);
                // Platform is written without a null check because DecodeServer requires it for a
                // paired message, while hostID and name stay optional.
                w.WriteString("platform", paired.Platform);
                // A sealed pairing never also carries the plain token.
                if (paired.Sealed is { } pairSeal)
                    w.WriteString("sealed", pairSeal);
                else
                    w.WriteString("token", paired.Token);
                w.WriteString("type", "paired");
                break;

            case ServerMessage.Hello hello:
                // Nonce, hostID, name and platform are written unconditionally because
                // DecodeServer requires all four for hello. Only pairKey may be left out.
                w.WriteString("hostID", hello.HostID);
                w.WriteString("name", hello.Name);
                w.WriteString("nonce", hello.Nonce);
                if (hello.PairKey is { } pairKey) w.WriteString("pairKey", pairKey);
                w.WriteString("platform", hello.Platform);
                w.WriteString("type", "hello");
                break;

            case ServerMessage.Error error:
                if (error.HostID is { } errorHostID) w.WriteString("hostID", errorHostID);
                // Message is always written; it is the one key DecodeServer requires for an error.
                w.WriteString("message", error.Message);
                if (error.Name is { } errorName) w.WriteString("name", errorName);
                w.WriteString("type", "error");
                break;
        }

        w.WriteEndObject();
    });

    /// <summary>
    /// Produces an object with a days array holding one entry per element of Days, in order. Each
    /// entry is an end/start object or null for a day without a window. OptionalSchedule reads this
    /// exact shape back, so a two-element Days list of null and then a window with Start 60 and End
    /// 120 round-trips as two entries, the first null.
    /// </summary>
    private static void WriteSchedule(Utf8JsonWriter w, LockSchedule schedule)
    {
        w.WriteStartObject();
        w.WritePropertyName("days");
        w.WriteStartArray();
        foreach (var day in schedule.Days)
        {
            if (day is { } window)
            {
                w.WriteStartObject();
                w.WriteNumber("end", window.End);
                w.WriteNumber("start", window.Start);
                w.WriteEndObject();
            }
            else
            {
                w.WriteNullValue();
            }
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Each call uses a fresh MemoryStream, and ToArray copies its contents out. The returned array
    /// therefore belongs to the caller alone.
    /// </summary>
    private static byte[] Write(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the newline is added. Otherwise
        // the newline could land before buffered JSON.
        using (var w = new Utf8JsonWriter(stream, WriterOptions))
            body(w);
        // The trailing newline is the frame end that LineBuffer splits on.
        stream.WriteByte((byte)'\n');
        return stream.ToArray();
    }

    /// <summary>
    /// Only named properties are looked up, so keys the decoder does not know are ignored rather
    /// than rejected. Besides command and version, every field is optional and comes back as null
    /// when absent.
    /// </summary>
    public static ClientMessage DecodeClient(ReadOnlySpan<byte> line)
    {
        // The document is disposed when this method returns. Every value taken from it is already
        // a string or a number by then, so the returned message does not refer into it.
        using var document = Parse(line);
        var obj = RequireObject(document.RootElement);
        // Version is checked before command, so a line missing both reports the version.
        var version = RequireInt(obj, "version");
        var commandText = RequireString(obj, "command");
        // Only the exact, case-sensitive member name matches. Numbers or other casing are
        // rejected.
        RemoconCommand? command = Enum.GetValues<RemoconCommand>().Cast<RemoconCommand?>().FirstOrDefault(c => c.ToString() == commandText);
        if (command is not { } known) throw new ProtocolFormatException("知らない指示です");
        return new ClientMessage(
            Command: known,
            Schedule: OptionalSchedule(obj, "schedule"),
            Timer: OptionalLong(obj, "timer"),
            ClientID: OptionalString(obj, "clientID"),
            ClientName: OptionalString(obj, "clientName"),
            Code: OptionalString(obj, "code"),
            Version: version,
            Proof: OptionalString(obj, "proof"),
            Seq: OptionalInt(obj, "seq"),
            Challenge: OptionalString(obj, "challenge"),
            ClientKey: OptionalString(obj, "clientKey"),
            Sealed: OptionalString(obj, "sealed"));
    }

    /// <summary>
    /// Dispatches on the required type string; an unknown or missing type throws. Keys required
    /// inside each branch throw with their own name, for example a hello without nonce.
    /// </summary>
    public static ServerMessage DecodeServer(ReadOnlySpan<byte> line)
    {
        using var document = Parse(line);
        var obj = RequireObject(document.RootElement);
        return RequireString(obj, "type") switch
        {
            "state" => new ServerMessage.State(
                BluetoothOn: OptionalBool(obj, "bluetoothOn"),
                DisplayOn: OptionalBool(obj, "displayOn"),
                Locked: OptionalBool(obj, "locked"),
                Schedule: OptionalSchedule(obj, "schedule"),
                Timer: OptionalLong(obj, "timer"),
                Platform: OptionalString(obj, "platform"),
                HostID: OptionalString(obj, "hostID"),
                Name: OptionalString(obj, "name"),
                Extras: NullIfEmpty(new StateExtras(
                    PowerOff: OptionalBool(obj, "powerOff"),
                    BluetoothAvailable: OptionalBool(obj, "bluetoothAvailable"),
                    LockEnd: OptionalLong(obj, "lockEnd"),
                    LockDay: OptionalLong(obj, "lockDay") is { } day ? (int)day : null,
                    ServerProof: OptionalString(obj, "serverProof"),
                    TimerCanceled: OptionalLong(obj, "timerCanceled")))),
            "paired" => new ServerMessage.Paired(
                Token: OptionalString(obj, "token") ?? "",
                Platform: RequireString(obj, "platform"),
                HostID: OptionalString(obj, "hostID"),
                Name: OptionalString(obj, "name"),
                Sealed: OptionalString(obj, "sealed")),
            "hello" => new ServerMessage.Hello(
                Nonce: RequireString(obj, "nonce"),
                HostID: RequireString(obj, "hostID"),
                Name: RequireString(obj, "name"),
                Platform: RequireString(obj, "platform"),
                PairKey: OptionalString(obj, "pairKey")),
            "error" => new ServerMessage.Error(
                Message: RequireString(obj, "message"),
                HostID: OptionalString(obj, "hostID"),
                Name: OptionalString(obj, "name")),
            _ => throw new ProtocolFormatException("知らない種類です"),
        };
    }

    /// <summary>付け足しが一つも無いのは、付け足しの無かったころの送りものと同じ</summary>
    private static StateExtras? NullIfEmpty(StateExtras extras) => extras == StateExtras.None ? null : extras;

    /// <summary>
    /// The returned document is owned by the caller, which disposes it. ParseValue consumes a
    /// single JSON value from the reader, so the trailing newline left by Write does not disturb
    /// parsing.
    /// </summary>
    private static JsonDocument Parse(ReadOnlySpan<byte> line)
    {
        try
        {
            // Nesting deeper than 16 fails here and surfaces as ProtocolFormatException, like any
            // other JSON error.
            var reader = new Utf8JsonReader(line, new JsonReaderOptions { MaxDepth = 16 });
            return JsonDocument.ParseValue(ref reader);
        }
        catch (JsonException error)
        {
            throw new ProtocolFormatException(error.Message);
        }
    }

    /// <summary>
    /// Used both for the root value and for each non-null schedule day. A string, number or array
    /// in either place throws.
    /// </summary>
    private static JsonElement RequireObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new ProtocolFormatException("オブジェクトではありません");
        return element;
    }

    /// <summary>
    /// On failure, value is reset to default, so callers never act on the JSON null element that
    /// TryGetProperty may have returned.
    /// </summary>
    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        // An explicit JSON null counts the same as a missing key.
        if (obj.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null) return true;
        value = default;
        return false;
    }

    /// <summary>
    /// A key that is absent or null throws here with a missing message, while a present value of
    /// another kind throws earlier inside OptionalString with a type message.
    /// </summary>
    private static string RequireString(JsonElement obj, string name)
        => OptionalString(obj, name) ?? throw new ProtocolFormatException($"{name} がありません");

    private static int RequireInt(JsonElement obj, string name)
    {
        // Fractions, strings and values outside int range are all rejected.
        if (!TryGet(obj, name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw new ProtocolFormatException($"{name} が整数ではありません");
        return result;
    }

    /// <summary>
    /// Returns null only when the key is absent or null. An empty JSON string is returned as an
    /// empty string, not as null.
    /// </summary>
    private static string? OptionalString(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var value)) return null;
        // A present value of the wrong type throws rather than being read as missing.
        if (value.ValueKind != JsonValueKind.String) throw new ProtocolFormatException($"{name} が文字ではありません");
        return value.GetString();
    }

    private static bool? OptionalBool(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new ProtocolFormatException($"{name} が真偽ではありません"),
        };
    }

    /// <summary>
    /// Follows the same rules as RequireInt, except that absence gives null. For example,
    /// 2147483648 throws here but is accepted by OptionalLong.
    /// </summary>
    private static int? OptionalInt(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw new ProtocolFormatException($"{name} が整数ではありません");
        return result;
    }

    /// <summary>
    /// Accepts any integer that fits in 64 bits. Timer, lockEnd, lockDay and timerCanceled are all
    /// read through this method.
    /// </summary>
    private static long? OptionalLong(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
            throw new ProtocolFormatException($"{name} が整数ではありません");
        return result;
    }

    /// <summary>
    /// Accepts only an object whose days member is an array. A schedule given as a bare array, or
    /// with days missing or null, throws the schedule-shape error.
    /// </summary>
    private static LockSchedule? OptionalSchedule(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("days", out var days) || days.ValueKind != JsonValueKind.Array)
            throw new ProtocolFormatException("強制オフの時間の形がちがいます");
        // The number of days is not checked here; an empty array is accepted.
        var list = new List<LockWindow?>();
        // Each element must be null or an object. Any other kind, such as a number, makes
        // RequireObject throw.
        foreach (var day in days.EnumerateArray())
        {
            if (day.ValueKind == JsonValueKind.Null)
            {
                list.Add(null);
            }
            else
            {
                var window = RequireObject(day);
                // Start and end are required integers but are not range-checked or ordered here.
                list.Add(new LockWindow(RequireInt(window, "start"), RequireInt(window, "end")));
            }
        }

        // The list keeps the array's order and length, with nulls in place, mirroring what
        // WriteSchedule emits.
        return new LockSchedule(list);
    }
}
