/*
 * Mirrors the reply JSON shape Messages[].Payload.Command so that JsonConvert can deserialize it.
 */
namespace TunnelClient.DRANERIOClient
{
    public class DranerioResponseEntity
    {
        public MessageEntity[] Messages { get; set; }
    }

    public class MessageEntity
    {
        public PayloadEntity Payload { get; set; }
    }

    public class PayloadEntity
    {
        public string Command { get; set; }
    }
}
