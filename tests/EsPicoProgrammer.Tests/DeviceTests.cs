using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CalnoRen.Stubs;
using Xunit;

namespace CalnoRen.Tests
{
    /// <summary>
    /// The jobs that talk to the device, each run as the built program against the device
    /// stand-in on a pseudo-terminal, with the modem-line preload library.
    /// </summary>
    public class DeviceTests
    {
        const string UUID = "0123456789ABCDEF";

        readonly Device _device;
        readonly string _imageFile = Path.GetTempFileName();

        public DeviceTests()
        {
            _device = new Device(UUID, _imageFile);
            // Serve never returns, so it runs on a background thread that does not keep the test
            // process alive.
            new Thread(_device.Serve) { IsBackground = true }.Start();
        }

        static (int exitCode, string output) Run(params string[] args)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output directory to the first ancestor holding
            // stubs/ptydtr.so, which the programmer loads through LD_PRELOAD.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ptydtr.so")))
                dir = dir.Parent;
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EsPicoProgrammer"), args)
            {
                RedirectStandardOutput = true
            };
            start.Environment["LD_PRELOAD"] = Path.Combine(dir.FullName, "stubs", "ptydtr.so");
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so the child cannot stall on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void GetUuidPrintsTheDeviceUuid()
        {
            var (exitCode, output) = Run("-get_uuid", _device.PortName);

            Assert.Equal(0, exitCode);
            Assert.Contains(UUID + "\n", output);
        }

        [Fact]
        public void ConfigWritesTheSettingsWordAndRejectsNonNumericBits()
        {
            Assert.Equal(0, Run("-config", "5", _device.PortName).exitCode);
            Assert.Equal(5u, _device.Settings);

            var (exitCode, output) = Run("-config", "abc", _device.PortName);

            Assert.Equal(1, exitCode);
            Assert.Contains("Error: Exception thrown:", output);
            // The device stores a settings word only from a well-formed S01 line, so an unchanged
            // 5 shows the rejected bits never reached it.
            Assert.Equal(5u, _device.Settings);
        }

        [Fact]
        public void LicUploadSendsTheLicenceThenSettingsZero()
        {
            string licenceFile = Path.GetTempFileName();
            // Covers the byte extremes and 0x0A, which sent raw would end the device's command
            // line early.
            byte[] licence = { 0x00, 0x7F, 0x80, 0xFF, 0x0A };
            File.WriteAllBytes(licenceFile, licence);
            Run("-config", "7", _device.PortName);

            Assert.Equal(0, Run("-lic_upload", licenceFile, _device.PortName).exitCode);
            Assert.Equal(licence, _device.Licence);
            Assert.Equal(0u, _device.Settings);
        }

        [Fact]
        public void UploadFwStoresTheFileAsSent()
        {
            string firmwareFile = Path.GetTempFileName();
            // A data line gives its length in two hex digits, at most 255 bytes, so 300 bytes take
            // at least two blocks; the fixed seed keeps the content repeatable.
            var firmware = new byte[300];
            new Random(1).NextBytes(firmware);
            File.WriteAllBytes(firmwareFile, firmware);

            var (exitCode, output) = Run("-upload_fw", firmwareFile, _device.PortName);

            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("Failed to write block", output);
            Assert.Equal(firmware, File.ReadAllBytes(_imageFile));
        }

        [Fact]
        public void MissingPortFails()
        {
            var (exitCode, output) = Run("-get_uuid", "/dev/pts/no-such-port");

            Assert.Equal(1, exitCode);
            Assert.Contains("Error: Exception thrown:", output);
        }
    }
}
