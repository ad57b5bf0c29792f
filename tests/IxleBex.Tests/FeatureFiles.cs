/*
 * Writes, once per test run, the feature description folder that the DeviceParams tests load. The
 * lock keeps test classes that construct at the same time from copying together.
 */
using System.IO;

namespace IxleBex.Tests
{
    /// <summary>
    /// DeviceParams indexes the relative folder "Services\Parameter\Feature description files"
    /// once; on Linux that is one folder whose name holds the backslashes. Ensure lays the shipped
    /// files there, with a file of the tests' own (project 99, variant 1), a broken one
    /// (project 99, variant 2) and one that is not XML at all, before DeviceParams is first touched.
    /// </summary>
    static class FeatureFiles
    {
        /// <summary>
        /// Verbatim string whose backslashes are part of the name, while the source folder below is
        /// built with Path.Combine.
        /// </summary>
        public const string Folder = @"Services\Parameter\Feature description files";
        private static readonly object _sync = new object();
        /// <summary>
        /// Guarded by _sync; once true, Ensure returns at once.
        /// </summary>
        private static bool _done;

        public static void Ensure()
        {
            lock (_sync)
            {
                if (_done) return;
                // CreateDirectory leaves an existing folder alone, and the copies overwrite, so
                // files left by an earlier run are replaced.
                Directory.CreateDirectory(Folder);
                foreach (var file in Directory.GetFiles(Path.Combine("Services", "Parameter", "Feature description files"), "*.xml"))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)), true);
                // The test file declares its project as 0x63, which is 99 in decimal; that is why
                // the tests load project 99.
                File.WriteAllText(Path.Combine(Folder, "test.xml"), TestFile);
                // The broken file's only Param has no PUC attribute.
                File.WriteAllText(Path.Combine(Folder, "broken.xml"),
                    "<FeatureDescription FwProjectId=\"99\" FwVariantId=\"2\"><ConditionList /><ParamList><Param ID=\"NO_PUC\" DataType=\"UINT8\"><Text>x</Text></Param></ParamList><FeatureList /></FeatureDescription>");
                // The malformed file stops in the middle of its first tag.
                File.WriteAllText(Path.Combine(Folder, "malformed.xml"), "<FeatureDescription FwProjectId=\"99\"");
                // Set only after every file is written, so if a write throws, the next call tries
                // again.
                _done = true;
            }
        }

        /// <summary>
        /// MODE's Turbo entry needs FW2, and RATE switches range and unit on FAST. BOOST exists
        /// only under FW2 and is read-only for the operator. GAIN scales by 2.5, TRIM is a raw
        /// FLOAT limited to -0.5..0.5, and the Output feature lists RATE.
        /// </summary>
        private const string TestFile = @"<FeatureDescription FwProjectId=""0x63"" FwVariantId=""1"">
  <ConditionList>
    <Condition ID=""FW2"" Type=""AND""><RequiredFwRev Min=""2.0"" /></Condition>
    <Condition ID=""FAST"" Type=""AND""><RequiredSetting Param=""MODE"" Value=""1"" /></Condition>
  </ConditionList>
  <ParamList>
    <Param ID=""MODE"" PUC=""0x0200"" DataType=""UINT8"" UIDataType=""ENUM"">
      <Text>Mode</Text>
      <Enum Text=""Slow"" Value=""0"" />
      <Enum Text=""Fast"" Value=""1"" />
      <Enum Text=""Turbo"" Value=""2"" If=""FW2"" />
      <Default Value=""0"" />
    </Param>
    <Param ID=""RATE"" PUC=""0x0201"" DataType=""UINT16"" UIDataType=""FLOAT"" Scale=""10"">
      <Text>Rate</Text>
      <Range Min=""0"" Max=""100"" IfNot=""FAST"" />
      <Range Min=""0"" Max=""500"" If=""FAST"" />
      <ExtraInfo Type=""UNIT"" Text=""Hz"" IfNot=""FAST"" />
      <ExtraInfo Type=""UNIT"" Text=""kHz"" If=""FAST"" />
    </Param>
    <Param ID=""BOOST"" PUC=""0x0202"" DataType=""UINT8"" UIDataType=""BOOL"" If=""FW2"">
      <Text>Boost</Text>
      <AccessRight Operator=""Read"" Admin=""ReadWrite"" />
    </Param>
    <Param ID=""GAIN"" PUC=""0x0203"" DataType=""UINT16"" UIDataType=""FLOAT"" Scale=""2.5""><Text>Gain</Text></Param>
    <Param ID=""TRIM"" PUC=""0x0204"" DataType=""FLOAT""><Text>Trim</Text><Range Min=""-0.5"" Max=""0.5"" /></Param>
  </ParamList>
  <FeatureList>
    <Feature><Text>Output</Text><CommonSetting Param=""RATE"" /></Feature>
  </FeatureList>
</FeatureDescription>";
    }
}
