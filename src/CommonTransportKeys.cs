namespace Codice.Channels
{
    // the transport header keys the sinks set and read
    public class CommonTransportKeys
    {
        public const string RequestUri =
            System.Runtime.Remoting.Channels.CommonTransportKeys.RequestUri;

        public const string ContentType = "Content-Type";
    }
}
