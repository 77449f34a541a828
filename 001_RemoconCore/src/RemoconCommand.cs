namespace Remocon.Core;

/// <summary>
/// リモコンで運ぶ要求</summary>
public enum RemoconCommand { powerOn, powerOff, requestState, setLockSchedule, setTimer, cancelTimer, pair, confirmPair, unpair }

public static class RemoconProtocol {
    /// <summary>
    /// ServiceType uses the DNS-SD "_service._tcp" name form.
    /// </summary>
    public const string ServiceType = "_remocon._tcp";
    public const int Version = 13;
    public const string Platform = "windows";
}
