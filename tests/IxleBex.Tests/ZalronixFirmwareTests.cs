/*
 * Builds firmware images with a 128-byte descriptor at offset 40 and checks that ZalronixFirmware
 * reads its fields, or refuses a bad image with an error naming the cause. Each test writes its
 * image to a temporary file, which Dispose deletes.
 */
using System;
using System.IO;
using System.Text;
using IxleBex;
using Xunit;

namespace IxleBex.Tests
{
    public class ZalronixFirmwareTests : IDisposable
    {
        private readonly string _path = Path.GetTempFileName();

        public void Dispose() => File.Delete(_path);

        /// <summary>
        /// An image with 40 bytes of code before a 128-byte descriptor at offset 40.
        /// </summary>
        internal static byte[] Image(int project = 1, int variant = 3, string buildTime = "2024-01-02 03:04", string description = "ZALRONIX500v3CAN main")
        {
            // Sixteen bytes follow the descriptor, making 184 bytes in all, and Size must count
            // every one.
            var image = new byte[40 + 128 + 16];
            var d = new byte[128];
            // Fixed bytes at the start of the descriptor; an all-zero file lacks them and is
            // refused.
            new byte[] { 0x33, 0xCC, 0x55, 0xAA }.CopyTo(d, 0);
            d[5] = 1;
            d[6] = 1; d[7] = 2; d[8] = 0; d[9] = 5;
            // Project and variant are little-endian ushorts at offsets 12 and 14. Bytes 16 to 27
            // repeat a fixed four-byte pattern, and offset 28 holds RunAddr.
            BitConverter.GetBytes((ushort)project).CopyTo(d, 12);
            BitConverter.GetBytes((ushort)variant).CopyTo(d, 14);
            for (int i = 16; i < 28; i += 4) new byte[] { 0x3C, 0x5A, 0x5C, 0x3A }.CopyTo(d, i);
            BitConverter.GetBytes(0x4000u).CopyTo(d, 28);
            // Build time has offsets 32..63 and description 64..127. Texts of 32 and 64 characters
            // fill their whole field and are refused.
            Encoding.UTF8.GetBytes(buildTime).CopyTo(d, 32);
            Encoding.UTF8.GetBytes(description).CopyTo(d, 64);
            d.CopyTo(image, 40);
            return image;
        }

        private ZalronixFirmware Load(byte[] data)
        {
            File.WriteAllBytes(_path, data);
            return new ZalronixFirmware(_path);
        }

        [Fact]
        public void ValidImageGivesItsDescriptor()
        {
            var fw = Load(Image());
            Assert.True(fw.IsValid, fw.Error);
            Assert.Equal(new Version(1, 2, 0, 5), fw.Revision);
            Assert.Equal(FwType.Application, fw.Type);
            Assert.Equal(1, fw.ProjectId);
            Assert.Equal(3, fw.VariantId);
            Assert.Equal("2024-01-02 03:04", fw.BuildTime);
            Assert.Equal("ZALRONIX500v3CAN main", fw.Description);
            Assert.Equal(0x4000u, fw.RunAddr);
            Assert.Equal(40 + 128 + 16, fw.Size);
        }

        [Fact]
        public void RefusedImagesSayWhy()
        {
            var noDescriptor = Load(new byte[300]);
            Assert.False(noDescriptor.IsValid);
            Assert.Contains("No firmware descriptor", noDescriptor.Error);
            // Without a descriptor, ProjectId reads -1.
            Assert.Equal(-1, noDescriptor.ProjectId);

            // The image is cut 100 bytes into the 128-byte descriptor, so it is refused for its
            // file size.
            var cut = Load(Image()[..(40 + 100)]);
            Assert.False(cut.IsValid);
            Assert.Contains("file size", cut.Error);

            Assert.Contains("build time", Load(Image(buildTime: new string('9', 32))).Error);
            Assert.Contains("description", Load(Image(description: new string('d', 64))).Error);
        }
    }
}
