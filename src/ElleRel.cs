/*
 * Loads one instrument by streaming a firmware file to it over TCP. PrepareLoad checks that the
 * file's header reads and that the instrument answers, and sets the state to Error, Offline or
 * Ready. Start sends the whole file after a LOAD command that carries its length, raising
 * PercentChanged after each chunk. It then reads the instrument's answer line, and only "OK" ends
 * in Finished. Stop only sets a flag that Start checks before each chunk. SetState raises
 * StateChanged only when the state actually changes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Waters;

namespace Waters.DALLENOR
{
    /// <summary>
    /// The default loader for one instrument: LoaderUtility registers it by name and creates it
    /// for every instrument whose short name the config maps to no other loader type.
    /// </summary>
    public class ElleRel : ILoaderBase
    {
        /// <summary>
        /// A 3044-byte file goes out as 1024, 1024 and 996 bytes, giving percents of 33, 67 and
        /// 100.
        /// </summary>
        private const int ChunkSize = 1024;

        private string _IPAddress = String.Empty;
        private string _FilePath = String.Empty;
        private LoadingState _State = LoadingState.Detected;
        private int _PercentComplete = 0;
        /// <summary>
        /// Volatile so that the sending loop sees a Stop made from another thread.
        /// </summary>
        private volatile bool _StopRequested = false;

        public event EventHandler StateChanged;
        public event EventHandler PercentChanged;

        public string IPAddress
        {
            get { return _IPAddress; }
            set { _IPAddress = value; }
        }

        public string FilePath
        {
            get { return _FilePath; }
            set { _FilePath = value; }
        }

        public string FileVersion
        {
            get
            {
                // Reads the header from disk again on every get and gives an empty string if the
                // file cannot be read.
                FlashHeader header = FlashHeader.Create(_FilePath);
                if (header == null)
                    return String.Empty;
                return header.Version;
            }
        }

        public string InstrumentVersion
        {
            // Opens a new HEADER connection on each read and throws if the instrument does not
            // answer.
            get { return new InstrumentCommunications().GetFlashHeader(_IPAddress).Version; }
        }

        public bool Online
        {
            get
            {
                try
                {
                    // Any exception, from connecting through parsing, is logged and counts as
                    // offline.
                    new InstrumentCommunications().GetFlashHeader(_IPAddress);
                    return true;
                }
                catch (Exception ex)
                {
                    AutoLogger.ErrorLog(ex, String.Format("ElleRel.Online(ipaddress={0})", _IPAddress));
                    return false;
                }
            }
        }

        public LoadingState State
        {
            get { return _State; }
        }

        public int PercentComplete
        {
            get { return _PercentComplete; }
        }

        public bool PrepareLoad()
        {
            // The file is checked first, so an unreadable file gives Error even when the
            // instrument is also unreachable.
            if (FlashHeader.Create(_FilePath) == null)
                SetState(LoadingState.Error);
            else if (!Online)
                SetState(LoadingState.Offline);
            else
                SetState(LoadingState.Ready);

            return _State == LoadingState.Ready;
        }

        public void Start()
        {
            try
            {
                // Resets the flag and percent so a second Start on the same loader begins fresh.
                _StopRequested = false;
                _PercentComplete = 0;
                SetState(LoadingState.Loading);

                // The whole file, header included, is sent, and its length goes in the command
                // line so the instrument knows how many bytes to take.
                byte[] image = File.ReadAllBytes(_FilePath);
                using (TcpClient client = InstrumentCommunications.Connect(_IPAddress, String.Format("LOAD {0}", image.Length)))
                {
                    NetworkStream stream = client.GetStream();
                    int sent = 0;
                    while (sent < image.Length)
                    {
                        // Closing the connection before the last byte leaves the instrument on
                        // its old image.
                        if (_StopRequested)
                        {
                            SetState(LoadingState.Error);
                            return;
                        }
                        int count = Math.Min(ChunkSize, image.Length - sent);
                        stream.Write(image, sent, count);
                        sent += count;

                        // The 100L keeps the product in long: in int, 100 * sent would overflow
                        // once sent passes 21,474,836 bytes.
                        _PercentComplete = (int)(100L * sent / image.Length);
                        // Handlers run on the sending thread between chunks, so a Stop called from
                        // one takes effect before the next chunk.
                        if (PercentChanged != null)
                            PercentChanged(this, EventArgs.Empty);
                    }

                    // The wait is bounded by the receive timeout set in Connect; any answer other
                    // than "OK", including null when the connection closes, ends in Error.
                    if (InstrumentCommunications.ReadAnswer(client) == "OK")
                        SetState(LoadingState.Finished);
                    else
                        SetState(LoadingState.Error);
                }
            }
            catch (Exception ex)
            {
                // Connection, write, file and timeout errors all land here and end in Error.
                AutoLogger.ErrorLog(ex, String.Format("ElleRel.Start(ipaddress={0})", _IPAddress));
                SetState(LoadingState.Error);
            }
        }

        public void Stop()
        {
            _StopRequested = true;
        }

        private void SetState(LoadingState state)
        {
            // Repeated states raise no event.
            if (_State == state)
                return;

            _State = state;
            if (StateChanged != null)
                StateChanged(this, EventArgs.Empty);
        }
    }
}
