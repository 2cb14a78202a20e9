using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using VPNCommon;
using TunnelClient.DRANERIOClient;

namespace TunnelClient
{
    /// <summary>
    /// The tunnel agent: creates the parts, joins their callbacks, starts them and stops them in
    /// reverse order on Ctrl+C (SIGINT) or SIGTERM.
    /// </summary>
    public class Program
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        public ConfigurationManager ConfigurationManager { get; private set; }
        public TunnelClient TunnelClient { get; private set; }
        public TunnelConfigProviderImpl TunnelConfigProvider { get; private set; }
        public NetworkChangeNotifierImpl NetworkChangeNotifier { get; private set; }
        public DranerioClientHandler DranerioClientHandler { get; private set; }
        public EnrollmentProvider EnrollmentProvider { get; private set; }

        public void Start()
        {
            Configuration configuration = Configuration.GetInstance();
            Log.AlwaysLog("Tunnel agent starting, device {0}", configuration.GetDeviceUdid());

            ConfigurationManager = new ConfigurationManager();
            TunnelClient = new TunnelClient();
            TunnelConfigProvider = new TunnelConfigProviderImpl(TunnelClient, ConfigurationManager, configuration.DranerioServiceEnabled());
            ConfigurationManager.SetTunnelConfigProvider(TunnelConfigProvider);
            TunnelClient.SetTriggerSyncCallback(TunnelConfigProvider.StartConfigFetch);
            NetworkChangeNotifier = new NetworkChangeNotifierImpl(TunnelClient);
            TunnelClient.ForceNetworkChange = NetworkChangeNotifier.ForceNetworkChangeEvent;
            // A profile that only a start puts in place restarts the started client.
            ConfigurationManager.ForceNetworkChange = () =>
            {
                if (TunnelClient.ClientStarted)
                {
                    NetworkChangeNotifier.ForceNetworkChangeEvent();
                }
            };
            DranerioClientHandler = new DranerioClientHandler(ConfigurationManager, new HttpClientHandler());
            EnrollmentProvider = new EnrollmentProvider();
            // The client's parts and the notifier registered as handlers in their constructors, so
            // the profile reaches them all.
            if (configuration.UseLiteDb())
            {
                ConfigurationManager.OnLiteDbUpdate();
            }
            else
            {
                ConfigurationManager.UpdateConfigurationFromRegistryOnRegistryChanged(true);
            }

            TunnelConfigProvider.Init();
            // The notifier stops the client on a network change; its callback starts it again
            // where the client may connect (not on a trusted network).
            NetworkChangeNotifier.Init(() =>
            {
                if (NetworkChangeNotifier.IsReadyToConnect())
                {
                    TunnelClient.StartClient();
                }
            });
            DranerioClientHandler.Init();
            EnrollmentProvider.Init();
            TunnelClient.StartClient();
        }

        public void Stop()
        {
            Log.AlwaysLog("Tunnel agent stopping");
            EnrollmentProvider?.Quit();
            DranerioClientHandler?.Quit();
            NetworkChangeNotifier?.Quit();
            TunnelConfigProvider?.Quit();
            TunnelClient?.StopClient(true);
        }

        static void Main(string[] args)
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) }); stop.Set(); }) { IsBackground = true }.Start();

            Program agent = new Program();
            agent.Start();
            stop.WaitOne();
            agent.Stop();
            Environment.Exit(0);
        }
    }
}
