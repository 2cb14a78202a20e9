/*
 * Contract for the application-side end of a connection; its read and resume callbacks are
 * supplied through write-only properties.
 */
namespace TunnelClient
{
    using System;
    using VPNCommon;

    public interface IAppConnection
    {
        Action<byte[]> OnRead { set; }

        Action OnResumDownStreamFlow { set; }

        int PendingPackets { get; }

        void SendToApp(byte[] data);

        void ReadFromApp();

        void Close();

        void ShutDown(FLOW_SHUTDOWN param);
    }
}
