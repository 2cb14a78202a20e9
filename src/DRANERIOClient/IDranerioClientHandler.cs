namespace TunnelClient.DRANERIOClient {
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// IDranerioClientHandler Interface
    /// </summary>
    public interface IDranerioClientHandler {
        /// <summary>
        /// Initializes the block list and creates the timer which creates the
        /// log files and posts in customer server.
        /// </summary>
        void Init();

        /// <summary>
        /// Sends the post request.
        /// </summary>
        /// <returns>Return blocked logs from blocked list and formats them into JSON based on server types.</returns>
        Task<string> PostRequestAsync();

        /// <summary>
        /// Releases all the resources used by the blocklist.
        /// </summary>
        void Quit();
    }
}
