/*
 * Discovers the instruments, waits for their flash headers to be read, then works out versions and
 * loads the firmware files of the instruments that are not current. Each LoaderUtility step
 * reports back through an event. The main thread therefore subscribes first, starts the step, and
 * blocks on a ManualResetEvent that the handler sets. The firmware folder comes from the first
 * command-line argument, and the config file and install directory come from the program's base
 * directory. Loading runs on a second thread while the main thread prints the total percent, then
 * the final state of each marked instrument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Waters;
using Waters.DALLENOR;

namespace Example
{
    /// <summary>
    /// Runs LoaderUtility as a caller does: finds the instruments, pairs each with its newest
    /// compatible firmware file from the folder given on the command line, and loads the ones
    /// that are not current.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            LoaderUtility.WDHCPDiscover();

            LoaderUtility lu = new LoaderUtility();
            lu.InstallDirectory = AppContext.BaseDirectory;
            lu.ConfigFileName = Path.Combine(AppContext.BaseDirectory, "LoaderConfig.xml");
            lu.FirmwareSearchPath = Path.GetFullPath(args[0]);

            bool discovered = true;
            ManualResetEvent headersRead = new ManualResetEvent(false);
            lu.DiscoveryFinished += delegate(object sender, LoaderUtility.DiscoveryEventArgs e)
            {
                // A null or "ERROR" discovery result also sets headersRead, so the wait below
                // returns instead of waiting for a header event.
                if (e.DiscoveryXml == null || e.DiscoveryXml == "ERROR")
                {
                    discovered = false;
                    headersRead.Set();
                }
            };
            lu.RetrieveInstrumentFlashHeadersFinished += delegate { headersRead.Set(); };
            lu.DetectAndProcessInstruments();
            headersRead.WaitOne();
            if (!discovered)
            {
                Console.WriteLine("Discovery failed: is WDHCP_LEASES set to a lease table?");
                return;
            }

            ManualResetEvent versionsDetermined = new ManualResetEvent(false);
            lu.DeturmineVersionsFinished += delegate { versionsDetermined.Set(); };
            lu.DeturmineVersions();
            versionsDetermined.WaitOne();

            List<LoaderUtility.InstrumentLoadingInfo> marked = new List<LoaderUtility.InstrumentLoadingInfo>();
            foreach (LoaderUtility.InstrumentLoadingInfo info in lu.LoadingInfos.Values)
            {
                // Prefers the header read during detection; otherwise it asks the loader, which
                // for ElleRel opens another HEADER connection.
                string version = info.InstrumentFlashHeader != null ? info.InstrumentFlashHeader.Version : info.ILoaderInfo.InstrumentVersion;
                Console.WriteLine(String.Format("{0,-10} {1,-4} runs {2,-5} file {3,-12} {4}", info.IPAddress,
                    info.WDHCPInstrumentInfo.InstrumentShortName, version, Path.GetFileName(info.SelectedFilePath),
                    info.IsCurrent ? "current" : "not current"));

                // Only instruments that are not current and have a file selected are loaded; the
                // list keeps them for the progress check and the final report.
                info.IsMarkedForUpdate = !info.IsCurrent && info.IsFilePathSelected;
                if (info.IsMarkedForUpdate)
                    marked.Add(info);
            }

            Thread loader = new Thread(new ThreadStart(lu.LoadFirmwares));
            loader.Start();
            // Each pass waits up to 500 ms for the thread and then sleeps 500 ms more. The loop
            // also goes on while any marked instrument is still Ready or Loading, even after the
            // thread has ended.
            while (!loader.Join(500) || marked.Exists(info => info.State == LoadingState.Ready || info.State == LoadingState.Loading))
            {
                Console.WriteLine(String.Format("Loading: {0}%", lu.TotalPercentComplete));
                Thread.Sleep(500);
            }

            foreach (LoaderUtility.InstrumentLoadingInfo info in marked)
                Console.WriteLine(String.Format("{0,-10} {1,-4} {2}", info.IPAddress, info.WDHCPInstrumentInfo.InstrumentShortName, info.State));
        }
    }
}
