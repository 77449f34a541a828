using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using Remocon.Core;

namespace Remocon.Net;

internal sealed partial class BonjourAdvertiser
{
    private const uint DNS_QUERY_REQUEST_VERSION1 = 1;

    /// <summary>
    /// この端末を名乗る依頼を出す。依頼が受け付けられなかったときは、確保したものを解放して null を返す。
    /// </summary>
    private Registration? Register(IPAddress? v4, IPAddress? v6)
    {
        var registration = new Registration { IPv4 = v4, IPv6 = v6 };
        var instanceName = Escape(DnsLabel.Truncate(HostIdentity.DisplayName)) + "." + RemoconProtocol.ServiceType + ".local";
        var hostName = Dns.GetHostName() + ".local";

        // DnsServiceConstructInstance reads the addresses through pointers, in network byte order.
        registration.Address = Copy(v4);
        registration.Address6 = Copy(v6);
        registration.SetTxt(
            ["hostID", "name", "platform", "version"],
            [HostIdentity.ID, DnsLabel.TxtValue("name", HostIdentity.DisplayName), RemoconProtocol.Platform,
                RemoconProtocol.Version.ToString(CultureInfo.InvariantCulture)]);

        registration.Instance = DnsServiceConstructInstance(instanceName, hostName,
            registration.Address, registration.Address6, (ushort)port, 0, 0, 4, registration.Keys, registration.Values);
        if (registration.Instance == 0)
        {
            Log.Write("Bonjour の名乗りを作れませんでした");
            registration.Free();
            return null;
        }

        lock (registrationsGate)
        {
            registration.Context = nextContext++;
            // Listed before the call, because the completion may arrive before it returns.
            registrations[registration.Context] = registration;
        }

        // The request must stay where it is until DnsServiceDeRegister, so it lives in unmanaged
        // memory that Free releases.
        registration.Request = Marshal.AllocHGlobal(Marshal.SizeOf<DNS_SERVICE_REGISTER_REQUEST>());
        Marshal.StructureToPtr(new DNS_SERVICE_REGISTER_REQUEST
        {
            Version = DNS_QUERY_REQUEST_VERSION1,
            InterfaceIndex = 0,
            pServiceInstance = registration.Instance,
            pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(callback),
            pQueryContext = registration.Context,
        }, registration.Request, false);
        registration.Cancel = Marshal.AllocHGlobal(Marshal.SizeOf<DnsServiceCancel>());
        Marshal.StructureToPtr(new DnsServiceCancel(), registration.Cancel, false);

        var status = DnsServiceRegister(registration.Request, registration.Cancel);
        if (status != DNS_REQUEST_PENDING)
        {
            Log.Write($"Bonjour の名乗りを出せませんでした: {status}");
            Forget(registration);
            registration.Free();
            return null;
        }
        return registration;
    }

    /// <summary>アドレスのバイトを、解放するまで動かないところに写す（無ければ 0）</summary>
    private static nint Copy(IPAddress? address)
    {
        if (address is null) return 0;
        var bytes = address.GetAddressBytes();
        var memory = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        return memory;
    }
}
