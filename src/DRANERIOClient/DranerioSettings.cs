namespace TunnelClient.DRANERIOClient
{
    public class DranerioSettings
    {
        public string Server { get; set; }

        public bool UseSsl { get; set; }

        public int Port { get; set; }

        public string ServerPostUrl
        {
            get
            {
                string scheme = this.UseSsl ? "https://" : "http://";
                return scheme + this.Server + ":" + this.Port.ToString() + "/dranerio";
            }
        }
    }
}
