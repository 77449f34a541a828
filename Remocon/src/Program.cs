using System.ServiceProcess;
using Remocon.Service;

namespace Remocon;

/// <summary>Remocon.exe の入口。最初の引数で、何として動くかを選ぶ</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var first = args.Length > 0 ? args[0] : "";
        int? processId = args.Length > 1 && int.TryParse(args[1], out var id) ? id : null;
        switch (first)
        {
            case "install":
                return Installer.Install(processId);
            case "uninstall":
                return Installer.Uninstall(processId);
            case "service":
                // The service's binPath is "…Remocon.exe" service.
                ServiceBase.Run(new InputService());
                return 0;
            case RemoconGuard.Argument:
                if (processId is { } parent) return RemoconGuard.Run(parent);
                Log.Write("係: 見張る Remocon の番号がありません");
                return 2;
            default:
                // No argument, or "login" from the Run key: the tray app.
                return new App(login: first == "login").Run();
        }
    }
}
