/*
 * Tests ZalronixDev's bootloader steps against a simulated device on a serial port. Identification
 * is checked for each of the three variants, and for a device that answers nothing. A last test
 * leaves the bootloader and then confirms, over a fresh command link, that the device is running
 * its application. Each test disposes the program's commander itself before the device is disposed
 * at the end of the method.
 */
using System;
using IxleBex;
using ZalronixDevice;
using Xunit;

namespace IxleBex.Tests
{
    /// <summary>
    /// ZalronixDev's bootloader work through the fw-bmsp stand-in, placed as Resources/fw-bmsp.exe
    /// in the tests' working directory, on the device stand-in.
    /// </summary>
    public class BootloaderTests
    {
        /// <summary>
        /// Presets DevState to Bootloader, so each call under test starts as if the device were
        /// already in its bootloader.
        /// </summary>
        private static ZalronixDev Dev(SimulatedZalronix device)
            => new ZalronixDev(new SerialPortInfo { ComPortName = device.PortName, DeviceId = "BL" }) { DevState = DevState.Bootloader };

        [Theory]
        [InlineData(1, "ZALRONIX500v2CAN_r1")]
        [InlineData(2, "ZALRONIX500v2CAN_r2")]
        [InlineData(3, "ZALRONIX500v3CAN")]
        public void IdentifiesADeviceInBootloaderByItsChipId(int variant, string prefix)
        {
            // Maps variants 1, 2, 3 to enum values 0, 1, 2, for example variant 3 to
            // (ZalronixDevType)2. This holds only while the enum's first three members stay in
            // variant order.
            var type = (ZalronixDevType)(variant - 1);
            using var device = new SimulatedZalronix(variant, DeviceMode.Bootloader);
            var dev = Dev(device);
            dev.IdentifyDev();
            Assert.Equal(type, dev.DevType);
            Assert.Equal(type, dev.CompatibleDevType);
            Assert.Equal(prefix, dev.FwNamePrefix);
            dev.Commander.Dispose();
        }

        [Fact]
        public void IdentifyingAMuteDeviceFails()
        {
            // A silent device drops all input, so identification gets no answer. The test expects
            // GenericExc and a DevType still Unknown.
            using var device = new SimulatedZalronix(3, DeviceMode.Bootloader) { Silent = true };
            var dev = Dev(device);
            Assert.Throws<GenericExc>(() => dev.IdentifyDev());
            Assert.Equal(ZalronixDevType.Unknown, dev.DevType);
            dev.Commander.Dispose();
        }

        [Fact]
        public void ExitBootloaderStartsTheApplication()
        {
            using var device = new SimulatedZalronix(3, DeviceMode.Bootloader);
            var dev = Dev(device);
            dev.ExitBootloader();
            // The bootloader connection is closed before a new link opens the same port name, so
            // only one connection holds the port.
            dev.Commander.Dispose();

            using var link = new CmdDataLink(new SerialPortInfo { ComPortName = device.PortName });
            using var client = new CmdClient(link);
            client.Open();
            // After ExitBootloader the simulated device has switched to application mode and
            // answers framed requests, which is what CheckDeviceState must see here.
            Assert.Equal(DevState.Application, client.CheckDeviceState(3000));
        }
    }
}
