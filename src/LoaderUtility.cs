using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Threading;
using System.ServiceProcess;
using System.Net;

using WDHCPServerSvcLib;
using Waters;

namespace Waters.DALLENOR
{
    /// <summary>
    /// Static members (the discovery scan, its XML result and the option flags) are shared by every
    /// instance and by the nested InstrumentLoadingInfo. The config lookups, file lists and
    /// per-instrument entries belong to one instance.
    /// </summary>
    public class LoaderUtility
    {
        /// <summary>
        /// Assigned on the scan thread before GetFullInstrumentList runs, so a non-null value alone
        /// does not mean the scan has finished; ixroVikDiscover therefore also waits for
        /// _DiscoveryXml.
        /// </summary>
        private static EthernetScanClass esc = null;

        /// <summary>
        /// Returns at once: the scan runs on a pool thread and its outcome is only visible later
        /// through DiscoveryXml. It has to run before or alongside DetectAndProcessInstruments,
        /// whose discovery step waits at most 30 seconds for this result.
        /// </summary>
        public static void WDHCPDiscover()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(WDHCPworkerThread));
        }

        public static bool ServiceMode
        {
            get { return _ServiceMode; }
            set { _ServiceMode = value; }
        }

        /// <summary>
        /// When true, SelectFilePath skips both the loader's file-version check and the header ID
        /// checks and simply points the loader at the chosen file.
        /// </summary>
        public static bool OverrideValidation
        {
            get { return _OverrideValidation; }
            set { _OverrideValidation = value; }
        }

        /// <summary>
        /// Read by LoadFirmwares. When true (the default), a selected file on a different drive
        /// root from FirmwareSearchPath is copied into that folder before loading.
        /// </summary>
        public static bool CopySFTtoDefaultDirectory
        {
            get { return _CopySFTtoDefaultDirectory; }
            set { _CopySFTtoDefaultDirectory = value; }
        }

        /// <summary>
        /// When true, deturmineILIVersions ignores the config's DefaultFileName entries and picks
        /// candidates only from the scanned .sft headers.
        /// </summary>
        public static bool DisableSFTConfigOverrides
        {
            get { return _DisableSFTConfigOverrides; }
            set { _DisableSFTConfigOverrides = value; }
        }
        
        /// <summary>
        /// Empty until the scan ends, then either the scan's XML or the text "ERROR" set by the
        /// worker's catch block.
        /// </summary>
        public static string DiscoveryXml
        {
            get { return _DiscoveryXml; }
        }

        /// <summary>
        /// Runs on a pool thread queued by WDHCPDiscover; its only output is the shared esc and
        /// _DiscoveryXml fields.
        /// </summary>
        private static void WDHCPworkerThread(object o)
        {
            try
            {
                // The raised priority is put back to Normal in the finally block because the pool
                // thread is reused for other work after this method returns.
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                
                esc = new WDHCPServerSvcLib.EthernetScanClass();
                // The XML is written to a static field that ixroVikDiscover polls. No lock is
                // taken.
                _DiscoveryXml = esc.GetFullInstrumentList();
            }
            catch (Exception ex)
            {
                AutoLogger.ErrorLog(ex, "WDHCPworkerThread");
                // The "ERROR" marker lets ixroVikDiscover stop waiting at once and report the
                // failure, instead of polling until its 30-second timeout.
                _DiscoveryXml = "ERROR";
            }
            finally
            {
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }

        }

        /// <summary>
        /// Looks the address up in the local ARP cache by running arp -a and returns the first
        /// dash-separated MAC found after it. Every failure (an unparsable address, no entry, no
        /// match, or any exception) yields an empty string, never null.
        /// </summary>
        public static string GetMACAddress(string ipaddress)
        {
            try
            {
                AutoLogger.TraceLog(4, String.Format("LoaderUtility::GetMACAddress({0})", ipaddress));

                IPAddress parsedAddress;
                // Only text that parses as an IP address goes on to become an argument of the arp
                // command line.
                if (!IPAddress.TryParse(ipaddress, out parsedAddress))
                    return string.Empty;

                using Process p = new Process();

                p.StartInfo.FileName = "arp.exe";
                p.StartInfo.WorkingDirectory = System.Environment.SystemDirectory;
                p.StartInfo.Arguments = "-a " + ipaddress;
                // UseShellExecute must be false for standard output to be redirected;
                // CreateNoWindow keeps a console window from appearing.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                // retrieve read back
                StreamReader SR = p.StandardOutput;

                // ReadToEnd below blocks until arp closes its output, so the method waits for the
                // command to finish.
                string macAddress = "";
                // read all
                string arpOutput = SR.ReadToEnd();

                if (arpOutput.Contains(ipaddress))
                {
                    int start = arpOutput.IndexOf(ipaddress);
                    // Looks only within 40 characters after the IP for the MAC. A missing match
                    // leaves the result empty.
                    // 17 characters is "xx-xx-xx-xx-xx-xx": six hex pairs and five dashes.
                    macAddress = Regex.Match(arpOutput.Substring(start, 40), "[0-9A-Fa-f]{2}(-[0-9A-Fa-f]{2}){5}").Value; // MAC string is 17 characters long.
                }

                // Both branches give the same result for a miss; an empty string is the only
                // not-found signal callers get.
                if (macAddress != String.Empty)
                {
                    // got it!
                    return macAddress;
                }
                else
                {
                    return string.Empty;
                }

            }
            catch (Exception exMAC)
            {
                AutoLogger.ErrorLog(exMAC, String.Format("GetMACAddress(ipaddress={0})", ipaddress));
                return string.Empty;
            }
        }

        /// <summary>
        /// Stops the NorvaNo Windows service only when a process of that name is running, then
        /// waits up to 30 seconds for it to report Stopped. A failure to stop or a timeout is
        /// logged and swallowed, so callers cannot tell whether the service actually stopped.
        /// LoadFirmwares calls this before each load.
        /// </summary>
        public static void StopNorvaNo()
        {
            try
            {
                AutoLogger.TraceLog(4, "LoaderUtility::StopNorvaNo");

                // The check looks for a running process by name, while the stop goes through the
                // service of the same name; if no such process runs, the service is left alone.
                if (Process.GetProcessesByName("NorvaNo").Length > 0)
                {
                    using (ServiceController norvaNo = new ServiceController("NorvaNo"))
                    {
                        // 30000 ms is 30 seconds. WaitForStatus throws a timeout exception after
                        // that, which lands in the catch below.
                        TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
                        norvaNo.Stop();
                        norvaNo.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    }
                }
            }
            catch (Exception wss_ex)
            {
                AutoLogger.ErrorLog(wss_ex, "StopNorvaNo");
            }
            return;
        }

        #region LocalStuff

        /// <summary>
        /// Maps an instrument short name, as written in the config with '/' replaced by '_', to its
        /// DefaultFileName, a path relative to FirmwareSearchPath.
        /// </summary>
        Dictionary<string, string> firmwareFileNameLookup = new Dictionary<string, string>();
        /// <summary>
        /// Maps a short name to the LoaderType name given for it in the config; names not listed
        /// keep the ElleRel default.
        /// </summary>
        Dictionary<string, string> iLoaderNameLookup = new Dictionary<string, string>();
        /// <summary>
        /// Maps a loader type name to the Type instantiated for instruments using it; filled by the
        /// constructor and by LoaderModule entries.
        /// </summary>
        Dictionary<string, Type> iLoaderLookup = new Dictionary<string, Type>();

        /// <summary>
        /// Lowercased short names whose instruments are removed from the discovery XML.
        /// </summary>
        List<string> filteredTypes = new List<string>();

        private string _ConfigFileName = String.Empty;
        /// <summary>
        /// Starts true so that, when no config file is ever set, the waits in filterDHCPXml and
        /// deturmineILIVersions pass at once. The ConfigFileName setter sets it false, and
        /// initializeConfig sets it true again.
        /// </summary>
        bool configInitialized = true;
        
        /// <summary>
        /// Loader modules are resolved against BinDirectory, the Bin folder under this path, at the
        /// moment the config is parsed.
        /// </summary>
        private string _InstallDirectory = @"C:\Empower\Instruments";

        /// <summary>
        /// Empty means no usable folder. FindSFTFiles then searches the current directory, and
        /// paths combined with it reduce to the bare file name.
        /// </summary>
        private string _FirmwareSearchPath = String.Empty;

        /// <summary>
        /// Null until DetectAndProcessInstruments fills it from FindSFTFiles or a caller sets
        /// FirmwareFilePaths; retrieveFileHeaders iterates it.
        /// </summary>
        string[] _FirmwareFilePaths = null;
        /// <summary>
        /// Maps each file path to its parsed header, for every .sft read so far; the 10 is only the
        /// initial capacity.
        /// </summary>
        Dictionary<string, FlashHeader> _FileFlashHeaders = new Dictionary<string, FlashHeader>(10);

        /// <summary>
        /// One entry per discovered IP address string, shared by discovery, the header threads,
        /// version checks and loading.
        /// </summary>
        Dictionary<string, InstrumentLoadingInfo> _LoadingInfos = new Dictionary<string, InstrumentLoadingInfo>();

        /// <summary>
        /// Held for the whole of a deturmineVersions run. A second run started in the meantime
        /// fails TryEnter and returns without doing anything.
        /// </summary>
        private object dvLock = new object();


        /// <summary>
        /// ElleRel is registered from this assembly up front, because it is the default LoaderType
        /// and has no module entry in the config.
        /// </summary>
        public LoaderUtility()
        {
            try
            {
                // Each instance starts with its own empty lookup, so this registration runs once
                // per instance.
                if (!iLoaderLookup.ContainsKey("ElleRel"))
                    iLoaderLookup.Add("ElleRel", this.GetType().Assembly.GetType("Waters.DALLENOR.ElleRel"));
            }
            catch (Exception ex)
            {
                AutoLogger.ErrorLog(ex, "LoaderUtility()");
            }
        }

        public string ConfigFileName
        {
            get { return _ConfigFileName; }
            set
            {
                try
                {
                    // Setting the same existing file again is ignored. Any missing path clears the
                    // name and starts no parse.
                    if (File.Exists(value) && _ConfigFileName != value)
                    {
                        _ConfigFileName = value;
                        // The config is parsed on a pool thread. Callers that depend on the
                        // lookups wait on configInitialized until it is parsed.
                        configInitialized = false;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(initializeConfig), _ConfigFileName);
                    }
                    else if (!File.Exists(value))
                    {
                        // Clearing the name does not clear lookups read from an earlier file.
                        // Those dictionaries keep their entries, and a later file only adds keys
                        // that are not yet present.
                        _ConfigFileName = String.Empty;
                    }
                }
                catch (Exception ex)
                {
                    AutoLogger.ErrorLog(ex, "set_ConfigFileName");
                    _ConfigFileName = String.Empty;
                }
            }
        }

        /// <summary>
        /// Parses the config in one forward pass over three sections in fixed order: Instruments,
        /// then Loaders, then FilteredTypes. Each section has its own try, so an error is logged
        /// and the next section is sought from wherever the reader stopped. XmlTextReader cannot go
        /// back, so a section placed in the file before one that precedes it in this order is not
        /// found. No existing key is overwritten, so the first entry for a name wins.
        /// </summary>
        private void initializeConfig(object configDocFilename)
        {
            
            try
            {
                AutoLogger.TraceLog(4, String.Format("LoaderUtility::initializeConfig(configFileName='{0})", configDocFilename));

                using (XmlTextReader xmlReader = new XmlTextReader((string)configDocFilename))
                {

                    // A null resolver stops the reader from fetching external DTDs or entities
                    // named in the file.
                    xmlReader.XmlResolver = null;
                    // Only significant whitespace is reported, so the Read loops below mostly land
                    // on element and text nodes rather than on indentation.
                    xmlReader.WhitespaceHandling = WhitespaceHandling.Significant;
                    
                    string elementName;
                    string loaderName;

                    try
                    {
                        // The Name check covers a reader already sitting on the section. Otherwise
                        // ReadToFollowing skips forward and returns false at end of file, leaving
                        // the section unread. The section is expected to hold one element per
                        // short name, each with LoaderType and DefaultFileName children.
                        if (xmlReader.Name == "Instruments" || xmlReader.ReadToFollowing("Instruments"))
                        {
                            loaderName = String.Empty;
                            while (xmlReader.Read())
                            {
                                // The break fires on the closing Instruments tag, since the
                                // opening one was consumed before the loop.
                                if (xmlReader.Name == "Instruments") // end of instruments element list
                                    break;

                                // Any node that is not LoaderType or DefaultFileName, including
                                // the per-instrument start and end tags, becomes the current key,
                                // so each value is filed under the nearest preceding element name.
                                // Example: an element PumpA holding LoaderType X gives
                                // iLoaderNameLookup["PumpA"] = "X".
                                if (xmlReader.Name != "LoaderType" && xmlReader.Name != "DefaultFileName")
                                {
                                    loaderName = xmlReader.Name;
                                }
                                else
                                {
                                    if (xmlReader.Name == "LoaderType")
                                    {
                                        if (iLoaderNameLookup.ContainsKey(loaderName) == false)
                                            iLoaderNameLookup.Add(loaderName, xmlReader.ReadElementContentAsString());
                                    }
                                    // ReadElementContentAsString has already moved the reader past
                                    // the LoaderType end tag, so this check sees the following
                                    // node. A DefaultFileName right after LoaderType is read in
                                    // the same pass.
                                    if (xmlReader.Name == "DefaultFileName")
                                    {
                                        if (firmwareFileNameLookup.ContainsKey(loaderName) == false)
                                            firmwareFileNameLookup.Add(loaderName, xmlReader.ReadElementContentAsString());
                                    }
                                }
                            }
                            

                        }
                    }
                    catch (Exception ex)
                    {
                        AutoLogger.ErrorLog(ex, String.Format("LoaderUtility::initializeConfig(configFileName='{0}) error getting instrument specific associations.", configDocFilename ));
                    }

                    try
                    {
                        // Same scan pattern for the Loaders section: each child element name is a
                        // loader type name, and its LoaderModule and class-name children give the
                        // assembly file and the type name.
                        if (xmlReader.Name == "Loaders" || xmlReader.ReadToFollowing("Loaders"))
                        {
                            elementName = String.Empty;
                            while (xmlReader.Read())
                            {
                                if (xmlReader.Name == "Loaders") // reach end of this section no more loaders to specify
                                    break;

                                if (xmlReader.Name != "LoaderModule" && xmlReader.Name != "Class" && xmlReader.Name != "Options")
                                {
                                    elementName = xmlReader.Name;
                                }
                                else if (xmlReader.Name == "LoaderModule")
                                {
                                    // Two consecutive reads: the first takes the module file name
                                    // and leaves the reader on the next element, and the second
                                    // takes that element's content as the type name, so the
                                    // type-name element must directly follow LoaderModule. Both
                                    // reads run before the duplicate check, which keeps the reader
                                    // past this entry even when it is skipped.
                                    string fullPath = Path.Combine(BinDirectory, xmlReader.ReadElementContentAsString());
                                    string moduleName = xmlReader.ReadElementContentAsString();
                                    // Types already registered, such as ElleRel from the
                                    // constructor, are not replaced by the config.
                                    if (iLoaderLookup.ContainsKey(elementName)) // already have a LoaderType define for this iLoader
                                        continue;

                                    try
                                    {
                                        // Assembly.LoadFile loads from the exact path. A missing
                                        // or bad file is logged and the name stays unregistered,
                                        // so instruments mapped to it get no ILoaderInfo.
                                        Assembly loaderAssembly = Assembly.LoadFile(fullPath);
                                        iLoaderLookup.Add(elementName, loaderAssembly.GetType(moduleName));
                                    }
                                    catch (Exception ex)
                                    {
                                        AutoLogger.ErrorLog(ex, String.Format("LoaderUtility::initializeConfig(configFileName='{0}) error getting iLoaderAssociations.", configDocFilename));
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        AutoLogger.ErrorLog(ex, String.Format("LoaderUtility::initializeConfig(configFileName='{0})", configDocFilename));
                    }


                    try
                    {
                        // FilteredTypes holds InstrumentType children. Each non-empty value is
                        // stored lowercased so that filterDHCPXml's match ignores case; for
                        // example "ABC" and "abc" become one entry.
                        if (xmlReader.Name == "FilteredTypes" || xmlReader.ReadToFollowing("FilteredTypes"))
                        {
                            // Stepping off the start tag first keeps the while condition from
                            // ending the loop at once. The loop then stops on the closing
                            // FilteredTypes tag or at end of file.
                            xmlReader.Read();
                            while (xmlReader.Name != "FilteredTypes")
                            {
                                if (xmlReader.Name == "InstrumentType" && xmlReader.IsStartElement())
                                {
                                    // ReadElementContentAsString advances the reader itself, which
                                    // is why the else branch's Read is needed only for other
                                    // nodes.
                                    string type = xmlReader.ReadElementContentAsString().ToLowerInvariant();
                                    if (!String.IsNullOrEmpty(type) && !filteredTypes.Contains(type))
                                    {
                                        filteredTypes.Add(type);
                                    }
                                }
                                else
                                {
                                    if (!xmlReader.Read())
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AutoLogger.ErrorLog(ex, String.Format("LoaderUtility::initializeConfig(configFileName='{0}) error getting Filter information.", configDocFilename));
                    }

                }
            }
            catch (Exception ex)
            {
                AutoLogger.ErrorLog(ex, String.Format("LoaderUtility::initializeConfig(configFileName='{0})", configDocFilename));
            }
            finally
            {
                // Set in finally so waiting threads are released even after a failed or partial
                // parse.
                configInitialized = true;
            }
            
        }

        #endregion LocalStuff

        #region Paths
        /// <summary>
        /// Changing this after a config parse does not reload any loader module.
        /// </summary>
        public string InstallDirectory
        {
            get { return _InstallDirectory; }
            set { _InstallDirectory = value; }
        }
        public string BinDirectory
        {
            get { return Path.Combine(_InstallDirectory, "Bin"); }
        }

        /// <summary>
        /// A folder that does not exist stores an empty string rather than the given path.
        /// </summary>
        public string FirmwareSearchPath
        {
            get { return _FirmwareSearchPath; }
            set
            {
                if (Directory.Exists(value))
                    _FirmwareSearchPath = value;
                else
                    _FirmwareSearchPath = String.Empty;
            }
        }

        public string[] FirmwareFilePaths
        {
            get { return _FirmwareFilePaths; }
            set { _FirmwareFilePaths = value; }
        }

        public Dictionary<string, FlashHeader> FileFlashHeaders
        {
            get { return _FileFlashHeaders; }
        }

        public Dictionary<string, InstrumentLoadingInfo> LoadingInfos
        {
            get { return _LoadingInfos; }
        }

        /// <summary>
        /// Matches LoaderType case-insensitively against "allianceloader" by lowering it first. It
        /// stops at the first match, and any exception during the scan leaves the result false.
        /// </summary>
        public bool ContainsAlliance()
        {
            bool result = false;

            try
            {
                foreach (InstrumentLoadingInfo ili in LoadingInfos.Values)
                {
                    if (ili.LoaderType.ToLower() == "allianceloader")
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch
            {
                // don't care for now...
            }

            return result;
        }

        /// <summary>
        /// Averages PercentComplete over the entries whose IsLoading flag is set and rounds down.
        /// Example: two loading entries at 40 and 75 give 115 / 2 = 57.5, reported as 57. With no
        /// loading entries, or on any exception, the result is 0.
        /// </summary>
        public int TotalPercentComplete
        {
            get
            {
                try
                {
                    double percentFullComplete = 0;
                    double loadingCount = 0;
                    foreach (InstrumentLoadingInfo ili in LoadingInfos.Values)
                    {
                        // IsLoading is never cleared once set, so finished or failed entries keep
                        // counting, each as 100.
                        if (!ili.IsLoading)
                            continue;
                        loadingCount++;
                        percentFullComplete += ili.PercentComplete;
                    }
                    if (loadingCount > 0)
                        percentFullComplete /= loadingCount;
                    else
                        return 0;

                    return (int)Math.Floor(percentFullComplete);
                }
                catch (Exception idc_tpc_ex)
                {
                    AutoLogger.ErrorLog(idc_tpc_ex, "TotalPercentComplete");
                    return 0;
                }
            }
        }
        #endregion

        #region Discovery
        #region Discovery Events
        /// <summary>
        /// Carries the discovery result to DiscoveryFinished handlers. DiscoveryXml can be null
        /// after the 30-second timeout, "ERROR" after a failed scan, or the filtered XML otherwise.
        /// The type defaults to IxroVik when not given.
        /// </summary>
        public class DiscoveryEventArgs : EventArgs
        {
            DiscoveryType _DiscoveryType = DiscoveryType.IxroVik;
            string _DiscoveryXml = "";

            public DiscoveryEventArgs(string discoveryXml)
            {
                _DiscoveryXml = discoveryXml;
            }
            public DiscoveryEventArgs(string discoveryXml, DiscoveryType discoveryType)
            {
                _DiscoveryXml = discoveryXml;
                _DiscoveryType = discoveryType;
            }

            public DiscoveryType DiscoveryType
            {
                get { return _DiscoveryType; }
                set { _DiscoveryType = value; }
            }

            public string DiscoveryXml
            {
                get { return _DiscoveryXml; }
            }

        }


        public enum DiscoveryType
        {
            IxroVik,
            Scanning
        }

        /// <summary>
        /// Where this class raises these events, they come from whichever worker thread runs that
        /// step, not from the thread that started it, so handlers must marshal any work that needs
        /// a particular thread.
        /// </summary>
        public event EventHandler<DiscoveryEventArgs> DiscoveryStarted;
        public event EventHandler<DiscoveryEventArgs> DiscoveryFinished;

        protected virtual void OnDiscoveryStarted(DiscoveryEventArgs args)
        {
            if (DiscoveryStarted != null)
                DiscoveryStarted(this, args);
        }

        protected virtual void OnDiscoveryFinished(DiscoveryEventArgs args)
        {
            if (DiscoveryFinished != null)
                DiscoveryFinished(this, args);
        }
        #endregion

        #region Retrieve File Headers
        /// <summary>
        /// Raised by retrieveFileHeaders only when it is passed true, as
        /// DetectAndProcessInstruments does.
        /// </summary>
        public event EventHandler RetrieveFileFlashHeadersStarted = null;
        public event EventHandler RetrieveFileFlashHeadersFinished = null;

        protected virtual void OnRetrieveFileFlashHeadersStarted(EventArgs args)
        {
            if (RetrieveFileFlashHeadersStarted != null)
                RetrieveFileFlashHeadersStarted(this, args);
        }

        protected virtual void OnRetrieveFileFlashHeadersFinished(EventArgs args)
        {
            if (RetrieveFileFlashHeadersFinished != null)
                RetrieveFileFlashHeadersFinished(this, args);
        }
        #endregion

        #region Retrieve Instrument Headers
        /// <summary>
        /// Both are raised by retrieveInstrumentFlashHeaders, which runs only after discovery has
        /// produced XML; a timeout or a failed scan raises neither.
        /// </summary>
        public event EventHandler RetrieveInstrumentFlashHeadersStarted = null;
        public event EventHandler RetrieveInstrumentFlashHeadersFinished = null;

        protected virtual void OnRetrieveInstrumentFlashHeadersStarted(EventArgs args)
        {
            if (RetrieveInstrumentFlashHeadersStarted != null)
                RetrieveInstrumentFlashHeadersStarted(this, args);
        }

        protected virtual void OnRetrieveInstrumentFlashHeadersFinished(EventArgs args)
        {
            if (RetrieveInstrumentFlashHeadersFinished != null)
                RetrieveInstrumentFlashHeadersFinished(this, args);
        }
        #endregion

        #region DeturmineVersions
        /// <summary>
        /// Started and Finished bracket one deturmineVersions run; a run refused by the lock raises
        /// neither.
        /// </summary>
        public event EventHandler DeturmineVersionsStarted = null;
        public event EventHandler DeturmineVersionsFinished = null;

        protected virtual void OnDeturmineVersionsStarted(EventArgs args)
        {
            if (DeturmineVersionsStarted != null)
                DeturmineVersionsStarted(this, args);
        }

        protected virtual void OnDeturmineVersionsFinished(EventArgs args)
        {
            if (DeturmineVersionsFinished != null)
                DeturmineVersionsFinished(this, args);
        }
        #endregion

        #region Discover and Process Instruments
        /// <summary>
        /// This method detects instruments and tries to pair files and discovered instruments.
        /// </summary>
        /// <returns>Whether or not at least one instrument was discovered.</returns>
        public bool DetectAndProcessInstruments()
        {
            // Returns after queuing work. Discovery and .sft header reading then run side by side
            // on pool threads, and their completion is reported through DiscoveryFinished,
            // RetrieveInstrumentFlashHeadersFinished and RetrieveFileFlashHeadersFinished.
            // FindSFTFiles runs on this thread before the header thread is queued, so
            // retrieveFileHeaders sees the new list, and any file-system exception from that
            // search reaches the caller.
            AutoLogger.TraceLog(4, "DetectAndProcessInstruments");

            ThreadPool.QueueUserWorkItem(new WaitCallback(ixroVikDiscover), null);

            // Look for SFT files
            _FirmwareFilePaths = FindSFTFiles();

            // retrieve file flash headers
            ThreadPool.QueueUserWorkItem(new WaitCallback(retrieveFileHeaders), true);

            // True is returned whatever discovery later finds; results come only through the
            // events.
            return true;

        }

        /// <summary>
        /// This method attempts to deturmine the latest SFT from the collection.
        /// </summary>
        public void DeturmineVersions()
        {
            // Only queues the work. It compares headers already stored, so results are meaningful
            // once both RetrieveInstrumentFlashHeadersFinished and
            // RetrieveFileFlashHeadersFinished have been raised.
            AutoLogger.TraceLog(4, "DeturmineVersions");

            ThreadPool.QueueUserWorkItem(new WaitCallback(deturmineVersions), null);
        }


        /// <summary>
        /// Runs on the caller's thread and handles each entry marked for update in turn. It skips
        /// an entry that has no loader or whose loader is offline, optionally copies the file,
        /// stops the service, prepares a Detected loader and starts a Ready one. Each load runs on
        /// its own background thread, so the loop does not wait for one load to end before the
        /// next.
        /// </summary>
        public void LoadFirmwares()
        {
            AutoLogger.TraceLog(4, "LoadFirmwares");

            foreach (InstrumentLoadingInfo info in LoadingInfos.Values)
            {
                if (info.IsMarkedForUpdate)
                {

                    // The 2-second pause comes before the loader checks, so every marked entry
                    // costs it, even one that is then skipped; three marked entries take at least
                    // 6 seconds.
                    Thread.Sleep(2000);

                    if (info.ILoaderInfo == null)
                        continue;

                    if (!info.ILoaderInfo.Online)
                        continue;

                    if (CopySFTtoDefaultDirectory)
                    {
                        try
                        {
                            // Files on the same drive root as FirmwareSearchPath are not copied.
                            // The copy overwrites any file of that name, errors are ignored, and
                            // neither SelectedFilePath nor the loader's FilePath is changed by it.
                            if (Path.GetPathRoot(info.SelectedFilePath) != Path.GetPathRoot(FirmwareSearchPath))
                            {
                                File.Copy(info.SelectedFilePath, Path.Combine(FirmwareSearchPath, Path.GetFileName(info.SelectedFilePath)), true);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }


                    // Before going further, stop the instrument service
                    StopNorvaNo();

                    // A Detected loader gets one PrepareLoad. Only a loader that is Ready
                    // afterwards is started; any other state skips the entry.
                    if (info.ILoaderInfo.State == LoadingState.Detected)
                    {
                        if (!info.ILoaderInfo.PrepareLoad())
                            continue;
                    }

                    if (info.ILoaderInfo.State == LoadingState.Ready)
                    {
                        info.StartLoad();
                    }
                    else
                    {
                        continue;
                    }
                }
            }
              
        }

        private void ixroVikDiscover(object o)
        {
            ixroVikDiscover();
        }

        /// <summary>
        /// Waits in 50 ms steps, for at most 30 seconds, for the static scan result. It then parses
        /// it, removes filtered types, refreshes one InstrumentLoadingInfo per Instrument node and
        /// reads the instrument headers. On timeout it reports null, on "ERROR" it reports that
        /// text, and in both cases no headers are read.
        /// </summary>
        private void ixroVikDiscover()
        {
            AutoLogger.TraceLog(4, "ixroVikDiscover");

            Stopwatch sw = Stopwatch.StartNew();

            while (esc == null || string.IsNullOrEmpty(_DiscoveryXml) || _DiscoveryXml == "ERROR")
            {
                Thread.Sleep(50);

                // 30 second timeout - if we have no XML after 30 seconds just give up.
                if (sw.ElapsedMilliseconds > 30000)
                {
                    OnDiscoveryFinished(new DiscoveryEventArgs(null, DiscoveryType.IxroVik));
                    return;
                }
                // The loop condition keeps waiting on "ERROR" as well, so this check is what turns
                // that marker into an early finish.
                if (_DiscoveryXml == "ERROR")
                {
                    OnDiscoveryFinished(new DiscoveryEventArgs(_DiscoveryXml, DiscoveryType.IxroVik));
                    return;
                }
            }

            XmlDocument discoveryDoc = new XmlDocument();
            discoveryDoc.XmlResolver = null;
            discoveryDoc.LoadXml(_DiscoveryXml);

            // Filtering blocks until a config file that was set has been parsed.
            filterDHCPXml(discoveryDoc);

            // Collects addresses in document order. An address listed twice appears twice here,
            // and retrieveInstrumentFlashHeaders starts only one header thread per address.
            List<string> ipAddresses = new List<string>();

            foreach (XmlNode instrument in discoveryDoc.DocumentElement.ChildNodes)
            {
                if (instrument.Name == "Instrument")
                {
                    // Prepare list of instruments for next operation

                    ipAddresses.Add(instrument["Address"].InnerText);
                    // Entries persist across discovery runs. A rediscovered address keeps its
                    // loader, header and selected file, and only the discovery fields below are
                    // overwritten.
                    if (!_LoadingInfos.ContainsKey(instrument["Address"].InnerText))
                        _LoadingInfos.Add(instrument["Address"].InnerText, new InstrumentLoadingInfo());

                    string shortName = instrument["ShortName"].InnerText;
                    string ipaddress = instrument["Address"].InnerText;

                    InstrumentLoadingInfo info = _LoadingInfos[ipaddress];

                    info.WDHCPInstrumentInfo.IPAddress = ipaddress;
                    info.WDHCPInstrumentInfo.InstrumentName = instrument["Name"].InnerText;
                    info.WDHCPInstrumentInfo.InstrumentShortName = shortName;
                    info.WDHCPInstrumentInfo.InstrumentID = instrument["ID"].InnerText;
                    info.WDHCPInstrumentInfo.InstrumentSerialNumber = instrument["SerialNumber"].InnerText;
                    info.WDHCPInstrumentInfo.InstrumentVersion = instrument["Version"].InnerText;
                }
            }

            // Raised before the instrument headers are read, so handlers see entries whose
            // InstrumentFlashHeader may still be null.
            OnDiscoveryFinished(new DiscoveryEventArgs(discoveryDoc.OuterXml, DiscoveryType.IxroVik));

            retrieveInstrumentFlashHeaders(ipAddresses.ToArray());
        }


        /// <summary>
        /// Removes Instrument nodes whose lowercased ShortName is in filteredTypes, editing the
        /// document in place. Errors are logged, and any removals done so far stay in place.
        /// </summary>
        private void filterDHCPXml(XmlDocument dhcpXml)
        {
            AutoLogger.TraceLog(4, "LoaderUtility::filterDHCPXml");
            
            // configInitialized is set again in initializeConfig's finally block, so a failed parse
            // still releases the wait, with whatever lookups were read so far.
            while (!configInitialized)
            {
                Thread.Sleep(50);
            }

            try
            {
                // Nodes are gathered first and removed afterwards, because removing children while
                // enumerating ChildNodes would change the live list being walked.
                List<XmlNode> nodesToRemove = new List<XmlNode>();

                foreach (XmlNode instrument in dhcpXml.DocumentElement.ChildNodes)
                {
                    if (instrument.Name == "Instrument")
                    {
                        if (filteredTypes.Contains(instrument["ShortName"].InnerText.ToLowerInvariant()))
                            nodesToRemove.Add(instrument);
                    }
                }

                foreach (XmlNode removeNode in nodesToRemove)
                {
                    dhcpXml.DocumentElement.RemoveChild(removeNode);
                }
            }
            catch (Exception filterEx)
            {
                AutoLogger.ErrorLog(filterEx, "filterDHCPXml");
            }
        }

        /// <summary>
        /// The argument is a boxed bool that only decides whether the Started and Finished events
        /// fire. Each path that still exists is parsed, and a null header from FlashHeader.Create
        /// skips the file. Paths parsed on earlier runs stay in _FileFlashHeaders even when absent
        /// from the current list.
        /// </summary>
        private void retrieveFileHeaders(object async)
        {
            AutoLogger.TraceLog(4, "LoaderUtility::retrieveFileHeaders");

            
            if ((bool)async)
                OnRetrieveFileFlashHeadersStarted(new EventArgs()); // Should give each client a FilePath.

           
            foreach (string filepath in _FirmwareFilePaths)
            {
                if (!File.Exists(filepath))
                    continue;

                FlashHeader file = FlashHeader.Create(filepath);
                if (file == null)
                    continue;

                // A re-parsed path replaces its earlier header rather than throwing on a duplicate
                // key.
                if (_FileFlashHeaders.ContainsKey(filepath))
                    _FileFlashHeaders.Remove(filepath);

                _FileFlashHeaders.Add(filepath, file);

            }

            if ((bool)async)
                OnRetrieveFileFlashHeadersFinished(new EventArgs());
        }

        /// <summary>
        /// Works in two phases. First, each address without an instrument header gets its loader
        /// type and loader instance, and non-ElleRel loaders are pointed at their default file.
        /// Then one thread per ElleRel address reads the header from the instrument, and the method
        /// waits up to 30 seconds for those threads before raising the Finished event.
        /// </summary>
        private void retrieveInstrumentFlashHeaders(string[] ipaddresses)
        {
            AutoLogger.TraceLog(4, "LoaderUtility::retrieveInstrumentFlashHeaders");

            OnRetrieveInstrumentFlashHeadersStarted(new EventArgs());

            foreach (string ipaddress in ipaddresses)
            {

                if (!_LoadingInfos.ContainsKey(ipaddress))
                    _LoadingInfos.Add(ipaddress, new InstrumentLoadingInfo());

                string instrumentType = _LoadingInfos[ipaddress].WDHCPInstrumentInfo.InstrumentShortName;
                
                // '/' becomes '_' because config keys are XML element names, which cannot contain
                // '/'; a short name "A/B" is looked up as "A_B".
                instrumentType = instrumentType.Replace('/', '_');

                // Entries that already hold a header from an earlier run keep their loader type
                // and loader instance.
                if (_LoadingInfos[ipaddress].InstrumentFlashHeader == null)
                {
                    // LoaderType stays "ElleRel", the InstrumentLoadingInfo default, unless the
                    // config maps this short name to another loader.
                    if (iLoaderNameLookup.ContainsKey(instrumentType))
                        _LoadingInfos[ipaddress].LoaderType = iLoaderNameLookup[instrumentType];

                    // An unregistered loader type leaves ILoaderInfo as it was, which for a new
                    // entry is null.
                    if (iLoaderLookup.ContainsKey(_LoadingInfos[ipaddress].LoaderType))
                        _LoadingInfos[ipaddress].ILoaderInfo = (ILoaderBase)Activator.CreateInstance(iLoaderLookup[_LoadingInfos[ipaddress].LoaderType]);

                    if (_LoadingInfos[ipaddress].LoaderType == "ElleRel")
                    {
                        if (!_LoadingInfos.ContainsKey(ipaddress))
                            _LoadingInfos.Add(ipaddress, new InstrumentLoadingInfo());
                    }
                    else
                    {

                        // Loaders other than ElleRel start on the DefaultFileName entry for this
                        // short name, where the config has one. A loader whose module was not
                        // loaded leaves ILoaderInfo unset.
                        if (firmwareFileNameLookup.ContainsKey(instrumentType))
                        {
                            // With an empty FirmwareSearchPath this is just the configured file
                            // name, relative to the current directory. SelectFilePath returns
                            // false without change if the file is missing, and its checkIDs
                            // argument is false, so no header comparison is made.
                            string defaultFileName = Path.Combine(FirmwareSearchPath, firmwareFileNameLookup[instrumentType]);

                            _LoadingInfos[ipaddress].SelectFilePath(defaultFileName, false);
                        }
                        if (_LoadingInfos[ipaddress].ILoaderInfo != null)
                            _LoadingInfos[ipaddress].ILoaderInfo.IPAddress = ipaddress;
                    }
                }
            }
                    //  VERY IMPORTANT: Get this info on separate, parallel threads.
            Stopwatch sw = Stopwatch.StartNew();
            // Keyed by address so that a duplicated address gets one thread. The stopwatch was
            // started before any thread, so the 30 seconds include start-up.
            Dictionary<string, Thread> threads = new Dictionary<string, Thread>();

            foreach (string ipaddr in ipaddresses)
            {

                // Only instruments with the ElleRel loader get a header thread. The other loader
                // types were set up above through their default file.
                if (!(_LoadingInfos[ipaddr].LoaderType == "ElleRel" && !threads.ContainsKey(ipaddr)))
                    continue;

                // Each thread uses its own InstrumentCommunications. A failure is logged and
                // leaves InstrumentFlashHeader null, which sends that entry down the no-header
                // path of deturmineILIVersions. A thread still running after the wait may store
                // its header after the Finished event.
                threads.Add(ipaddr, new Thread(new ParameterizedThreadStart(delegate(object addr) 
                    {
                        try
                        {
                            _LoadingInfos[(string)addr].InstrumentFlashHeader = new InstrumentCommunications().GetFlashHeader((string)addr);
                        }
                        catch (Exception rifh_ex)
                        {
                            AutoLogger.ErrorLog(rifh_ex, "retrieveInstrumentFlashHeaders");
                        }
                    })));

                threads[ipaddr].Start(ipaddr);
                // we need to slow things down a bit    
                Thread.Sleep(10);
            }


            // Polls every 100 ms until no thread is alive or 30 seconds have passed. The Finished
            // event is raised either way, so one unresponsive instrument delays it by about 30
            // seconds.
            bool threadsDone = false;
            while (!threadsDone)
            {
                threadsDone = true;
                foreach (Thread thread in threads.Values)
                {
                    if (thread.IsAlive)
                    {
                        threadsDone = false;
                        break;
                    }
                }
                Thread.Sleep(100);
                // 30 second timeout
                if (sw.ElapsedMilliseconds > 30000)
                    break;
            }


            OnRetrieveInstrumentFlashHeadersFinished(new EventArgs());
        }

        /// <summary>
        /// Starts one background thread per entry in LoadingInfos, each running dv, and waits up to
        /// 30 seconds, checking every 300 ms, for all of them to stop. Threads still running after
        /// that keep going and can change IsCurrent after DeturmineVersionsFinished has been
        /// raised.
        /// </summary>
        private void deturmineVersions(object o)
        {
            AutoLogger.TraceLog(4, "deturmineVersions");

            // Apparently there's a problem with running more than one of these at a time
            if (!Monitor.TryEnter(dvLock))
            {
                AutoLogger.TraceLog(1, "Failed to Enter deturmineVersions");
                return;
            }

            OnDeturmineVersionsStarted(new EventArgs());

            List<Thread> threads = new List<Thread>();
            foreach (string ipaddress in _LoadingInfos.Keys)
            {
                Thread t = new Thread(new ParameterizedThreadStart(dv));
                t.IsBackground = true;
                t.Start(ipaddress);

                threads.Add(t);
            }
            // do this on n number of threads.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            bool threadsFinished = false;
            while (!threadsFinished && sw.ElapsedMilliseconds < 30000)
            {
                threadsFinished = true;
                foreach (Thread t in threads)
                {

                    // A thread counts as done once its ThreadState includes Stopped. The first
                    // thread that does not ends this pass and brings on the 300 ms sleep.
                    if ((t.ThreadState & System.Threading.ThreadState.Stopped) == System.Threading.ThreadState.Stopped)
                    {
                        threadsFinished = true;
                        continue;

                    }

                    threadsFinished = false;
                    break;
                }
                if (!threadsFinished) Thread.Sleep(300);

            }
            sw.Stop();

            OnDeturmineVersionsFinished(new EventArgs());

            Monitor.Exit(dvLock);

        }

        /// <summary>
        /// Only entries with an online loader are checked; others keep their previous IsCurrent and
        /// IsMarkedForUpdate values. An error for one address is logged without affecting the other
        /// threads.
        /// </summary>
        private void dv(object ipaddress)
        {
            try
            {
                InstrumentLoadingInfo info = _LoadingInfos[(string)ipaddress];
                if (info.ILoaderInfo != null && info.ILoaderInfo.Online)
                    deturmineILIVersions(info);
            }
            catch (Exception dv_ex)
            {
                AutoLogger.ErrorLog(dv_ex, "deturmineVersions");
            }
        }

        /// <summary>
        /// Decides whether the instrument is current and which .sft files are candidates. With an
        /// instrument header, it builds candidates from the config default file or from the scanned
        /// headers, compares major.minor versions and image check fields, and sets IsCurrent only.
        /// Without a header, it compares the versions the loader reports and sets both IsCurrent
        /// and IsMarkedForUpdate. Zero candidates leave IsCurrent unchanged and no file selected by
        /// this call.
        /// </summary>
        public void deturmineILIVersions(InstrumentLoadingInfo info)
        {
            // Waits for any config parse in progress, since the DefaultFileName lookup below
            // depends on it.
            while (!configInitialized)
            {
                Thread.Sleep(50);
            }

            
            AutoLogger.TraceLog(4, "deturmineILIVersions");
            if (info.InstrumentFlashHeader != null)
            {
                FlashHeader fh = info.InstrumentFlashHeader;

                // Boot-loader status and the instrument's age decide which matching rules apply
                // below.
                bool isBootLoader = IsBootLoader(fh);
                
                bool isOldInstrument = IsOldInstrument(fh);

                // GetVersionFromString keeps only major and minor, so "1.20.3" and "1.20.7" both
                // give 1.20 and compare equal; equal versions are then told apart by
                // IMGcheckField.
                Version firmwareVersion = GetVersionFromString(fh.Version);
                Version fileVersion = null;

                // The candidates are worked out afresh on each pass.
                info.FileFlashHeaders.Clear();

                // The config's default file, when present and readable, becomes the only candidate
                // if its PersonalityID matches and the CPUID rule holds. For old instruments its
                // CPUID must not exceed the instrument's unless the instrument is a boot loader.
                // For other instruments the CPUID limit applies in every case and ProductID must
                // match too. Any mismatch falls through to the scan below.
                if (!DisableSFTConfigOverrides && firmwareFileNameLookup.ContainsKey(info.WDHCPInstrumentInfo.InstrumentShortName.Replace('/', '_')))
                {
                    string firmwarePath = firmwareFileNameLookup[info.WDHCPInstrumentInfo.InstrumentShortName.Replace('/', '_')];

                    firmwarePath = Path.Combine(FirmwareSearchPath, firmwarePath);
                    // Attempt to retrieve the specified sft.  If it fails, we'll just do a normal instrument lookup;
                    if (File.Exists(firmwarePath))
                    {
                        FlashHeader ffh = FlashHeader.Create(firmwarePath);
                        if (ffh != null)
                        {
                            if (fh.PersonalityID == ffh.PersonalityID)
                            {
                                if (isOldInstrument)
                                {
                                    // when loading OLD boot loaders, if the loader from the instrument is older // warn
                                    // Alliance Graphics and CPU id are the same
                                    if (!(fh.CPUID < ffh.CPUID) || isBootLoader)
                                    {
                                        info.FileFlashHeaders.Add(firmwarePath, ffh);
                                    }
                                }
                                else
                                {
                                    if (!(fh.CPUID < ffh.CPUID))
                                    {
                                        if (fh.ProductID == ffh.ProductID)
                                        {
                                            info.FileFlashHeaders.Add(firmwarePath, ffh);
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }

                }

                // This scan is used when the override gave no candidate. Every scanned .sft header
                // with the instrument's PersonalityID is weighed, with different rules for old and
                // newer instruments.
                if (info.FileFlashHeaders.Count < 1)
                {
                    // search files list for matches.  makes sure that we load the latest verion
                    foreach (string filepath in _FileFlashHeaders.Keys)
                    {
                        if (fh.PersonalityID == _FileFlashHeaders[filepath].PersonalityID)
                        {
                             FlashHeader ffh = _FileFlashHeaders[filepath];

                             // For old instruments, the CPUID and ProdName limits are waived for
                             // boot loaders. Files are grouped by ProductID: a file whose
                             // ProductID no kept file has is added as its own candidate. Within
                             // one ProductID the newer major.minor wins, and an equal version with
                             // a different IMGcheckField is kept alongside. Example: with A kept
                             // (ProductID 5, 1.2), B (5, 1.3) replaces A, and C (7, 1.0) is added
                             // next to B.
                             if (isOldInstrument)
                             {

                                 if (fh.CPUID < ffh.CPUID && !isBootLoader)
                                     continue;

                                 if (fh.ProdName != ffh.ProdName && !isBootLoader) // This would indicate an SFT designed for a different machine: big warning issued.
                                     continue;

                                 if (info.FileFlashHeaders.Keys.Count == 0)
                                 {
                                     info.FileFlashHeaders.Add(filepath, ffh);
                                     continue;
                                 }

                                 // Keys are copied to an array before each loop because the loop
                                 // bodies add and remove entries, which a Dictionary does not
                                 // allow while its Keys are being enumerated.
                                 string[] keptFilePaths = new string[info.FileFlashHeaders.Keys.Count];
                                 info.FileFlashHeaders.Keys.CopyTo(keptFilePaths, 0);

                                 bool potentiallyNewBootLoader = false;
                                 foreach (string key in keptFilePaths)
                                 {
                                     if (ffh.ProductID == info.FileFlashHeaders[key].ProductID)
                                         potentiallyNewBootLoader = true;
                                 }
                                 if (!potentiallyNewBootLoader)
                                     info.FileFlashHeaders.Add(filepath, ffh);

                                 // Taken again so that the file just added, if any, is part of the
                                 // comparison. Compared with itself, it matches on version and
                                 // check field and changes nothing.
                                 keptFilePaths = new string[info.FileFlashHeaders.Keys.Count];
                                 info.FileFlashHeaders.Keys.CopyTo(keptFilePaths, 0);

                                 foreach (string key in keptFilePaths)
                                 {
                                     if (ffh.ProductID != info.FileFlashHeaders[key].ProductID)
                                         continue; // if we have two different boot loaders, we'll only load the one matching the instrument

                                     Version intermediateVersion = GetVersionFromString(info.FileFlashHeaders[key].Version);
                                     Version fileHeaderVersion = GetVersionFromString(ffh.Version);
                                     // A newer major.minor replaces the kept file with the same
                                     // ProductID. An older one is passed over, leaving the kept
                                     // file in place.
                                     if (intermediateVersion < fileHeaderVersion)
                                     {
                                         info.FileFlashHeaders.Remove(key);
                                         if (!info.FileFlashHeaders.ContainsKey(filepath))
                                             info.FileFlashHeaders.Add(filepath, ffh);
                                     }
                                     else if (intermediateVersion > fileHeaderVersion)
                                     {
                                         continue;
                                     }
                                     else
                                     {
                                         // Equal major.minor with a different image check field
                                         // keeps both files, which later counts as more than one
                                         // candidate.
                                         if (info.FileFlashHeaders[key].IMGcheckField != ffh.IMGcheckField)
                                         {
                                             if (!info.FileFlashHeaders.ContainsKey(filepath))
                                                 info.FileFlashHeaders.Add(filepath, ffh);
                                             continue;
                                         }
                                     }
                                 }
                             }
                             else
                             {
                                 // Newer instruments accept only files with the same ProductID and
                                 // a CPUID not above the instrument's. The same newest-wins rule
                                 // is then applied against every kept file, since all kept files
                                 // share that ProductID.
                                 if (fh.CPUID >= ffh.CPUID && ffh.ProductID == fh.ProductID)
                                 {
                                     if (info.FileFlashHeaders.Keys.Count == 0)
                                     {
                                         info.FileFlashHeaders.Add(filepath, ffh);
                                         continue;
                                     }

                                     string[] keptFilePaths = new string[info.FileFlashHeaders.Keys.Count];
                                     info.FileFlashHeaders.Keys.CopyTo(keptFilePaths, 0);
                                     foreach (string key in keptFilePaths)
                                     {

                                         Version intermediateVersion = GetVersionFromString(info.FileFlashHeaders[key].Version);
                                         Version fileHeaderVersion = GetVersionFromString(ffh.Version);
                                         if (intermediateVersion < fileHeaderVersion)
                                         {
                                             info.FileFlashHeaders.Remove(key);
                                             if (!info.FileFlashHeaders.ContainsKey(filepath))
                                                 info.FileFlashHeaders.Add(filepath, ffh);

                                         }
                                         else if (intermediateVersion > fileHeaderVersion)
                                         {
                                             continue;
                                         }
                                         else
                                         {
                                             if (info.FileFlashHeaders[key].IMGcheckField != ffh.IMGcheckField)
                                             {
                                                 if (!info.FileFlashHeaders.ContainsKey(filepath))
                                                     info.FileFlashHeaders.Add(filepath, ffh);
                                             }

                                         }
                                     }
                                 }
                             }
                        }
                    }
                }

                // One candidate is selected without ID checks and decides IsCurrent. A boot loader
                // is not current. Otherwise the instrument is current when its version is newer,
                // not current when the file's is newer, and on equal versions current only when
                // IMGcheckField matches. Example: instrument 2.10 against file 2.9 compares as
                // numbers, 10 against 9, so IsCurrent is true.
                if (info.FileFlashHeaders.Count == 1) // If just one compatible file was detected for this instrument, it is the version.
                {
                    IEnumerator<string> temp = info.FileFlashHeaders.Keys.GetEnumerator();
                    temp.MoveNext();
                    string key = temp.Current;
                    info.SelectFilePath(key, false);

                    if (isBootLoader)
                        info.IsCurrent = false;
                    else
                    {
                        fileVersion = GetVersionFromString(info.FileFlashHeaders[key].Version);
                        if (fileVersion < firmwareVersion)
                            info.IsCurrent = true;
                        else if (fileVersion > firmwareVersion)
                            info.IsCurrent = false;
                        else
                        {
                            if (info.InstrumentFlashHeader.IMGcheckField != info.FileFlashHeaders[key].IMGcheckField)
                                info.IsCurrent = false;
                            else
                                info.IsCurrent = true;
                        }
                    }
                }
                else
                {
                    // With several candidates no file is selected. The instrument is current only
                    // if no candidate has a newer version and every candidate with an equal
                    // version has the same IMGcheckField.
                    if (info.FileFlashHeaders.Count > 1)
                    {
                        if (isBootLoader)
                        {
                            info.IsCurrent = false;
                        }
                        else
                        {
                            bool current = true;
                            foreach (FlashHeader testCurrentFH in info.FileFlashHeaders.Values)
                            {
                                fileVersion = GetVersionFromString(testCurrentFH.Version);

                                if (fileVersion > firmwareVersion)
                                {
                                    current = false;
                                    break;
                                }

                                if (fileVersion == firmwareVersion)
                                {
                                    if (info.InstrumentFlashHeader.IMGcheckField != testCurrentFH.IMGcheckField)
                                    {
                                        current = false;
                                        break;
                                    }
                                }
                            }
                            info.IsCurrent = current;
                        }
                    }
                }
            }
            else
            {
                // With no instrument header, versions come from the loader instead, and only when
                // a file has been selected.
                if (info.IsFilePathSelected)
                {
                    try
                    {
                        Version fileVersion = GetVersionFromString(info.ILoaderInfo.FileVersion);
                        string instrumentVersion = "";
                        // A failing InstrumentVersion read is tried once more. A second failure
                        // reaches the outer catch, which marks the entry neither current nor for
                        // update.
                        try
                        {
                            instrumentVersion = info.ILoaderInfo.InstrumentVersion;
                        }
                        catch
                        {
                            instrumentVersion = info.ILoaderInfo.InstrumentVersion;
                        }
                        Version tcviVersion = GetVersionFromString(instrumentVersion);

                        // Equal versions count as current. Example: "3.1" and "3.01" both parse to
                        // 3.1, so the entry is current and not marked.
                        if (fileVersion > tcviVersion)
                            info.IsCurrent = false;
                        else if (fileVersion < tcviVersion)
                            info.IsCurrent = true;
                        else
                        {
                            info.IsCurrent = true;
                        }

                        // The only place in the class where IsMarkedForUpdate can be set to true
                        // automatically; the header path leaves it unchanged.
                        info.IsMarkedForUpdate = !info.IsCurrent;
                    }
                    catch (Exception ex)
                    {
                        AutoLogger.ErrorLog(ex, "deturmineILIVersions...investigate");
                        info.IsCurrent = false;
                        info.IsMarkedForUpdate = false;
                    }
                }
                else
                {
                    info.IsCurrent = false;
                    info.IsMarkedForUpdate = false;
                }
            
            }
        }


        #endregion Discover and Process Instruments
        #endregion

        #region Static File Helpers

        /// <summary>
        /// Treats the instrument as old when byte 1 of the array BitConverter makes from prodIDExt
        /// equals PersonalityID; on little-endian hosts that is the second-lowest byte. A null
        /// header or any other error is logged and counts as old.
        /// </summary>
        private static bool IsOldInstrument(FlashHeader fh)
        {
            try
            {

                AutoLogger.TraceLog(4, String.Format("LoaderUtility::IsOldInstrument({0})", fh.ProdName));
                return BitConverter.GetBytes(fh.prodIDExt)[1] == fh.PersonalityID;
            }
            catch (Exception ex)
            {
                AutoLogger.ErrorLog(ex, "IsOldInstrument");
                return true;
            }
        }

        /// <summary>
        /// A header not flagged as an application counts as a boot loader. The header must not be
        /// null, because ProdName is read for the trace without a catch.
        /// </summary>
        private static bool IsBootLoader(FlashHeader fh)
        {

            AutoLogger.TraceLog(4, String.Format("LoaderUtility::IsBootLoader({0})", fh.ProdName));            
            return !fh.ItisApplication;
        }

        /// <summary>
        /// Extracts a version number from free text and keeps only major and minor, returning null
        /// when no version can be built.
        /// </summary>
        private static Version GetVersionFromString(string versionString)
        {

            try
            {
                AutoLogger.TraceLog(4, String.Format("GetVersionFromString(versionString='{0}')", versionString));
                string pattern = @".*(?:(?:[^0-9, \.]{1})|(?:^))(?<version>(?<major>[0-9]+)\.(?<minor>[0-9]+)(?:\.(?<build>[0-9]+))?(?:\.(?<revision>[0-9]+))?){1}.*";
                Regex regex = new Regex(pattern);
                Match match = regex.Match(versionString);

                // When nothing matches, the group value is an empty string, new Version throws and
                // the catch returns null. A major or minor too large for an int fails the same
                // way.
                if (match.Groups["version"].Value != null)
                {
                    Version v = new Version(match.Groups["version"].Value);

                    return new Version(v.Major, v.Minor);
                }

                return null;
            }
            catch (Exception ex)
            {
                AutoLogger.ErrorLog(ex, String.Format("GetVersionFromString(versionString={0})", versionString));
                return null;
            }
        }

        #endregion
        #region Static Firmware File Helpers
        /// <summary>
        /// Without a usable search folder, only the top level of the current directory is searched;
        /// with one, the whole tree below it. Exceptions from the file system reach the caller.
        /// </summary>
        private string[] FindSFTFiles()
        {
            string[] files = null;
            if (_FirmwareSearchPath == String.Empty || !Directory.Exists(_FirmwareSearchPath))
            {
                files = Directory.GetFiles(Environment.CurrentDirectory, "*.sft", SearchOption.TopDirectoryOnly);
            }
            else
            {
                files = Directory.GetFiles(_FirmwareSearchPath, "*.sft", SearchOption.AllDirectories);
            }

            return files;
        }

        /// <summary>
        /// Backing fields for the static properties, shared by every instance; an empty
        /// _DiscoveryXml means there is no scan result yet.
        /// </summary>
        private static bool _ServiceMode = false;
        private static bool _OverrideValidation = false;
        private static bool _CopySFTtoDefaultDirectory = true;
        private static bool _DisableSFTConfigOverrides = false;
        private static string _DiscoveryXml = "";
        #endregion Static Firmware File Helpers

        #region WDHCPInstrumentInfo

        /// <summary>
        /// Holds the fields copied from one Instrument node of the discovery XML. Every value
        /// starts as an empty string, so reads before discovery give empty text rather than null.
        /// </summary>
        public class WDHCPInstrumentInfo
        {
            string _IPAddress = String.Empty;
            string _InstrumentName = String.Empty;
            string _InstrumentShortName = String.Empty;
            string _InstrumentID = String.Empty;
            string _InstrumentSerialNumber = String.Empty;
            string _InstrumentVersion = String.Empty;

            public string IPAddress    
            {
                get { return _IPAddress; }
                set { _IPAddress = value; }
            }
            public string InstrumentName    
            {
                get { return _InstrumentName; }
                set { _InstrumentName = value; }
            }
            public string InstrumentShortName    
            {
                get { return _InstrumentShortName; }
                set { _InstrumentShortName = value; }
            }
            public string InstrumentID    
            {
                get { return _InstrumentID; }
                set { _InstrumentID = value; }
            }
            public string InstrumentSerialNumber    
            {
                get { return _InstrumentSerialNumber; }
                set { _InstrumentSerialNumber = value; }
            }
            public string InstrumentVersion    
            {
                get { return _InstrumentVersion; }
                set { _InstrumentVersion = value; }
            }


        }
        #endregion WDHCPInstrumentInfo

        #region InstrumentLoadingInfo

        /// <summary>
        /// Per-instrument state linking the discovery fields, the header read from the instrument,
        /// candidate files, the selected file and the loader instance, whose state and progress
        /// events it forwards.
        /// </summary>
        public class InstrumentLoadingInfo
        {
            string _LoaderType = "ElleRel";
            /// <summary>
            /// Reads the address from the discovery info. The setter discards its value, so the
            /// address changes only through WDHCPInstrumentInfo.
            /// </summary>
            public string IPAddress    
            {
                get { return _WDHCPInstrumentInfo.IPAddress; }
                set { }
            }
            public string LoaderType    
            {
                get { return _LoaderType; }
                set { _LoaderType = value; }
            }

            WDHCPInstrumentInfo _WDHCPInstrumentInfo = new WDHCPInstrumentInfo();
            public WDHCPInstrumentInfo WDHCPInstrumentInfo
            {
                get { return _WDHCPInstrumentInfo; }
                set { _WDHCPInstrumentInfo = value; }
            }

            /// <summary>
            /// Null until a header thread reads it from the instrument. While it is null,
            /// deturmineILIVersions uses the loader's own version strings.
            /// </summary>
            FlashHeader _InstrumentFlashHeader = null;

            public FlashHeader InstrumentFlashHeader
            {
                get { return _InstrumentFlashHeader; }
                set { _InstrumentFlashHeader = value; }
            }



            string _SelectedFilePath = String.Empty;
            public string SelectedFilePath
            {
                get { return _SelectedFilePath; }
                set { _SelectedFilePath = value; }
            }
            /// <summary>
            /// True for any non-empty path; the file's existence is not checked again here.
            /// </summary>
            public bool IsFilePathSelected
            {
                get
                {
                    if (_SelectedFilePath == String.Empty)
                        return false;
                    else
                        return true;
                }
            }

            /// <summary>
            /// Validates and records a file choice. Empty input clears the selection and returns
            /// true, and a missing file returns false without change. Unless OverrideValidation is
            /// set, the loader must report a parsable FileVersion for the new file, and with
            /// checkIDs, ElleRel entries must also pass the header ID checks. Any exception, such
            /// as a null instrument header during those checks, is logged and returns false.
            /// </summary>
            public bool SelectFilePath(string filepath, bool checkIDs)
            {
                try
                {
                    if (filepath == String.Empty)
                    {
                        _SelectedFilePath = String.Empty;
                        return true;
                    }

                    if (!File.Exists(filepath))
                        return false;

                    // Only ElleRel entries cache the file header, because the checkIDs branch
                    // below reads it from this dictionary.
                    if (LoaderType == "ElleRel" && !_FileFlashHeaders.ContainsKey(filepath))
                        _FileFlashHeaders.Add(filepath, new FlashHeader(filepath));

                    if (!OverrideValidation)
                    {
                        if (ILoaderInfo != null)
                        {
                            // The loader is pointed at the new file before FileVersion is read, so
                            // the version comes from that file. On refusal the loader goes back to
                            // the old path, keeping it and _SelectedFilePath in step.
                            ILoaderInfo.FilePath = filepath;

                            Version fileVersion = GetVersionFromString(ILoaderInfo.FileVersion);


                            if (fileVersion == null)
                            {
                                ILoaderInfo.FilePath = _SelectedFilePath;
                                return false;
                            }
                        }

                        // With checkIDs, PersonalityID must match and the file's CPUID must not
                        // exceed the instrument's. ProductID must also match except on old
                        // instruments. A refused file also puts the loader back on the
                        // previously selected path.
                        if (checkIDs)
                        {
                            if (LoaderType == "ElleRel")
                            {

                                // FileFlashHeaders here is this entry's own dictionary, which the
                                // ElleRel branch above makes sure holds the file's header.
                                if (InstrumentFlashHeader.PersonalityID != FileFlashHeaders[filepath].PersonalityID)
                                {
                                    ILoaderInfo.FilePath = _SelectedFilePath;
                                    return false;
                                }

                                if (!IsOldInstrument(InstrumentFlashHeader))
                                {
                                    if (InstrumentFlashHeader.ProductID != FileFlashHeaders[filepath].ProductID)
                                    {
                                        ILoaderInfo.FilePath = _SelectedFilePath;
                                        return false;
                                    }
                                }
                                if (InstrumentFlashHeader.CPUID < FileFlashHeaders[filepath].CPUID)
                                {
                                    ILoaderInfo.FilePath = _SelectedFilePath;
                                    return false;
                                }

                            }
                        }
                    }
                    else if(ILoaderInfo != null)
                        ILoaderInfo.FilePath = filepath;

                    // Also reached with no loader and no checks, in which case only the path is
                    // recorded.
                    _SelectedFilePath = filepath;
                    return true;
                }
                catch (Exception ex)
                {
                    AutoLogger.ErrorLog(ex, "SelectFilePath");
                    return false;
                }

            }

            /// <summary>
            /// Set by deturmineILIVersions; false until a version check decides otherwise.
            /// </summary>
            bool _IsCurrent = false;
            public bool IsCurrent
            {
                get { return _IsCurrent; }
                set { _IsCurrent = value; }
            }

            /// <summary>
            /// Candidate files for this instrument. The dictionary is cleared at the start of each
            /// header-based version check and filled by deturmineILIVersions and, for ElleRel
            /// entries, by SelectFilePath.
            /// </summary>
            Dictionary<string, FlashHeader> _FileFlashHeaders = new Dictionary<string, FlashHeader>();
            public Dictionary<string, FlashHeader> FileFlashHeaders
            {
                get { return _FileFlashHeaders; }
            }

            /// <summary>
            /// LoadFirmwares only loads entries that have this set.
            /// </summary>
            bool _IsMarkedForUpdate = false;
            public bool IsMarkedForUpdate
            {
                get { return _IsMarkedForUpdate; }
                set { _IsMarkedForUpdate = value; }
            }

            /// <summary>
            /// Set to true the first time a StateChanged event finds the loader in Loading, and
            /// never cleared, so TotalPercentComplete keeps counting the entry after the load ends.
            /// </summary>
            bool _IsLoading = false;
            public bool IsLoading
            {
                get { return _IsLoading; }
            }

            bool _IsSupported = true;
            public bool IsSupported
            {
                get { return _IsSupported; }
                set { _IsSupported = value; }
            }


            ILoaderBase _ILoaderInfo = null;
            /// <summary>
            /// Stops the getter's address copying once the loader reports the same address as this
            /// entry.
            /// </summary>
            bool ipInitialized = false;
            public ILoaderBase ILoaderInfo
            {
                get 
                {
                    if (!ipInitialized && _ILoaderInfo != null)
                    {
                        if (!String.IsNullOrEmpty(IPAddress) && (String.IsNullOrEmpty(_ILoaderInfo.IPAddress) || _ILoaderInfo.IPAddress != IPAddress))
                        {
                                _ILoaderInfo.IPAddress = IPAddress;
                        }
                        if (!String.IsNullOrEmpty(_ILoaderInfo.IPAddress) && _ILoaderInfo.IPAddress == IPAddress)
                        {
                            ipInitialized = true;
                        }
                    }
                    return _ILoaderInfo;
                }
                // Needs a non-null loader, since it subscribes to the loader's StateChanged and
                // PercentChanged events.
                set 
                {
                    _ILoaderInfo = value;
                    _ILoaderInfo.StateChanged += new EventHandler(_ILoaderInfo_StateChanged);
                    _ILoaderInfo.PercentChanged += new EventHandler(_ILoaderInfo_PercentChanged);
                }
            }

            /// <summary>
            /// Reports Error when there is no loader.
            /// </summary>
            public LoadingState State
            {
                get
                {
                    if (_ILoaderInfo != null)
                        return ILoaderInfo.State;
                    else
                        return LoadingState.Error;
                }
            }

            /// <summary>
            /// Asks the instrument at this entry's address to identify itself. The result is
            /// ignored, and errors are only logged.
            /// </summary>
            public void VisualIdentify()
            {
                try
                {

                    InstrumentCommunications myComms = new InstrumentCommunications();

                    if (myComms.VisualIdentify(IPAddress, 10))
                    {
                    }
                }
                catch (Exception ex)
                {
                    AutoLogger.ErrorLog(ex, "VisualIdentify");
                }
            }


            /// <summary>
            /// Requires a loader. A loader in Loading is told to Stop, then the loading thread is
            /// aborted; if Abort throws, as it does on runtimes that do not support it, the error
            /// is only logged.
            /// </summary>
            public void StopLoad()
            {
                if (ILoaderInfo.State == LoadingState.Loading)
                {
                    ILoaderInfo.Stop();
                }
                if (LoadingThread != null)
                {
                    try
                    {
                        LoadingThread.Abort();
                    }
                    catch (Exception ex)
                    {
                        AutoLogger.ErrorLog(ex, "LoadingThread.Abort() threw an exception, not a big deal");
                    }
                }
            }

            /// <summary>
            /// Runs the loader's Start on a new background thread named after the address. It does
            /// not check the state itself; LoadFirmwares starts only Ready loaders. A second call
            /// replaces LoadingThread while the earlier thread keeps running.
            /// </summary>
            public void StartLoad()
            {
                LoadingThread = new Thread(new ThreadStart(ILoaderInfo.Start));
                LoadingThread.IsBackground = true;
                LoadingThread.Name = IPAddress;
                LoadingThread.Start();
            }


            /// <summary>
            /// 0 until the entry has been seen loading. After that, Finished, Error and Offline all
            /// count as 100, so a failed load adds a full 100 to the average. With no loader, State
            /// is Error, which gives 100 once IsLoading is set.
            /// </summary>
            public int PercentComplete
            {
                get
                {
                    if (IsLoading)
                    {
                        switch (State)
                        {
                            case LoadingState.Detected:
                            case LoadingState.Ready:
                                return 0;
                            case LoadingState.Loading:
                                return ILoaderInfo.PercentComplete;
                            case LoadingState.Finished:
                            case LoadingState.Error:
                            case LoadingState.Offline:
                                return 100;
                            default:
                                return 0;
                        }
                    }
                    return 0;
                }
            }

            public event EventHandler StateChanged;
            /// <summary>
            /// Marks the entry as loading before forwarding, so handlers reading PercentComplete
            /// already see the live value.
            /// </summary>
            public void OnStateChanged(EventArgs e)
            {
                if (State == LoadingState.Loading)
                    _IsLoading = true;
                
                if (StateChanged != null)
                    StateChanged(this, e);
            }
            void _ILoaderInfo_StateChanged(object sender, EventArgs e)
            {
                OnStateChanged(e);
            }

            public event EventHandler PercentChanged;
            public void OnPercentChanged(EventArgs e)
            {
                if (PercentChanged != null)
                    PercentChanged(this, e);
            }
            void _ILoaderInfo_PercentChanged(object sender, EventArgs e)
            {
                OnPercentChanged(e);
            }

            /// <summary>
            /// Set by StartLoad and used by StopLoad to abort the load.
            /// </summary>
            public Thread LoadingThread = null;
        }
        #endregion InstrumentLoadingInfo
    }
}
