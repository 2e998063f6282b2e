/*
 * Each call opens its own TCP connection to the instrument's port and sends one ASCII command line
 * ending in a newline. GetFlashHeader then reads 44 raw bytes, while VisualIdentify and ElleRel's
 * load read a text answer line. Connect hands back an open client that the caller must dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Waters
{
    /// <summary>
    /// Talks to one instrument over TCP at its IP address: one text command line per connection,
    /// then the answer. An instrument that does not answer throws.
    /// </summary>
    public class InstrumentCommunications
    {
        public const int Port = 47810;
        /// <summary>
        /// In milliseconds; a read that waits longer throws.
        /// </summary>
        private const int AnswerTimeout = 10000;

        public FlashHeader GetFlashHeader(string ipaddress)
        {
            using (TcpClient client = Connect(ipaddress, "HEADER"))
            {
                byte[] header = new byte[FlashHeader.Length];
                client.GetStream().ReadExactly(header, 0, header.Length);
                return new FlashHeader(header);
            }
        }

        public bool VisualIdentify(string ipaddress, int seconds)
        {
            using (TcpClient client = Connect(ipaddress, String.Format("IDENTIFY {0}", seconds)))
            {
                return ReadAnswer(client) == "OK";
            }
        }

        internal static TcpClient Connect(string ipaddress, string command)
        {
            TcpClient client = new TcpClient();
            client.ReceiveTimeout = AnswerTimeout;
            // IPAddress.Parse accepts only a literal address, not a host name.
            client.Connect(IPAddress.Parse(ipaddress), Port);
            byte[] line = Encoding.ASCII.GetBytes(command + "\n");
            client.GetStream().Write(line, 0, line.Length);
            return client;
        }

        internal static string ReadAnswer(TcpClient client)
        {
            // The reader is not disposed, so the stream stays owned by the client. ReadLine reads
            // up to the newline and returns null if the connection closes first.
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            return reader.ReadLine();
        }
    }
}
