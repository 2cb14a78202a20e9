namespace TunnelClient
{
    using System;

    using VPNCommon;

    /// <summary>
    /// Runs the callback on a network change; ForceNetworkChangeEvent raises one on demand.
    /// </summary>
    public interface INetworkChangeNotifier
    {
        void Init(Action callback);

        void Quit();

        void ForceNetworkChangeEvent();

        /// <summary>
        /// add T-App provided trusted network for tunnel disconnect by network logic to exclude
        /// </summary>
        /// <param name="pc">profile config</param>
        void AddTrustedNetwork(ProfileConfiguration pc);

        bool IsReadyToConnect();
    }
}
