/*
 * Gives each test its own temporary directory holding firmware and Bin folders and a copy of
 * AllianceLoader.dll. Each test adds leases and local InstrumentStandIn listeners and points a
 * LoaderUtility at that directory. Detect writes the lease table, starts discovery, and waits
 * until the static DiscoveryXml equals what EthernetScanClass builds from the same table. It then
 * runs detection and waits for both header events. Versions bypasses discovery and feeds one
 * instrument's header and chosen files straight to deturmineILIVersions. Dispose stops the
 * listeners and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Instrument;
using Waters;
using Waters.DALLENOR;
using WDHCPServerSvcLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALLENOR.Tests
{
    /// <summary>
    /// Runs LoaderUtility against instrument stand-ins on loopback addresses and a lease table of
    /// the test's own. LoaderUtility keeps the last discovery in static state, so the tests run
    /// one at a time.
    /// </summary>
    public class LoaderUtilityTests : IDisposable
    {
        /// <summary>
        /// Timeout in milliseconds for every wait and spin.
        /// </summary>
        private const int Wait = 20000;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh directory and lease
        /// list.
        /// </summary>
        private string _Dir = Directory.CreateTempSubdirectory("dallenor").FullName;
        private StringBuilder _Leases = new StringBuilder();
        private List<InstrumentStandIn> _Instruments = new List<InstrumentStandIn>();
        private StringWriter _InstrumentLog = new StringWriter();

        public LoaderUtilityTests()
        {
            Directory.CreateDirectory(Path.Combine(_Dir, "firmware"));
            Directory.CreateDirectory(Path.Combine(_Dir, "Bin"));
            // InstallDirectory is the temp directory, so the loader module must sit in its Bin
            // folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "AllianceLoader.dll"), Path.Combine(_Dir, "Bin", "AllianceLoader.dll"));
        }

        public void Dispose()
        {
            foreach (InstrumentStandIn instrument in _Instruments)
                instrument.Dispose();
            // Recursive delete, done after the listeners have stopped using their image files.
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void DiscoveryReadsEachInstrumentButTheFilteredType()
        {
            Instrument("127.0.0.2", "PDA", Sft("images/PDA.sft", "1.10"));
            Instrument("127.0.0.3", "TUV", Sft("images/TUV.sft", "2.00", personalityID: 8));
            // The PC lease has no listener. The shipped config filters its type, so it is expected
            // in neither the event's XML nor LoadingInfos.
            Instrument("127.0.0.4", "PC", null);
            LoaderUtility lu = NewLoaderUtility(null);
            string discoveryXml = null;
            lu.DiscoveryFinished += delegate(object sender, LoaderUtility.DiscoveryEventArgs e) { discoveryXml = e.DiscoveryXml; };

            Detect(lu);

            Assert.Contains("<Address>127.0.0.3</Address>", discoveryXml);
            Assert.DoesNotContain("127.0.0.4", discoveryXml);
            Assert.Equal(new string[] { "127.0.0.2", "127.0.0.3" }, lu.LoadingInfos.Keys.OrderBy(k => k));
            Assert.Equal("TUV", lu.LoadingInfos["127.0.0.3"].WDHCPInstrumentInfo.InstrumentShortName);
            Assert.Equal("1.10", lu.LoadingInfos["127.0.0.2"].InstrumentFlashHeader.Version);
            Assert.Equal("2.00", lu.LoadingInfos["127.0.0.3"].InstrumentFlashHeader.Version);
            // The shipped config maps neither PDA nor TUV to another loader, so both are expected
            // to get the default ElleRel.
            Assert.All(lu.LoadingInfos.Values, info => Assert.IsType<ElleRel>(info.ILoaderInfo));
            Assert.False(lu.ContainsAlliance());

            // Without a config file nothing is filtered, and discovery does not wait for one.
            LoaderUtility unconfigured = NewLoaderUtility(String.Empty);
            // With an empty config name the PC address is kept, even though nothing listens there.
            Detect(unconfigured);
            Assert.Contains("127.0.0.4", unconfigured.LoadingInfos.Keys);
        }

        [Fact]
        public void DiscoveryEndsInErrorWhenTheLeaseTableCannotBeRead()
        {
            // A missing lease file makes the lease read throw, and the test expects the static
            // DiscoveryXml to become "ERROR".
            Environment.SetEnvironmentVariable("WDHCP_LEASES", Path.Combine(_Dir, "missing.txt"));
            LoaderUtility.WDHCPDiscover();
            Assert.True(SpinWait.SpinUntil(() => LoaderUtility.DiscoveryXml == "ERROR", Wait));
            LoaderUtility lu = NewLoaderUtility(null);
            string discoveryXml = null;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            lu.DiscoveryFinished += delegate(object sender, LoaderUtility.DiscoveryEventArgs e) { discoveryXml = e.DiscoveryXml; finished.Set(); };

            // Detect is not used here because it waits for header events; only DiscoveryFinished
            // is awaited.
            lu.DetectAndProcessInstruments();

            Assert.True(finished.Wait(Wait));
            Assert.Equal("ERROR", discoveryXml);
            Assert.Empty(lu.LoadingInfos);
        }

        [Fact]
        public void ShippedConfigGivesTheAllianceInstrumentItsLoaderAndDefaultFile()
        {
            Instrument("127.0.0.2", "ALC", Sft("images/ALC.sft", "3.00", personalityID: 9));
            // The file is named as the shipped config's default for ALC and sits in the firmware
            // folder.
            string defaultFile = Sft("firmware/ALC.sft", "3.10", personalityID: 9);
            LoaderUtility lu = NewLoaderUtility(null);

            Detect(lu);

            LoaderUtility.InstrumentLoadingInfo info = lu.LoadingInfos["127.0.0.2"];
            Assert.Equal("AllianceLoader", info.LoaderType);
            // The loader's assembly must come from the Bin copy under InstallDirectory.
            Assert.Equal(Path.Combine(_Dir, "Bin", "AllianceLoader.dll"), info.ILoaderInfo.GetType().Assembly.Location);
            Assert.IsAssignableFrom<ElleRel>(info.ILoaderInfo);
            Assert.Equal(defaultFile, info.SelectedFilePath);
            Assert.True(lu.ContainsAlliance());
        }

        [Fact]
        public void ConfigLoaderWithoutDefaultFileOrModuleLeavesTheFileUnselected()
        {
            string config = Path.Combine(_Dir, "config.xml");
            // ALC maps to AllianceLoader with no DefaultFileName, and TUV maps to a loader type
            // that the Loaders section does not define.
            File.WriteAllText(config, "<LoaderConfig><Instruments><ALC><LoaderType>AllianceLoader</LoaderType></ALC>"
                + "<TUV><LoaderType>MissingLoader</LoaderType><DefaultFileName>TUV.sft</DefaultFileName></TUV></Instruments>"
                + "<Loaders><AllianceLoader><LoaderModule>AllianceLoader.dll</LoaderModule><Class>Waters.DALLENOR.AllianceLoader</Class></AllianceLoader></Loaders></LoaderConfig>");
            Instrument("127.0.0.2", "ALC", Sft("images/ALC.sft", "3.00", personalityID: 9));
            // TUV needs no listener, since only its missing loader object is checked.
            Instrument("127.0.0.3", "TUV", null);
            LoaderUtility lu = NewLoaderUtility(config);

            Detect(lu);

            Assert.Equal("AllianceLoader", lu.LoadingInfos["127.0.0.2"].LoaderType);
            Assert.False(lu.LoadingInfos["127.0.0.2"].IsFilePathSelected);
            Assert.Null(lu.LoadingInfos["127.0.0.3"].ILoaderInfo);
        }

        [Fact]
        public void FileFlashHeadersCoverSubfolders()
        {
            string top = Sft("firmware/PDA-1.20.sft", "1.20");
            string nested = Sft("firmware/old/PDA-1.05.sft", "1.05");
            File.WriteAllText(Path.Combine(_Dir, "firmware", "notes.txt"), "not firmware");
            // Both of these files are shorter than 44 bytes, and neither is expected among the
            // keys.
            File.WriteAllText(Path.Combine(_Dir, "firmware", "truncated.sft"), "too short for a header");
            LoaderUtility lu = NewLoaderUtility(null);

            Detect(lu);

            // Keys are full paths; "old" sorts before "PDA", so the nested file comes first.
            Assert.Equal(new string[] { nested, top }, lu.FileFlashHeaders.Keys.OrderBy(k => k));
            Assert.Equal("1.05", lu.FileFlashHeaders[nested].Version);
        }

        [Fact]
        public void DeturmineVersionsSelectsTheNewestCompatibleFile()
        {
            Instrument("127.0.0.2", "PDA", Sft("images/PDA.sft", "1.10"));
            Instrument("127.0.0.3", "ALC", Sft("images/ALC.sft", "3.00", personalityID: 9));
            Sft("firmware/PDA-1.05.sft", "1.05");
            // Each newer file breaks one rule: 1.30 has another PersonalityID (6 vs 7), 1.40 a
            // higher CPUID (3 vs 2), and 1.50 another ProductID (101 vs 100). 1.05 is older, which
            // leaves 1.20 as the expected choice.
            string newest = Sft("firmware/PDA-1.20.sft", "1.20");
            Sft("firmware/PDA-1.30.sft", "1.30", personalityID: 6);
            Sft("firmware/PDA-1.40.sft", "1.40", cpuID: 3);
            Sft("firmware/PDA-1.50.sft", "1.50", productID: 101);
            Sft("firmware/ALC.sft", "3.10", personalityID: 9);
            LoaderUtility lu = NewLoaderUtility(null);
            Detect(lu);

            DeturmineVersions(lu);

            Assert.Equal(newest, lu.LoadingInfos["127.0.0.2"].SelectedFilePath);
            Assert.False(lu.LoadingInfos["127.0.0.2"].IsCurrent);
            Assert.False(lu.LoadingInfos["127.0.0.3"].IsCurrent);
            // The test expects DeturmineVersions itself to mark ALC, running 3.00 against the 3.10
            // default, without the caller setting it.
            Assert.True(lu.LoadingInfos["127.0.0.3"].IsMarkedForUpdate);
        }

        /// <summary>
        /// The instrument runs 1.10 with check field 1. A file at 1.05 or 1.10 with the same check
        /// counts as current, but 1.10 with check 2 does not.
        /// </summary>
        [Theory]
        [InlineData("1.05", 1u, true)]
        [InlineData("1.10", 1u, true)]
        [InlineData("1.10", 2u, false)]
        public void OneCandidateIsCurrentUnlessNewerOrAnotherBuild(string fileVersion, uint imgCheck, bool current)
        {
            LoaderUtility lu = NewLoaderUtility(null);
            string file = Sft("firmware/PDA.sft", fileVersion, imgCheck: imgCheck);

            LoaderUtility.InstrumentLoadingInfo info = Versions(lu, Sft("images/PDA.sft", "1.10"), file);

            Assert.Equal(file, info.SelectedFilePath);
            Assert.Equal(current, info.IsCurrent);
        }

        [Fact]
        public void OldInstrumentsSkipTheProductIdAndBootLoadersAreNeverCurrent()
        {
            LoaderUtility lu = NewLoaderUtility(null);
            // This file's ProductID is 101, against 100 in both images.
            string otherProduct = Sft("firmware/other.sft", "1.20", productID: 101);

            // The high byte of prodIDExt equal to the PersonalityID marks an old instrument.
            Assert.Equal(otherProduct, Versions(lu, Sft("images/old.sft", "1.10", prodIDExt: 0x0700), otherProduct).SelectedFilePath);
            // prodIDExt 0 has high byte 0, not 7, so the product check applies and nothing is
            // selected.
            Assert.Equal(String.Empty, Versions(lu, Sft("images/new.sft", "1.10"), otherProduct).SelectedFilePath);

            // application: false writes 0 at byte 6, so ItisApplication is false and even an
            // equal-version file leaves the instrument not current.
            LoaderUtility.InstrumentLoadingInfo bootLoader = Versions(lu, Sft("images/boot.sft", "1.10", application: false), Sft("firmware/PDA.sft", "1.10"));
            Assert.False(bootLoader.IsCurrent);
        }

        [Fact]
        public void ConfigDefaultFileNameComesBeforeNewerFiles()
        {
            string config = Path.Combine(_Dir, "config.xml");
            // The config names 1.15 as PDA's default, and the test expects it to win over 1.20.
            File.WriteAllText(config, "<LoaderConfig><Instruments><PDA><DefaultFileName>PDA-1.15.sft</DefaultFileName></PDA></Instruments></LoaderConfig>");
            LoaderUtility lu = NewLoaderUtility(config);
            string configured = Sft("firmware/PDA-1.15.sft", "1.15");

            LoaderUtility.InstrumentLoadingInfo info = Versions(lu, Sft("images/PDA.sft", "1.10"), configured, Sft("firmware/PDA-1.20.sft", "1.20"));

            Assert.Equal(configured, info.SelectedFilePath);

            // A second pass after the load works the candidates out again.
            info.InstrumentFlashHeader = new FlashHeader(configured);
            // With the header now equal to the configured file's version and check field, the
            // rerun finds it current.
            lu.deturmineILIVersions(info);
            Assert.True(info.IsCurrent);
        }

        [Fact]
        public void SelectFilePathTakesOnlyCompatibleFilesUnlessOverridden()
        {
            Instrument("127.0.0.2", "PDA", Sft("images/PDA.sft", "1.10"));
            string compatible = Sft("firmware/PDA-1.20.sft", "1.20");
            string otherPersonality = Sft("firmware/TUV.sft", "2.00", personalityID: 8);
            string higherCpu = Sft("firmware/PDA-1.30.sft", "1.30", cpuID: 3);
            LoaderUtility lu = NewLoaderUtility(null);
            Detect(lu);
            LoaderUtility.InstrumentLoadingInfo info = lu.LoadingInfos["127.0.0.2"];

            // Compatible here means the same PersonalityID and a CPUID no higher. A rejected call
            // leaves the earlier selection in place, on both the info and its loader.
            Assert.True(info.SelectFilePath(compatible, true));
            Assert.False(info.SelectFilePath(otherPersonality, true));
            Assert.False(info.SelectFilePath(higherCpu, true));
            Assert.False(info.SelectFilePath(Path.Combine(_Dir, "missing.sft"), true));
            Assert.Equal(compatible, info.SelectedFilePath);
            Assert.Equal(compatible, info.ILoaderInfo.FilePath);

            // OverrideValidation is static, so the finally resets it for the tests that follow.
            LoaderUtility.OverrideValidation = true;
            try
            {
                Assert.True(info.SelectFilePath(otherPersonality, true));
                Assert.Equal(otherPersonality, info.ILoaderInfo.FilePath);
            }
            finally
            {
                LoaderUtility.OverrideValidation = false;
            }
        }

        [Fact]
        public void LoadFirmwaresLoadsTheMarkedInstruments()
        {
            string pdaImage = Sft("images/PDA.sft", "1.10");
            string alcImage = Sft("images/ALC.sft", "3.00", personalityID: 9);
            string pdaFile = Sft("firmware/PDA-1.20.sft", "1.20");
            string alcFile = Sft("firmware/ALC.sft", "3.10", personalityID: 9);
            Instrument("127.0.0.2", "PDA", pdaImage);
            Instrument("127.0.0.3", "ALC", alcImage);
            LoaderUtility lu = NewLoaderUtility(null);
            Detect(lu);
            DeturmineVersions(lu);
            List<List<LoadingState>> states = new List<List<LoadingState>>();
            int percent = 0;
            // Records each instrument's states, starting with its current one, and the highest
            // percent seen; both instruments are marked because neither is current.
            foreach (LoaderUtility.InstrumentLoadingInfo info in lu.LoadingInfos.Values)
            {
                List<LoadingState> seen = new List<LoadingState>();
                seen.Add(info.State);
                states.Add(seen);
                info.StateChanged += delegate { seen.Add(info.State); };
                info.PercentChanged += delegate { percent = Math.Max(percent, info.PercentComplete); };
                info.IsMarkedForUpdate = !info.IsCurrent;
            }

            lu.LoadFirmwares();

            // LoadFirmwares has returned, but the test still spins until every state is at or past
            // Finished.
            Assert.True(SpinWait.SpinUntil(() => lu.LoadingInfos.Values.All(info => info.State >= LoadingState.Finished), Wait));
            LoadingState[] expected = new LoadingState[] { LoadingState.Detected, LoadingState.Ready, LoadingState.Loading, LoadingState.Finished };
            Assert.All(states, seen => Assert.Equal(expected, seen));
            Assert.Equal(100, percent);
            Assert.Equal(100, lu.TotalPercentComplete);
            // The listener writes the received bytes over its image file, so each image must now
            // equal its firmware file.
            Assert.Equal(File.ReadAllBytes(pdaFile), File.ReadAllBytes(pdaImage));
            Assert.Equal(File.ReadAllBytes(alcFile), File.ReadAllBytes(alcImage));

            // A fresh LoaderUtility reads the new headers back from the instruments and must find
            // both current.
            LoaderUtility again = NewLoaderUtility(null);
            Detect(again);
            DeturmineVersions(again);
            Assert.All(again.LoadingInfos.Values, info => Assert.True(info.IsCurrent));
        }

        [Fact]
        public void StopLoadEndsTheLoadInErrorAndKeepsTheOldImage()
        {
            string image = Sft("images/PDA.sft", "1.10");
            Sft("firmware/PDA-1.20.sft", "1.20");
            Instrument("127.0.0.2", "PDA", image);
            byte[] oldImage = File.ReadAllBytes(image);
            LoaderUtility lu = NewLoaderUtility(null);
            Detect(lu);
            DeturmineVersions(lu);
            LoaderUtility.InstrumentLoadingInfo info = lu.LoadingInfos["127.0.0.2"];
            info.IsMarkedForUpdate = true;
            // Stopping on the first percent event ends the transfer after 1024 of 3044 bytes, so
            // the listener never writes its image file.
            info.PercentChanged += delegate { info.StopLoad(); };

            lu.LoadFirmwares();

            Assert.True(SpinWait.SpinUntil(() => info.State == LoadingState.Error, Wait));
            Assert.Equal(oldImage, File.ReadAllBytes(image));
        }

        [Fact]
        public void VisualIdentifyLightsTheInstrumentForTenSeconds()
        {
            Instrument("127.0.0.2", "PDA", Sft("images/PDA.sft", "1.10"));
            LoaderUtility lu = NewLoaderUtility(null);
            Detect(lu);

            // The instrument log is expected to show a 10-second identify.
            lu.LoadingInfos["127.0.0.2"].VisualIdentify();

            Assert.Contains("Identify light on for 10 seconds", _InstrumentLog.ToString());
        }

        [Fact]
        public void GetMACAddressReadsTheArpTable()
        {
            string table = Path.Combine(_Dir, "arp");
            // A table in the Linux ARP table layout, passed by file name in ARP_TABLE.
            File.WriteAllText(table, "IP address       HW type     Flags       HW address            Mask     Device\n"
                + "127.0.0.7        0x1         0x2         00:1a:2b:3c:4d:5e     *        lo\n");
            string stubs = AppContext.BaseDirectory;
            // Walks up from the base directory to the first ancestor that holds a "stubs" folder,
            // and puts that folder first on PATH.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("ARP_TABLE", table);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + path);
            try
            {
                // The expected MAC is the table's colon form with dashes; an address not in the
                // table gives an empty string.
                Assert.Equal("00-1a-2b-3c-4d-5e", LoaderUtility.GetMACAddress("127.0.0.7"));
                Assert.Equal(String.Empty, LoaderUtility.GetMACAddress("127.0.0.8"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>Writes an .sft file: the 44-byte flash header, then an image of 3000 bytes.</summary>
        private string Sft(string name, string version, byte personalityID = 7, byte cpuID = 2, UInt16 productID = 100,
            UInt16 prodIDExt = 0, bool application = true, UInt32 imgCheck = 1)
        {
            // 44 header bytes followed by a 3000-byte body: 3044 bytes in all.
            byte[] sft = new byte[FlashHeader.Length + 3000];
            // Writes each field at the offset FlashHeader reads it from.
            BitConverter.TryWriteBytes(new Span<byte>(sft, 0, 2), productID);
            BitConverter.TryWriteBytes(new Span<byte>(sft, 2, 2), prodIDExt);
            sft[4] = personalityID;
            sft[5] = cpuID;
            sft[6] = (byte)(application ? 1 : 0);
            BitConverter.TryWriteBytes(new Span<byte>(sft, 8, 4), imgCheck);
            // Name and version go into their 16-byte fields, and the zeros left after them are
            // trimmed on read.
            Encoding.ASCII.GetBytes("Detector", 0, 8, sft, 12);
            Encoding.ASCII.GetBytes(version, 0, version.Length, sft, 28);
            // Body bytes depend on the index, the check field and the version's last character:
            // with check 1 and version "1.20", byte 44 is 44 ^ 1 ^ 48 = 29.
            for (int i = FlashHeader.Length; i < sft.Length; i++)
                sft[i] = (byte)(i ^ imgCheck ^ version[version.Length - 1]);

            string path = Path.Combine(_Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, sft);
            return path;
        }

        /// <summary>Adds a lease for the instrument and, given an image, starts its stand-in.</summary>
        private void Instrument(string ipaddress, string shortName, string imagePath)
        {
            _Leases.AppendLine(String.Format("{0},{1} instrument,{1},1,{1}-0001,1.0", ipaddress, shortName));
            // A null image adds only the lease, so the address is discovered but nothing answers
            // there.
            if (imagePath == null)
                return;

            InstrumentStandIn instrument = new InstrumentStandIn(ipaddress, imagePath, _InstrumentLog);
            _Instruments.Add(instrument);
            instrument.Start();
        }

        private LoaderUtility NewLoaderUtility(string configFileName)
        {
            LoaderUtility lu = new LoaderUtility();
            lu.InstallDirectory = _Dir;
            lu.FirmwareSearchPath = Path.Combine(_Dir, "firmware");
            // Null picks the LoaderConfig.xml next to the test binaries, while an empty string is
            // passed through as it is.
            lu.ConfigFileName = configFileName ?? Path.Combine(AppContext.BaseDirectory, "LoaderConfig.xml");
            return lu;
        }

        private void Detect(LoaderUtility lu)
        {
            string leases = Path.Combine(_Dir, "leases.txt");
            File.WriteAllText(leases, _Leases.ToString());
            Environment.SetEnvironmentVariable("WDHCP_LEASES", leases);
            // Building the expected XML from the same table makes the spin wait for this test's
            // discovery, not a value left in static state by an earlier one.
            string expected = new EthernetScanClass().GetFullInstrumentList();
            LoaderUtility.WDHCPDiscover();
            Assert.True(SpinWait.SpinUntil(() => LoaderUtility.DiscoveryXml == expected, Wait));
            ManualResetEventSlim files = new ManualResetEventSlim();
            ManualResetEventSlim instruments = new ManualResetEventSlim();
            // Subscribes before starting detection so neither event can be missed.
            lu.RetrieveFileFlashHeadersFinished += delegate { files.Set(); };
            lu.RetrieveInstrumentFlashHeadersFinished += delegate { instruments.Set(); };

            lu.DetectAndProcessInstruments();

            Assert.True(files.Wait(Wait) && instruments.Wait(Wait));
        }

        private void DeturmineVersions(LoaderUtility lu)
        {
            ManualResetEventSlim finished = new ManualResetEventSlim();
            lu.DeturmineVersionsFinished += delegate { finished.Set(); };
            lu.DeturmineVersions();
            Assert.True(finished.Wait(Wait));
        }

        /// <summary>Runs the version rules for one instrument by hand against the given files.</summary>
        private LoaderUtility.InstrumentLoadingInfo Versions(LoaderUtility lu, string instrumentImage, params string[] files)
        {
            // Puts headers straight into FileFlashHeaders, keyed by path, instead of scanning the
            // firmware folder.
            foreach (string file in files)
                lu.FileFlashHeaders[file] = new FlashHeader(file);
            LoaderUtility.InstrumentLoadingInfo info = new LoaderUtility.InstrumentLoadingInfo();
            // "PDA" makes any config rules for PDA apply, as the DefaultFileName test relies on.
            info.WDHCPInstrumentInfo.InstrumentShortName = "PDA";
            info.InstrumentFlashHeader = new FlashHeader(instrumentImage);
            lu.deturmineILIVersions(info);
            return info;
        }
    }
}
