/*
 * Runs one of three commands chosen by the first argument: a remoting server that publishes
 * WordService, a client that calls it once per word, or a TLS handshake check against a
 * certificate store. Server and client take their channel setup from config files next to the
 * executable, so the sinks in use are the ones those files name. WordService returns a plain
 * string, a DataPacket and a SerializationBase result, one of each kind the channel carries
 * differently.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Xml;

using Codice.Channels;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Example
{
    // the host's part: channels and their sinks come from server.config and client.config
    class Program
    {
        /// <summary>
        /// Any other argument shape, such as "tls" without its store or "server" without a port,
        /// falls through to the usage text and exit code 1.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "server")
                return Server(args[1]);
            if (args.Length >= 2 && args[0] == "client")
                return Client(args);
            if (args.Length == 4 && args[0] == "tls")
                return Tls(args[1], int.Parse(args[2]), args[3]);

            Console.Error.WriteLine(
                "usage: Example server PORT | client URL WORD... | tls HOST PORT STORE");
            return 1;
        }

        static int Server(string port)
        {
            XmlDocument config = new XmlDocument();
            // Only the first channel element in document order gets the command-line port; any
            // other channel in the file keeps its own.
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.config"));
            ((XmlElement)config.SelectSingleNode("//channel")).SetAttribute("port", port);
            // RemotingConfiguration.Configure reads a file path, so the edited document is saved
            // to a temporary file and deleted once it has been read.
            string file = Path.GetTempFileName();
            config.Save(file);
            RemotingConfiguration.Configure(file, false);
            File.Delete(file);

            Console.WriteLine("listening on tcp://localhost:{0}/words", port);
            // Remoting serves calls on its own threads; the main thread blocks forever to keep the
            // process alive, so the return below is not reached.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static int Client(string[] args)
        {
            RemotingConfiguration.Configure(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.config"), false);
            WordService service = (WordService)Activator.GetObject(typeof(WordService), args[1]);

            for (int i = 2; i < args.Length; i++)
            {
                // A fresh context before each word lets Greet report whether a context reached the
                // server.
                CmCallContext.Set(new CmCallContext());
                try
                {
                    Console.WriteLine(service.Greet(args[i]));
                    Console.WriteLine("packet: " + Encoding.UTF8.GetString(
                        service.Pack(args[i]).GetBuffer()));
                    // For "alpha", Count builds WordCount(5), whose Letters travel as one Int32
                    // through WriteData and ReadData, so this prints "result: 5 letters".
                    Console.WriteLine("result: " + service.Count(args[i]).Letters + " letters");
                }
                catch (Exception e)
                {
                    // A failure, such as Greet rejecting an empty word, ends only this word's
                    // calls; the loop goes on with the next word.
                    Console.WriteLine("error: " + e.Message);
                }
            }
            return 0;
        }

        static int Tls(string host, int port, string store)
        {
            using (ReusableTcpClient client = new ReusableTcpClient(host, port))
            {
                try
                {
                    // Only the handshake matters, so the stream is disposed at once; a validator
                    // that refuses makes AuthenticateAsClient throw AuthenticationException.
                    client.GetSslStream(store).Dispose();
                    Console.WriteLine("certificate accepted");
                }
                catch (AuthenticationException)
                {
                    Console.WriteLine("certificate refused");
                }
            }
            return 0;
        }
    }

    public class WordService : MarshalByRefObject
    {
        public string Greet(string word)
        {
            if (word.Length == 0)
                throw new ArgumentException("the word is empty");
            return string.Format("hello {0}, your call context {1}", word,
                CmCallContext.Get() == null ? "did not arrive" : "arrived");
        }

        public DataPacket Pack(string word)
        {
            DataPacket packet = new DataPacket();
            packet.InitFromBuffer(Encoding.UTF8.GetBytes(word));
            return packet;
        }

        public WordCount Count(string word)
        {
            return new WordCount(word.Length);
        }
    }

    [Serializable]
    public class WordCount : SerializationBase
    {
        public WordCount(int letters)
        {
            Letters = letters;
        }

        protected WordCount(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected override void WriteData(BinaryWriter writer)
        {
            writer.Write(Letters);
        }

        protected override void ReadData(BinaryReader reader)
        {
            Letters = reader.ReadInt32();
        }

        public int Letters;
    }
}
