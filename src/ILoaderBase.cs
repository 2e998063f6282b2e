using System;

namespace Waters
{
    /// <summary>
    /// A loader for one instrument: LoaderUtility creates one for each discovered instrument from
    /// the loader type the config maps its short name to.
    /// </summary>
    public interface ILoaderBase
    {
        string IPAddress { get; set; }
        string FilePath { get; set; }
        string FileVersion { get; }
        string InstrumentVersion { get; }
        bool Online { get; }
        LoadingState State { get; }
        int PercentComplete { get; }

        bool PrepareLoad();
        void Start();
        void Stop();

        event EventHandler StateChanged;
        event EventHandler PercentChanged;
    }
}
