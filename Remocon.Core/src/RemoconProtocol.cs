/*
 * Shared constants: DNS-SD service type, protocol version number and platform name.
 */
namespace Remocon.Core;

public static class RemoconProtocol {
    public const string ServiceType = "_remocon._tcp";
    public const int Version = 13;
    public const string Platform = "windows";
}
