/*
 * Keeps non-secret settings in one JSON object file in the log directory: the lock schedule, a
 * timer deadline and its cancel time, a power-off flag, muted output IDs and a remembered
 * Bluetooth cut. Every save goes through Update, which re-reads the file, applies one change to
 * the root object and writes it back, so keys it does not touch survive. Read tells a missing or
 * corrupt file (empty but readable) apart from an I/O or access failure (unreadable), and Update
 * refuses to write while the file is unreadable. Only the Bluetooth flag is cached in memory, and
 * a value that could not be written is held as pending until a later write succeeds.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Remocon.Core;

namespace Remocon.Storage;

/// 設定であって、秘密ではない物（予定・予約・切断の記憶）。
/// 秘密（iPhone の登録）は `TokenStore`（DPAPI）
internal static class SettingsStore
{
    /// 読んだ Bluetooth 切断の記憶
    private static bool? bluetoothCutCache;

    /// 書けずに待っている Bluetooth 切断の記憶
    private static bool? pendingBluetoothCut;

    private static string FilePath => Path.Combine(Log.Directory, "settings.json");

    public static LockSchedule LoadSchedule()
    {
        // A missing key, a missing file and an unreadable file all give the empty schedule.
        if (Load()?["schedule"] is not { } node) return LockSchedule.Empty;
        try
        {
            // Wraps the stored node N as {"type":"state","schedule":N}, so the protocol decoder
            // parses it with the same rules it uses for a server message.
            var bytes = Utf8.Bytes($"{{\"type\":\"state\",\"schedule\":{node.ToJsonString()}}}");
            return (LineCodec.DecodeServer(bytes) as ServerMessage.State)?.Schedule ?? LockSchedule.Empty;
        }
        catch (ProtocolFormatException) { return LockSchedule.Empty; }
    }

    public static void SaveSchedule(LockSchedule schedule)
    {
        // Encodes through the same codec, with the other state fields null, so the saved JSON is
        // exactly what LoadSchedule can decode again.
        var encoded = Utf8.Text(LineCodec.Encode(new ServerMessage.State(null, null, null, schedule)));
        // DeepClone detaches the node from the parsed message, because a JsonNode that already has
        // a parent cannot be attached to the settings root.
        var scheduleNode = JsonNode.Parse(encoded)!["schedule"]!.DeepClone();
        Update(root => root["schedule"] = scheduleNode);
    }

    /// 残っている予約の締切（ms・壁時計）。無い・読めないなら null
    public static long? LoadTimer()
    {
        if (Load()?["timer"] is not JsonValue value) return null;
        // Zero, negative or non-integer values count as no timer.
        return value.TryGetValue<long>(out var fireAt) && fireAt > 0 ? fireAt : null;
    }

    /// Bluetooth を切った記憶。読めない間は、書けずに待っている値（無ければ false）
    public static bool LoadBluetoothCut()
    {
        // Once a read succeeds, the file is not read again until FlushBluetoothCut clears the
        // cache.
        if (bluetoothCutCache is { } cached) return cached;
        var root = Read(out var readable);
        // Unreadable results are not cached, so the next call tries the file again.
        if (!readable) return pendingBluetoothCut ?? false;
        // Only a stored JSON true counts as cut; a missing key or any other value gives false.
        var cut = root?["bluetoothCut"] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
        bluetoothCutCache = cut;
        return cut;
    }

    public static void SaveBluetoothCut(bool cut)
    {
        // Skips the write when the same value is already pending, or when nothing is pending and
        // the stored value already matches.
        if (pendingBluetoothCut == cut) return;
        if (pendingBluetoothCut is null && LoadBluetoothCut() == cut) return;
        WriteBluetoothCut(cut);
    }

    /// 書けなかったら、待っている値として残す
    private static void WriteBluetoothCut(bool cut)
    {
        if (Update(root =>
            {
                // false is stored by removing the key, which LoadBluetoothCut reads back as false.
                if (cut) root["bluetoothCut"] = true;
                else root.Remove("bluetoothCut");
            }))
        {
            // After a successful write the cache holds the written value and the pending value is
            // dropped.
            bluetoothCutCache = cut;
            pendingBluetoothCut = null;
            return;
        }
        // After a failed write the value waits here, and LoadBluetoothCut returns it while the
        // file stays unreadable.
        pendingBluetoothCut = cut;
    }

    /// 待っている値があり、設定が読めるようになっていれば書く
    public static void RetryPendingBluetoothCut()
    {
        if (pendingBluetoothCut is not { } cut) return;
        // quiet keeps repeated retries from logging each read failure.
        Read(out var readable, quiet: true);
        if (readable) WriteBluetoothCut(cut);
    }

    /// 待っている値を書く。無ければ、読んだ記憶を捨てる
    public static void FlushBluetoothCut()
    {
        if (pendingBluetoothCut is { } cut)
        {
            WriteBluetoothCut(cut);
            return;
        }
        // With nothing pending, dropping the cache makes the next LoadBluetoothCut read the file
        // again.
        bluetoothCutCache = null;
    }

    /// 予約を取り消した時刻（ms・壁時計）。無い・読めないなら null
    public static long? LoadTimerCanceled()
    {
        if (Load()?["timerCanceled"] is not JsonValue value) return null;
        return value.TryGetValue<long>(out var at) && at > 0 ? at : null;
    }

    public static void SaveTimerCanceled(long? at)
    {
        Update(root =>
        {
            // A null time removes the key, which LoadTimerCanceled reads back as null.
            if (at is { } value) root["timerCanceled"] = value;
            else root.Remove("timerCanceled");
        });
    }

    public static void SaveTimer(long? fireAt)
    {
        Update(root =>
        {
            // A null deadline removes the key, which LoadTimer reads back as null.
            if (fireAt is { } value) root["timer"] = value;
            else root.Remove("timer");
        });
    }

    public static bool LoadPowerOff() =>
        Load()?["powerOff"] is JsonValue value && value.TryGetValue<bool>(out var off) && off;

    public static void SavePowerOff(bool off)
    {
        Update(root => root["powerOff"] = off);
    }

    /// 音を消している出力の ID
    public static List<string> LoadMutedOutputs()
    {
        if (Load()?["mutedOutputs"] is not JsonArray array) return new();
        // OfType drops null entries from the array.
        return array.Select(n => n?.GetValue<string>()).OfType<string>().ToList();
    }

    /// 書けなかったら false
    public static bool SaveMutedOutputs(IReadOnlyCollection<string> ids)
    {
        return Update(root =>
        {
            // An empty set removes the key instead of storing an empty array.
            if (ids.Count == 0)
            {
                root.Remove("mutedOutputs");
                return;
            }
            root["mutedOutputs"] = new JsonArray(ids.Select<string, JsonNode?>(id => JsonValue.Create(id)).ToArray());
        });
    }

    private static JsonObject? Load() => Read(out _);

    /// 無い・壊れているなら null（読めた扱い）。読めないなら null で readable が false
    private static JsonObject? Read(out bool readable, bool quiet = false)
    {
        readable = true;
        try
        {
            // A file whose top level is not a JSON object also gives null.
            return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
        }
        catch (JsonException e)
        {
            // A corrupt file counts as readable, so the next Update replaces it with a fresh
            // object.
            Log.Write("設定が壊れていました（書き直します）: " + e.Message);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (!quiet) Log.Write("設定を読めませんでした: " + e.Message);
            // Only I/O and access failures mark the file unreadable, and then Update and the
            // Bluetooth flag logic keep their values back.
            readable = false;
            return null;
        }
    }

    /// 読めるようになるまで待つ。時間切れなら false
    public static bool WaitUntilReadable(TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        while (true)
        {
            Read(out var readable);
            if (readable) return true;
            if (DateTime.UtcNow - start >= timeout) return false;
            // Polls every 500 ms, and the timeout is checked only after a failed read, so at least
            // one read always happens.
            Thread.Sleep(500);
        }
    }

    public static bool IsReadable()
    {
        Read(out var readable);
        return readable;
    }

    public static void ClearPowerOff()
    {
        Update(root => root.Remove("powerOff"));
    }

    /// 読めないときは書かない（上書きで消さない）。書けなかったら false
    private static bool Update(Action<JsonObject> change)
    {
        // An unreadable file is left untouched, because writing a fresh root here would erase
        // every setting it holds.
        var root = Read(out var readable);
        if (!readable)
        {
            Log.Write("設定を読めないので、書くのをやめました");
            return false;
        }
        // A missing or corrupt file starts from an empty object.
        root ??= new JsonObject();
        change(root);
        try
        {
            Directory.CreateDirectory(Log.Directory);
            var temp = FilePath + ".tmp";
            // Writing a temp file and then moving it over the target leaves the old file in place
            // if the write fails.
            File.WriteAllText(temp, root.ToJsonString());
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("設定を書けませんでした: " + e.Message);
            return false;
        }
    }
}
