namespace Remocon;

/// <summary>アプリと係が書く記録（%LOCALAPPDATA%\Remocon\remocon.log）</summary>
internal static class Log
{
    private static readonly object Gate = new();

    /// <summary>settings.json・clients.bin・記録を置くところ</summary>
    public static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Remocon");

    private static string FilePath => Path.Combine(Directory, "remocon.log");

    public static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                var info = new FileInfo(FilePath);
                // Started anew past 512 KiB, like the service's log.
                if (info.Exists && info.Length > 512 * 1024)
                    info.Delete();
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 記録できなくても続ける
            }
        }
    }
}
