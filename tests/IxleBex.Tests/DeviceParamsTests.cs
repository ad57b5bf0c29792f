/*
 * Loads feature description files through DeviceParams and checks the parameter list, conversions,
 * conditions and culture handling. The files are the shipped ones for project 1 and the test files
 * for project 99 laid down by FeatureFiles.Ensure. The last test joins a loaded list to a
 * connected device and round-trips settings through ReadParam, WriteParam, SaveParams and
 * ReloadParams.
 */
using System;
using System.Globalization;
using System.Linq;
using IxleBex;
using Xunit;

namespace IxleBex.Tests
{
    public class DeviceParamsTests
    {
        /// <summary>
        /// The constructor runs before every test, but Ensure does its work only on the first call,
        /// before DeviceParams is used.
        /// </summary>
        public DeviceParamsTests() => FeatureFiles.Ensure();

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void ShippedFileDeclaresEveryParameterAsTheSetupPageExpects(int variant)
        {
            var deviceParams = DeviceParams.Load(1, variant);
            Assert.NotNull(deviceParams);
            var list = deviceParams.ParamList;
            // The sorted PUC values from the file must equal the sorted PUC enum values, so each
            // member is declared exactly once and nothing extra appears.
            Assert.Equal(Enum.GetValues(typeof(PUC)).Cast<int>().OrderBy(p => p), list.Select(p => p.Puc).OrderBy(p => p));

            // Local lookup that throws unless exactly one parameter carries the PUC.
            Parameter Puc(int puc) => list.Single(p => p.Puc == puc);
            Assert.Equal(10, Puc(0x112).EnumList.Count);        // interface type
            Assert.Equal(11, Puc(0x111).EnumList.Count);        // data size / update rate positions up to 10
            Assert.Equal(2, Puc(0x101).EnumList.Count);         // frame format
            Assert.Equal(2, Puc(0x102).EnumList.Count);

            // The values that the interface and frame format handlers write are accepted.
            var canId = Puc(0x100);
            // A leading 0x is accepted and shown back as bare upper-case hex. "2B1" is stored as
            // four little-endian bytes B1 02 00 00.
            canId.ParsedValue = "0x18DA28F1";
            Assert.Equal("18DA28F1", canId.ParsedValue);
            canId.ParsedValue = "2B1";
            Assert.Equal(new byte[] { 0xB1, 0x02, 0, 0 }, canId.RawValue);
            Puc(0x103).ParsedValue = "1";
            Assert.Equal(new byte[] { 1 }, Puc(0x103).RawValue);

            // Settings have defaults to reset to; device information is read-only.
            Assert.All(list.Where(p => p.Puc >= 0x100), p => Assert.NotNull(p.Default));
            Assert.All(list.Where(p => p.Puc < 0x100), p => Assert.Equal(ParamAccess.Read, p.OperatorAccess));
            Assert.Equal("CAN bus", canId.Feature);
        }

        [Fact]
        public void UnknownIdsAndABrokenFileGiveNull()
        {
            // A file that is not XML at all is left out; the index holds the others.
            Assert.Null(DeviceParams.Load(42, 42));
            Assert.Null(DeviceParams.Load(99, 2));
        }

        [Fact]
        public void ConditionsFollowTheFirmwareRevisionAndTheSettings()
        {
            // In the test file, MODE, RATE and BOOST depend on FW2 (firmware at least 2.0) and
            // FAST (MODE equals 1).
            var deviceParams = DeviceParams.Load(99, 1);
            var mode = deviceParams.ParamList.Single(p => p.Id == "MODE");
            var rate = deviceParams.ParamList.Single(p => p.Id == "RATE");
            var boost = deviceParams.ParamList.Single(p => p.Id == "BOOST");
            Assert.Equal("Output", rate.Feature);
            Assert.Equal(ParamAccess.Read, boost.OperatorAccess);
            Assert.Equal("0", boost.ParsedValue);               // BOOL starts at 0

            // Setting FirmwareRev re-evaluates the conditions. At 1.5, BOOST is unavailable and
            // Turbo is missing from MODE's list; at 2.1 both appear.
            deviceParams.FirmwareRev = new Version(1, 5);
            Assert.False(boost.Available);
            Assert.Equal(2, mode.EnumList.Count);
            deviceParams.FirmwareRev = new Version(2, 1);
            Assert.True(boost.Available);
            Assert.Equal("Turbo", mode.EnumList.Last().Text);

            // MODE 0 leaves FAST false, so RATE uses the raw range 0..100 and Hz. With Scale 10,
            // "30" becomes raw 300, clamped to 100 and shown as 10.
            mode.RawValue = new byte[] { 0 };
            rate.ParsedValue = "30";                            // 300 is past the slow range: clamped
            Assert.Equal("10", rate.ParsedValue);
            Assert.Equal("Hz", rate.Unit);

            // Index 1 selects value 1, so FAST holds and the raw range widens to 500. Raw 300 then
            // fits and "30" is kept.
            mode.EnumIndex = 1;                                 // Fast: the wide range and its unit
            Assert.Equal("kHz", rate.Unit);
            rate.ParsedValue = "30";
            Assert.Equal("30", rate.ParsedValue);
        }

        [Fact]
        public void FractionsAreReadWithADotUnderAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma. The test proves Scale and values still parse
            // with a dot, and the finally block restores the culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var list = DeviceParams.Load(99, 1).ParamList;
                var gain = list.Single(p => p.Id == "GAIN");
                var trim = list.Single(p => p.Id == "TRIM");
                Assert.Equal(2.5, gain.Scale);
                // With GAIN's Scale 2.5, 1.2 × 2.5 = 3, stored as UINT16 bytes 03 00.
                gain.ParsedValue = "1.2";
                Assert.Equal(new byte[] { 3, 0 }, gain.RawValue);

                // TRIM's raw type is FLOAT, so its raw value is the four bytes of 0.25f.
                trim.ParsedValue = "0.25";                      // inside -0.5 .. 0.5, kept
                Assert.Equal(BitConverter.GetBytes(0.25f), trim.RawValue);
                Assert.Equal("0.25", trim.ParsedValue);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ShippedSettingMakesTheRoundTripOnTheDevice()
        {
            using var c = new DeviceConnection(1).Connected();
            // The file is chosen by the IDs the connected device reports, here project 1 variant
            // 1.
            var list = DeviceParams.Load(c.Client.ServerProjectId, c.Client.ServerVariantId).ParamList;
            var canId = list.Single(p => p.Puc == (int)PUC.PARAM_CAN_ID);
            var interfaceType = list.Single(p => p.Puc == (int)PUC.PARAM_INTERFACE_TYPE);

            foreach (var p in new[] { canId, interfaceType })
            {
                // Fresh values from the device equal the file's defaults, and the CAN ID default
                // shows as 7E5.
                Assert.Equal(CmdResult.Ok, c.Client.ReadParam(p.Puc, out byte[] raw));
                p.RawValue = raw;
                Assert.Equal(p.Default, p.RawValue);
            }
            Assert.Equal("7E5", canId.ParsedValue);

            canId.ParsedValue = "18DA28F1";
            // Index 7 of the interface type list is the entry shown after the reload as the ECU
            // text.
            interfaceType.EnumIndex = 7;
            Assert.Equal(CmdResult.Ok, c.Client.WriteParam(canId.Puc, canId.RawValue));
            Assert.Equal(CmdResult.Ok, c.Client.WriteParam(interfaceType.Puc, interfaceType.RawValue));
            // Saving before the reload makes the written values persist; they come back through
            // RawValue into the same display text.
            Assert.Equal(CmdResult.Ok, c.Client.SaveParams());
            Assert.Equal(CmdResult.Ok, c.Client.ReloadParams());

            Assert.Equal(CmdResult.Ok, c.Client.ReadParam(canId.Puc, out byte[] canRaw));
            Assert.Equal(CmdResult.Ok, c.Client.ReadParam(interfaceType.Puc, out byte[] interfaceRaw));
            canId.RawValue = canRaw;
            interfaceType.RawValue = interfaceRaw;
            Assert.Equal("18DA28F1", canId.ParsedValue);
            Assert.Equal("ECU ISO-15765 (500K-11Bit-7E8)", interfaceType.ParsedValue);
        }
    }
}
