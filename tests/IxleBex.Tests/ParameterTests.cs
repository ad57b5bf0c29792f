/*
 * Checks conversion between a parameter's raw bytes and its display string for each data type. It
 * covers scaling, hex, enums, converters, value ranges, strings, arrays and versions.
 */
using System.Collections.Generic;
using IxleBex;
using Xunit;

namespace IxleBex.Tests
{
    public class ParameterTests
    {
        /// <summary>
        /// The UI type falls back to the raw type, and scale 1 leaves values unchanged.
        /// </summary>
        private static Parameter Param(string raw, string ui = null, double scale = 1)
            => new Parameter { RawDataType = raw, UiDataType = ui ?? raw, Scale = scale };

        [Theory]
        [InlineData("UINT8", "200", new byte[] { 200 })]
        [InlineData("UINT16", "1234", new byte[] { 0xD2, 0x04 })]
        [InlineData("INT16", "-2", new byte[] { 0xFE, 0xFF })]
        [InlineData("UINT32", "0x7E5", new byte[] { 0xE5, 0x07, 0, 0 })]
        [InlineData("INT32", "-1", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })]
        [InlineData("INT64", "-2", new byte[] { 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF })]
        public void IntegerTypesConvertLittleEndian(string type, string text, byte[] raw)
        {
            var p = Param(type);
            Assert.Equal(raw, p.GetRawFromValueStr(text));
            // A hex input is shown back in decimal: 0x7E5 is 2021.
            Assert.Equal(text.StartsWith("0x") ? "2021" : text, p.GetValueStrFromRaw(raw));
        }

        [Fact]
        public void ScaledFloatAndHexAreShownInTheirUiType()
        {
            var scaled = Param("UINT16", "FLOAT", 100);
            // UI FLOAT over UINT16 with scale 100: 2.35 × 100 = 235, stored as bytes EB 00 and
            // shown again as 2.35.
            Assert.Equal(new byte[] { 235, 0 }, scaled.GetRawFromValueStr("2.35"));
            Assert.Equal("2.35", scaled.GetValueStrFromRaw(new byte[] { 235, 0 }));

            var hex = Param("UINT32", "HEX");
            Assert.Equal(new byte[] { 0xF1, 0x28, 0xDA, 0x18 }, hex.GetRawFromValueStr("18DA28F1"));
            Assert.Equal("18DA28F1", hex.GetValueStrFromRaw(new byte[] { 0xF1, 0x28, 0xDA, 0x18 }));
            // Shown as hex, UINT64 drops leading zeros: the little-endian bytes make
            // 0x000000123456789A.
            Assert.Equal("123456789A", Param("UINT64", "HEX").GetValueStrFromRaw(new byte[] { 0x9A, 0x78, 0x56, 0x34, 0x12, 0, 0, 0 }));
        }

        [Fact]
        public void EnumShowsTheTextOfItsValueAndSelectsByIndex()
        {
            var p = Param("UINT8", "ENUM");
            p.EnumList = new List<ParamEnum> { new ParamEnum { Text = "Off", Value = 0 }, new ParamEnum { Text = "On", Value = 5 } };
            // EnumIndex is the position in EnumList, not the value; value 5 sits at position 1.
            p.RawValue = new byte[] { 5 };
            Assert.Equal("On", p.ParsedValue);
            Assert.Equal(1, p.EnumIndex);

            p.EnumIndex = 0;
            Assert.Equal(new byte[] { 0 }, p.RawValue);
            // Choosing by index writes that entry's value and marks the parameter Dirty.
            Assert.True(p.Dirty);

            p.RawValue = new byte[] { 7 };      // no such entry
            // A raw value with no matching entry shows as an empty string with index -1.
            Assert.Equal("", p.ParsedValue);
            Assert.Equal(-1, p.EnumIndex);
        }

        [Fact]
        public void OnlyAnEnabledConverterApplies()
        {
            var p = Param("UINT8");
            // A Linear converter with Arg1 2 and Arg2 3 shows raw 5 as 2 × 5 + 3 = 13 and maps 13
            // back to 5.
            var converter = new ParamConverter { Type = ParamConverter.ConverterType.Linear, Arg1 = 2, Arg2 = 3 };
            p.ConverterList = new List<ParamConverter> { converter };
            Assert.Equal("13", p.GetValueStrFromRaw(new byte[] { 5 }));
            Assert.Equal(new byte[] { 5 }, p.GetRawFromValueStr("13"));

            converter.IsEnabled = false;
            Assert.Equal("5", p.GetValueStrFromRaw(new byte[] { 5 }));
        }

        [Fact]
        public void OutOfRangeIsClampedToTheOnlyRangeAndRefusedAmongSeveral()
        {
            var p = Param("UINT8");
            p.RangeList = new List<ParamValueRange> { new ParamValueRange { Min = 10, Max = 100 } };
            // With a single range, out-of-range values are clamped: 150 becomes 100 and 3 becomes
            // 10.
            Assert.Equal(new byte[] { 100 }, p.GetRawFromValueStr("150"));
            Assert.Equal(new byte[] { 10 }, p.GetRawFromValueStr("3"));

            p.RangeList.Add(new ParamValueRange { Min = 200, Max = 210 });
            Assert.Equal(new byte[] { 205 }, p.GetRawFromValueStr("205"));
            // With two ranges, 150 fits neither one, so GetRawFromValueStr throws GenericExc.
            Assert.Throws<GenericExc>(() => p.GetRawFromValueStr("150"));

            // The editor refuses the value silently and keeps the old one.
            p.RawValue = new byte[] { 50 };
            p.ParsedValue = "150";
            Assert.Equal(new byte[] { 50 }, p.RawValue);
            Assert.False(p.Dirty);

            // A range switched off by its condition no longer counts.
            p.RangeList[1].Available = false;
            // With only the first range available, clamping applies again.
            Assert.Equal(new byte[] { 100 }, p.GetRawFromValueStr("150"));
        }

        [Fact]
        public void StringArrayAndVersionRoundTrip()
        {
            var text = Param("STRING");
            // STRING writes a trailing zero and reads up to the first zero.
            Assert.Equal(new byte[] { 0x41, 0x42, 0 }, text.GetRawFromValueStr("AB"));
            Assert.Equal("AB", text.GetValueStrFromRaw(new byte[] { 0x41, 0x42, 0, 0 }));

            var array = Param("ARRAY3");
            // ARRAYn takes dash-separated hex bytes in either case and shows them upper case with
            // leading zeros.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0 }, array.GetRawFromValueStr("0a-1b"));
            Assert.Equal("0A-1B-00", array.GetValueStrFromRaw(new byte[] { 0x0A, 0x1B, 0 }));

            var version = Param("ARRAY4", "VERSION");
            // VERSION pads the missing parts with zeros and shows all four bytes separated by
            // dots.
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, version.GetRawFromValueStr("1.2"));
            Assert.Equal("1.2.3.4", version.GetValueStrFromRaw(new byte[] { 1, 2, 3, 4 }));
        }
    }
}
