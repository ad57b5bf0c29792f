/*
 * Exercises the command client against the device held by DeviceConnection. It covers state
 * detection, identity and version reads, live measurements, and the read, write, save and reload
 * of settings. It also covers restart, bootloader entry and the CmdResult returned on refusals,
 * silence and timeouts. Most tests start from Connected(). The detection tests instead call
 * Client.Open() themselves and then wait for the state. Each DeviceConnection is disposed by its
 * using declaration when the test ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IxleBex;
using ZalronixDevice;
using Xunit;

namespace IxleBex.Tests
{
    public class CmdClientTests
    {
        /// <summary>
        /// The variant passed to DeviceConnection must come back as ServerVariantId and, after a
        /// cast, as ServerControllerId, so each variant is compared with the ControllerId member of
        /// the same number.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void FindsTheDeviceWithItsStateIdsAndVersions(int variant)
        {
            using var c = new DeviceConnection(variant);
            c.Client.Open();
            // CheckDeviceState gets up to 3000 ms to report Application. DevConnected is then
            // polled with WaitFor rather than read once, with up to 5000 ms for it to turn true.
            Assert.Equal(DevState.Application, c.Client.CheckDeviceState(3000));
            Assert.True(DeviceConnection.WaitFor(() => c.Client.DevConnected, 5000));
            Assert.Equal(1, c.Client.ServerProjectId);
            Assert.Equal(variant, c.Client.ServerVariantId);
            Assert.Equal(new Version(1, 2, 0, 5), c.Client.ServerAppRev);
            Assert.Equal(new Version(1, 0), c.Client.ServerHwRev);
            Assert.Equal((ControllerId)variant, c.Client.ServerControllerId);
        }

        [Fact]
        public void ReadsTheDeviceInformation()
        {
            using var c = new DeviceConnection(2).Connected();
            // GetDeviceInfo hands its data back through the out parameter, and the CmdResult only
            // signals success. The description is compared with the device's own Description
            // rather than a literal, and the bootloader version 1.2 is checked separately from the
            // firmware version.
            Assert.Equal(CmdResult.Ok, c.Client.GetDeviceInfo(out var info));
            Assert.Equal(1, info.ProjectId);
            Assert.Equal(2, info.VariantId);
            Assert.Equal(c.Device.Description, info.Desc);
            Assert.Equal(new Version(1, 2, 0, 5), info.FwVersion);
            Assert.Equal("2024-05-01 12:00:00", info.FwBuildTime);
            Assert.Equal(ControllerId.ATSAMC21E18A, info.CtrlId);
            Assert.Equal(new Version(1, 0), info.HwVersion);
            Assert.Equal(new Version(1, 2), info.BlVersion);
        }

        [Fact]
        public void ReadsTheLiveMeasurements()
        {
            using var c = new DeviceConnection().Connected();
            // Lambda is compared to six decimal places, which tolerates rounding on its way
            // through the client.
            c.Device.Lambda = 0.85;
            // The test expects raw code 0x14 to come back as ZalronixErrorCode.NoSensor together
            // with its description text.
            c.Device.ErrorCode = 0x14;
            Assert.Equal(CmdResult.Ok, c.Client.GetRuntimeMeasurements(out var meas));
            Assert.Equal(0.85, meas.ZalronixLambda.Value, 6);
            Assert.Equal(ZalronixErrorCode.NoSensor, meas.ErrorCode);
            Assert.Equal("Sensor not present / HTR open", meas.ErrorDesc);

            c.Device.ErrorCode = 0x77;      // no such code
            Assert.Equal(CmdResult.Ok, c.Client.GetRuntimeMeasurements(out meas));
            // The client folds an unrecognised raw code into UnknownErrorCode. A ZalronixMeas
            // built directly keeps the raw number and shows it in decimal: 0x77 is 119.
            Assert.Equal(ZalronixErrorCode.UnknownErrorCode, meas.ErrorCode);
            // A code that no member names is shown by its number.
            Assert.Equal("119", new ZalronixMeas { ErrorCode = (ZalronixErrorCode)0x77 }.ErrorDesc);
        }

        [Fact]
        public void ReadsWritesReloadsAndSavesSettings()
        {
            using var c = new DeviceConnection().Connected();
            // ReadParam is overloaded on its out type; byte, byte[], uint and string reads all
            // appear below, each addressed by a PUC cast to int.
            Assert.Equal(CmdResult.Ok, c.Client.ReadParam((int)PUC.PARAM_INTERFACE_TYPE, out byte interfaceType));
            Assert.Equal(0, interfaceType);

            // A write is visible at once to a raw read. ReloadParams then brings back the stored
            // 0, because this write was never saved.
            Assert.Equal(CmdResult.Ok, c.Client.WriteParam((int)PUC.PARAM_INTERFACE_TYPE, (byte)5));
            Assert.Equal(CmdResult.Ok, c.Client.ReadParam((int)PUC.PARAM_INTERFACE_TYPE, out byte[] raw));
            Assert.Equal(new byte[] { 5 }, raw);
            Assert.Equal(CmdResult.Ok, c.Client.ReloadParams());
            Assert.Equal(CmdResult.Ok, c.Client.ReadParam((int)PUC.PARAM_INTERFACE_TYPE, out interfaceType));
            Assert.Equal(0, interfaceType);

            // Here SaveParams runs before ReloadParams, so the written CAN ID survives the reload.
            Assert.Equal(CmdResult.Ok, c.Client.WriteParam((int)PUC.PARAM_CAN_ID, 0x18DA28F1u));
            Assert.Equal(CmdResult.Ok, c.Client.SaveParams());
            Assert.Equal(CmdResult.Ok, c.Client.ReloadParams());
            Assert.Equal(CmdResult.Ok, c.Client.ReadParam((int)PUC.PARAM_CAN_ID, out uint canId));
            Assert.Equal(0x18DA28F1u, canId);

            Assert.Equal(CmdResult.Ok, c.Client.ReadParam((int)PUC.PARAM_INFO_DEV_INFO, out string description));
            Assert.Equal(c.Device.Description, description);
        }

        [Fact]
        public void ValueHoldingTheSyncBytesComesBackUnchanged()
        {
            using var c = new DeviceConnection().Connected();
            // The value must reach the device's stored setting 0x0100 byte for byte and read back
            // unchanged. The framing therefore has to carry these bytes as data, not as frame
            // markers.
            var sync = new byte[] { 0xAA, 0x33, 0x55, 0xCC };
            Assert.Equal(CmdResult.Ok, c.Client.WriteParam((int)PUC.PARAM_CAN_ID, sync));
            Assert.Equal(sync, c.Device.Setting(0x0100));
            Assert.Equal(CmdResult.Ok, c.Client.ReadParam((int)PUC.PARAM_CAN_ID, out byte[] raw));
            Assert.Equal(sync, raw);

            // 46 sync sequences: stuffed, the frame outgrows 256 bytes and still arrives whole (the
            // stand-in answers, refusing 230 bytes for a 4-byte setting).
            var many = Enumerable.Range(0, 230).Select(i => i % 5 < 4 ? sync[i % 5] : (byte)0).ToArray();
            // The expected answer is ErrorInvalidRequest, not a timeout, which shows the long
            // frame was received whole and answered.
            Assert.Equal(CmdResult.ErrorInvalidRequest, c.Client.WriteParam((int)PUC.PARAM_CAN_ID, many));
        }

        [Fact]
        public async Task RestartsTheDevice()
        {
            using var c = new DeviceConnection().Connected();
            // Both reset events must have fired by the time the awaited ResetDevAsync completes,
            // and the state must be back to Application.
            bool started = false, done = false;
            c.Client.EventDevResetStart += () => started = true;
            c.Client.EventDevResetDone += () => done = true;

            Assert.Equal(CmdResult.Ok, await c.Client.ResetDevAsync());
            Assert.True(started && done);
            Assert.Equal(DevState.Application, c.Client.ServerState);
        }

        [Fact]
        public async Task EntersTheBootloader()
        {
            using var c = new DeviceConnection().Connected();
            // Bootloader entry is checked from both sides: the client's ServerState and the
            // device's own Mode.
            Assert.Equal(CmdResult.Ok, await c.Client.EnterBootloaderAsync());
            Assert.Equal(DevState.Bootloader, c.Client.ServerState);
            Assert.Equal(DeviceMode.Bootloader, c.Device.Mode);
        }

        [Fact]
        public void RecognisesLegacyFirmwareAndItsVariant()
        {
            // The device starts in DeviceMode.Legacy. The client must still read the project and
            // variant IDs and report LegacyFw, yet DevConnected stays false.
            using var c = new DeviceConnection(2, DeviceMode.Legacy);
            c.Client.Open();
            Assert.Equal(DevState.LegacyFw, c.Client.WaitForDeviceState(DevState.LegacyFw, 5000));
            Assert.Equal(1, c.Client.ServerProjectId);
            Assert.Equal(2, c.Client.ServerVariantId);
            Assert.False(c.Client.DevConnected);
        }

        [Fact]
        public void NoticesADeviceThatGoesSilent()
        {
            using var c = new DeviceConnection().Connected();
            bool lost = false;
            c.Client.EventConnectionLost += () => lost = true;
            // Silencing a connected device must raise EventConnectionLost within 5000 ms and clear
            // DevConnected.
            c.Device.Silent = true;
            Assert.True(DeviceConnection.WaitFor(() => lost, 5000));
            Assert.False(c.Client.DevConnected);
        }

        [Fact]
        public void NothingAnsweringLeavesTheStateUnknown()
        {
            using var c = new DeviceConnection();
            // Silent is set before Open, so nothing ever answers. CheckDeviceState gives Unknown
            // after 3000 ms, and a later command returns ErrorDevNotConnected rather than a
            // receive timeout.
            c.Device.Silent = true;
            c.Client.Open();
            Assert.Equal(DevState.Unknown, c.Client.CheckDeviceState(3000));
            Assert.False(c.Client.DevConnected);
            Assert.Equal(CmdResult.ErrorDevNotConnected, c.Client.ReadParam((int)PUC.PARAM_CAN_ID, out byte[] _));
        }

        [Fact]
        public void RefusalsAndTimeoutsMapToTheirResults()
        {
            using var c = new DeviceConnection().Connected();
            // Each refusal maps to its own result. The unknown PUC 0x0999 gives
            // ErrorInvalidRequest, writing the read-only variant ID gives ErrorInvalidAccess, and
            // a two-byte write to a one-byte setting gives ErrorInvalidRequest.
            Assert.Equal(CmdResult.ErrorInvalidRequest, c.Client.ReadParam(0x0999, out byte[] _));
            Assert.Equal(CmdResult.ErrorInvalidAccess, c.Client.WriteParam((int)PUC.PARAM_INFO_APP_VARIANT_ID, (ushort)2));
            Assert.Equal(CmdResult.ErrorInvalidRequest, c.Client.WriteParam((int)PUC.PARAM_INTERFACE_TYPE, (ushort)2));
            // A typed read of the wrong size is refused by the client itself.
            Assert.Equal(CmdResult.ErrorUnknown, c.Client.ReadParam((int)PUC.PARAM_INTERFACE_TYPE, out ushort _));

            // Silenced only after connecting, the device leaves the request unanswered. That ends
            // in ErrorReceiveTimeout, not the ErrorDevNotConnected seen when it never answered at
            // all.
            c.Device.Silent = true;
            Assert.Equal(CmdResult.ErrorReceiveTimeout, c.Client.ReadParam((int)PUC.PARAM_CAN_ID, out byte[] _));
        }
    }
}
