/*
 * Runs firmware and software update checks against a local HTTP server that serves a fresh
 * temporary folder per test. Each test writes files under owner/repo/branch/path in that folder to
 * decide what the cloud holds. The constructor points AppSetting at the server and turns automatic
 * software updates off. Dispose puts back the three settings captured beforehand, stops the server
 * and deletes the folder. AppSetting.Instance is shared, so a test that leaves without Dispose
 * would leave the program aimed at a dead address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GitHubStandIn;
using IxleBex;
using Xunit;

namespace IxleBex.Tests
{
    /// <summary>
    /// Firmware and software updates from the cloud, on the GitHub stand-in, with AppSetting
    /// pointing the program at it.
    /// </summary>
    public class CloudTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("cloud").FullName;
        private readonly CloudStandIn _cloud;
        /// <summary>
        /// Field initializers run before the constructor body, so these fields capture the settings
        /// before the constructor overwrites them.
        /// </summary>
        private readonly string _savedAddress = AppSetting.Instance.CloudApiAddress;
        private readonly bool _savedAutoUpdate = AppSetting.Instance.SoftwareAutoUpdateEnabled;
        private readonly string _savedSkipped = AppSetting.Instance.OtaSkippedVersion;

        public CloudTests()
        {
            _cloud = new CloudStandIn(_root);
            AppSetting.Instance.CloudApiAddress = _cloud.Address;
            AppSetting.Instance.SoftwareAutoUpdateEnabled = false;
        }

        public void Dispose()
        {
            AppSetting.Instance.CloudApiAddress = _savedAddress;
            AppSetting.Instance.SoftwareAutoUpdateEnabled = _savedAutoUpdate;
            AppSetting.Instance.OtaSkippedVersion = _savedSkipped;
            _cloud.Dispose();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// The path is relative to the served folder, and its first three segments are owner, repo
        /// and branch, for example DorroTor/ZALRONIX500CAN/main/binaries/a.bin.
        /// </summary>
        private string CloudFile(string path, byte[] content)
        {
            var file = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
            return file;
        }

        /// <summary>
        /// Publishes an AssemblyInfo.cs whose AssemblyVersion line gives the version the software
        /// update check compares against.
        /// </summary>
        private void CloudVersion(Version version)
            => CloudFile("LansalioMotorsports/CanProgrammer/master/ZALRONIX Device Manager/Properties/AssemblyInfo.cs",
                         System.Text.Encoding.UTF8.GetBytes($"[assembly: AssemblyVersion(\"{version}\")]\n"));

        [Fact]
        public void CloudCheckKeepsTheNewestFirmwareOfEachTypeInTheCache()
        {
            string cache = FolderLocator.CacheMainZalronixFirmware;
            foreach (var file in Directory.GetFiles(cache)) File.Delete(file);
            File.WriteAllBytes(Path.Combine(cache, "ZALRONIX500v3CAN-v1.1.0.0-01012023.bin"), new byte[] { 1 });

            // Only the newest file carries a real image; the others hold one byte, so the byte
            // comparison below proves which one was downloaded.
            var newest = ZalronixFirmwareTests.Image();
            CloudFile("DorroTor/ZALRONIX500CAN/main/binaries/ZALRONIX500v3CAN-v1.2.0.0-01012024.bin", new byte[] { 2 });
            CloudFile("DorroTor/ZALRONIX500CAN/main/binaries/ZALRONIX500v3CAN-v1.2.0.5-01022024.bin", newest);
            CloudFile("DorroTor/ZALRONIX500CAN/main/binaries/ZALRONIX500v2CAN_r1-v1.0.1.0-01022024.bin", new byte[] { 3 });
            CloudFile("DorroTor/ZALRONIX500CAN/main/binaries/notes.txt", new byte[] { 4 });

            var vm = new ZalronixFirmwareUpdateViewModel();
            Assert.True(DeviceConnection.WaitFor(() => vm.FwCacheUpdated, 10000));
            // An ordinal sort fixes the order of the names, and "v2" comes before "v3" because '2'
            // < '3'.
            Assert.Equal(new[] { "ZALRONIX500v2CAN_r1-v1.0.1.0-01022024.bin", "ZALRONIX500v3CAN-v1.2.0.5-01022024.bin" },
                         Directory.GetFiles(cache).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(newest, File.ReadAllBytes(Path.Combine(cache, "ZALRONIX500v3CAN-v1.2.0.5-01022024.bin")));

            // The version offered for a device of that type is the cached one.
            var dev = new ZalronixDev(new SerialPortInfo { ComPortName = "/dev/null", DeviceId = "CLOUD" }) { CompatibleDevType = ZalronixDevType.ZALRONIX500v3CAN };
            vm.SelectedDev = dev;
            vm.SelectedFwSource = FirmwareSource.Cache;
            Assert.Equal(new Version(1, 2, 0, 5), vm.NewMainVersion);
            dev.Commander.Dispose();
        }

        [Fact]
        public void UpdateCheckTellsNewerSameSkippedAndUnreachable()
        {
            var local = new Version(FileVersionInfo.GetVersionInfo(typeof(AppSetting).Assembly.Location).FileVersion);
            var vm = new SoftwareUpdateViewModel();

            CloudVersion(new Version(local.Major + 1, 0, 0, 0));
            vm.CheckUpdate(false);
            Assert.True(vm.UpdateAvailable);
            Assert.True(vm.Visible);
            Assert.Contains($"v{local.Major + 1}.0.0.0 is available", vm.Info);

            // Skipping hides the notice and records the offered version. The skipped version is
            // stored in OtaSkippedVersion, which Dispose puts back.
            vm.SkipVersionCommand.Execute(null);
            Assert.False(vm.Visible);
            vm.CheckUpdate(true);
            Assert.False(vm.UpdateAvailable);
            Assert.Contains("is ignored", vm.Info);

            CloudVersion(local);
            vm.CheckUpdate(false);
            Assert.False(vm.UpdateAvailable);
            Assert.Contains("already at the latest version", vm.Info);

            // Skip had hidden the view model, so it is made visible again before the failure case.
            // Disposing the server closes its listener, so the next check cannot reach the cloud.
            // It must still leave an Error and bring WorkingProgress to 100.
            vm.Visible = true;
            _cloud.Dispose();                       // the cloud stops answering
            vm.CheckUpdate(false);
            Assert.False(vm.UpdateAvailable);
            Assert.False(string.IsNullOrEmpty(vm.Error));
            Assert.Equal(100, vm.WorkingProgress);
        }

        [Fact]
        public void MissingRepositoryOrFileIsAnError()
        {
            CloudFile("DorroTor/ZALRONIX500CAN/main/binaries/a.bin", new byte[] { 1 });
            var github = new GitHubHelper(string.Empty);
            // One .bin in the folder gives a single entry. A missing repository folder or a
            // missing file gets a 404, which Octokit raises as NotFoundException for a listing,
            // raw content and a download alike.
            Assert.Single(github.GetFileList("DorroTor", "ZALRONIX500CAN", "main", "binaries", ".bin"));
            Assert.Throws<Octokit.NotFoundException>(() => github.GetFileList("DorroTor", "Nothing", "main", "binaries", ".bin"));
            Assert.Throws<Octokit.NotFoundException>(() => github.GetRawContent("DorroTor", "ZALRONIX500CAN", "main", "binaries/b.bin"));
            Assert.Throws<Octokit.NotFoundException>(() => github.DownloadFile("DorroTor", "ZALRONIX500CAN", "main", "binaries/b.bin", Path.Combine(_root, "b.bin")));
        }
    }
}
