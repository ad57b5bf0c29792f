/*
 * Checks how feature conditions decide: firmware revision bounds, required setting values, and
 * AND, OR and NOT conditions built from them, including nesting. Settings are given as a list
 * holding one UINT8 parameter with ID MODE, so a RequiredSetting is tested against its single raw
 * byte.
 */
using System;
using System.Collections.Generic;
using IxleBex;
using Xunit;

namespace IxleBex.Tests
{
    public class ConditionTests
    {
        /// <summary>
        /// Shared lower bound of 2.0 with no upper bound, used by the combination tests.
        /// </summary>
        private static readonly RequiredFwRev FromV2 = new RequiredFwRev { MinRev = new Version(2, 0) };

        /// <summary>
        /// Builds the settings list that IsSatisfied searches: one MODE parameter whose raw value
        /// is the given byte.
        /// </summary>
        private static List<Parameter> Settings(byte mode)
            => new List<Parameter> { new Parameter { Id = "MODE", RawDataType = "UINT8", UiDataType = "UINT8", RawValue = new[] { mode } } };

        /// <summary>
        /// Requirement values are strings; any bound left null is simply not set.
        /// </summary>
        private static RequiredSetting Mode(string exact = null, string min = null, string max = null)
            => new RequiredSetting { ParamId = "MODE", ExactValue = exact, MinValue = min, MaxValue = max };

        [Fact]
        public void FirmwareRevisionBoundsAreInclusiveAndUnknownPasses()
        {
            // Both ends count: 2.0 passes while 2.0.1 and 1.1 fail, and a null revision passes.
            var range = new RequiredFwRev { MinRev = new Version(1, 2), MaxRev = new Version(2, 0) };
            Assert.True(range.IsSatisfied(new Version(2, 0)));
            Assert.False(range.IsSatisfied(new Version(2, 0, 1)));
            Assert.False(range.IsSatisfied(new Version(1, 1)));
            Assert.True(range.IsSatisfied(null));
        }

        [Fact]
        public void SettingMatchesExactOrWithinBoundsAndMissingPasses()
        {
            Assert.True(Mode(exact: "3").IsSatisfied(Settings(3)));
            Assert.False(Mode(exact: "3").IsSatisfied(Settings(4)));
            Assert.True(Mode(min: "2", max: "4").IsSatisfied(Settings(4)));
            Assert.False(Mode(min: "2", max: "4").IsSatisfied(Settings(5)));
            // A setting absent from the list satisfies its requirement.
            Assert.True(Mode(exact: "3").IsSatisfied(new List<Parameter>()));
        }

        [Fact]
        public void AndNeedsEveryEntry()
        {
            // The AND mixes a revision list and a setting list, and failing either entry fails the
            // whole condition.
            var and = new Condition { Type = "AND", RequiredFwRevList = new List<RequiredFwRev> { FromV2 }, RequiredSettingList = new List<RequiredSetting> { Mode(exact: "1") } };
            Assert.True(and.IsSatisfied(new Version(2, 1), Settings(1)));
            Assert.False(and.IsSatisfied(new Version(1, 9), Settings(1)));
            Assert.False(and.IsSatisfied(new Version(2, 1), Settings(0)));
        }

        [Fact]
        public void OrNeedsOneEntry()
        {
            var or = new Condition { Type = "OR", RequiredFwRevList = new List<RequiredFwRev> { FromV2 }, RequiredSettingList = new List<RequiredSetting> { Mode(exact: "1") } };
            Assert.True(or.IsSatisfied(new Version(1, 0), Settings(1)));
            Assert.True(or.IsSatisfied(new Version(2, 0), Settings(0)));
            Assert.False(or.IsSatisfied(new Version(1, 0), Settings(0)));
            // An OR with no entries is false, even with a null revision.
            Assert.False(new Condition { Type = "OR" }.IsSatisfied(null, Settings(0)));
        }

        [Fact]
        public void NotNegatesItsFirstEntryAndNests()
        {
            // NOT with only a revision entry negates it, so 1.0 passes and 2.0 fails. Null
            // settings are fine here because no setting is consulted.
            var notV2 = new Condition { Type = "NOT", RequiredFwRevList = new List<RequiredFwRev> { FromV2 } };
            Assert.True(notV2.IsSatisfied(new Version(1, 0), null));
            Assert.False(notV2.IsSatisfied(new Version(2, 0), null));

            // NOT also wraps a condition from SubConditionList; here it inverts an AND requiring
            // MODE = 1.
            var notMode = new Condition { Type = "NOT", SubConditionList = new List<Condition> { new Condition { Type = "AND", RequiredSettingList = new List<RequiredSetting> { Mode(exact: "1") } } } };
            Assert.False(notMode.IsSatisfied(null, Settings(1)));
            Assert.True(notMode.IsSatisfied(null, Settings(2)));
        }
    }
}
