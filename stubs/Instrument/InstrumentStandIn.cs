// Stand-in for one lab instrument on the instrument network, which is not had here. It listens
// on an IP address and InstrumentCommunications' port and runs its firmware image from a file:
// HEADER answers the image's first 44 bytes, IDENTIFY <n> turns its identify light on for n
// seconds (it prints that) and LOAD <length> takes a new image, which replaces the file only
// when all of it arrives.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Waters;

namespace Instrument
{
    public class InstrumentStandIn : IDisposable
    {
        private TcpListener _Listener = null;
        private string _ImagePath = String.Empty;
        private TextWriter _Log = null;

        public InstrumentStandIn(string ipaddress, string imagePath, TextWriter log)
        {
            _Listener = new TcpListener(IPAddress.Parse(ipaddress), InstrumentCommunications.Port);
            _ImagePath = imagePath;
            _Log = TextWriter.Synchronized(log);
        }

        public static void Main(string[] args)
        {
            using (InstrumentStandIn instrument = new InstrumentStandIn(args[0], args[1], Console.Out))
            {
                instrument.Start();
                Console.WriteLine(String.Format("Instrument {0} runs {1}", args[0], args[1]));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _Listener.Start();
            Thread acceptThread = new Thread(new ThreadStart(Accept));
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Dispose()
        {
            _Listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Serve), client);
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(object o)
        {
            try
            {
                using (TcpClient client = (TcpClient)o)
                {
                    NetworkStream stream = client.GetStream();
                    string[] command = ReadLine(stream).Split(' ');
                    if (command[0] == "HEADER")
                    {
                        byte[] header = new byte[FlashHeader.Length];
                        using (FileStream image = File.OpenRead(_ImagePath))
                        {
                            image.ReadExactly(header, 0, header.Length);
                        }
                        stream.Write(header, 0, header.Length);
                    }
                    else if (command[0] == "IDENTIFY")
                    {
                        _Log.WriteLine(String.Format("Identify light on for {0} seconds", command[1]));
                        Answer(stream, "OK");
                    }
                    else if (command[0] == "LOAD")
                    {
                        byte[] image = new byte[Int32.Parse(command[1])];
                        stream.ReadExactly(image, 0, image.Length);
                        File.WriteAllBytes(_ImagePath, image);
                        _Log.WriteLine(String.Format("Loaded {0} bytes", image.Length));
                        Answer(stream, "OK");
                    }
                    else
                    {
                        Answer(stream, "ERROR");
                    }
                }
            }
            catch (Exception ex)
            {
                // A transfer cut short ends here too, before the image file is written.
                _Log.WriteLine(String.Format("Command failed: {0}", ex.Message));
            }
        }

        private static string ReadLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            int b = stream.ReadByte();
            while (b != -1 && b != '\n')
            {
                line.Append((char)b);
                b = stream.ReadByte();
            }
            return line.ToString();
        }

        private static void Answer(NetworkStream stream, string answer)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
