/*
 * Loads a firmware image from disk and reads its metadata from a 128-byte descriptor found inside
 * the file. ReadFirmwareFile scans the bytes for the descriptor's signature and copies the
 * descriptor out. ParseFirmwareDescriptor then fills the revision, type, ids, addresses, checksum,
 * build time and description. The constructor catches any exception, file errors included, so a
 * failed load leaves IsValid false with the message in Error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IxleBex
{
    class ZalronixFirmware
    {
        public uint  StartAddr { get; private set; }
        public uint  RunAddr { get; private set; }
        public int   Size { get; private set; }
        public uint  Checksum { get; private set; }

        public string   FilePath { get; private set;}
        public string   FileName => System.IO.Path.GetFileName(FilePath);
        public bool     IsValid { get; private set; }
        public string   Error { get; private set; }
        public string   Description { get; private set; }
        public string   BuildTime { get; private set; }
        public FwType   Type { get; private set; }
        public Version  Revision { get; private set; }
        /// <summary>
        /// These stay -1 when loading fails before the descriptor is parsed.
        /// </summary>
        public int      ProjectId { get; private set; } = -1;
        public int      VariantId { get; private set; } = -1;

        public byte[]   Data { get; private set; }

        public ZalronixFirmware(string path)
        {
            try
            {
                // A bad file never makes the constructor throw, so callers must check IsValid
                // before using the other properties.
                ReadFirmwareFile(path);
                IsValid = true;
            }
            catch(Exception ex)
            {
                IsValid = false;
                Error = ex.Message;
            }
        }

        void ReadFirmwareFile(string fwFilePath)
        {
            byte[] fwData = File.ReadAllBytes(fwFilePath);
            byte[] descriptor = null;
            byte[] magic_key = { 0x33, 0xCC, 0x55, 0xAA };
            byte[] hd_key = { 0x3C, 0x5A, 0x5C, 0x3A };

            //Find out the firmware descriptor
            for (int i = 0; i < fwData.Length - magic_key.Length; i++)
            {
                // A descriptor starts where the four magic bytes are followed by three copies of
                // the second key at offsets 16, 20 and 24; the first such position in the file is
                // used.
                if (fwData[i] == magic_key[0]
                    && fwData[i + 1] == magic_key[1]
                    && fwData[i + 2] == magic_key[2]
                    && fwData[i + 3] == magic_key[3]
                    && fwData.Skip(i + 16).Take(hd_key.Length).SequenceEqual(hd_key)
                    && fwData.Skip(i + 20).Take(hd_key.Length).SequenceEqual(hd_key)
                    && fwData.Skip(i + 24).Take(hd_key.Length).SequenceEqual(hd_key)
                    )
                {
                    // A match too close to the end of the file cannot hold a full 128-byte
                    // descriptor, so the whole load fails.
                    if (fwData.Length < i + 128)
                        throw new GenericExc($"The firmware file size({fwData.Length} bytes) is invalid");

                    descriptor = new byte[128];
                    Array.Copy(fwData, i, descriptor, 0, 128);
                    break;
                }
            }

            if (descriptor == null)
                throw new GenericExc($"Format of the selected firmware is invalid: No firmware descriptor");

            ParseFirmwareDescriptor(descriptor);

            Size = fwData.Length;
            FilePath = fwFilePath;
            Data = fwData;
        }

        void ParseFirmwareDescriptor(byte[] descriptor)
        {
            // The layout is fixed: the type is at byte 5, the revision at bytes 6 to 9, and the
            // 16- and 32-bit fields at bytes 12 to 31, read in the machine's byte order
            // (little-endian on usual Windows PCs).
            var fwType = descriptor[5];
            var major_revision = descriptor[6];
            var minor_revision = descriptor[7];
            var micro_revision = descriptor[8];
            var nano_revision = descriptor[9];
            var project_code = BitConverter.ToUInt16(descriptor, 12);
            var variant_code = BitConverter.ToUInt16(descriptor, 14);
            var start_addr = BitConverter.ToUInt32(descriptor, 16);
            var size = BitConverter.ToUInt32(descriptor, 20);
            var checksum = BitConverter.ToUInt32(descriptor, 24);
            var run_addr = BitConverter.ToUInt32(descriptor, 28);

            //Bytes 32 to 63 of the descriptor are the firmware build time
            int length = 0;
            // Counts the bytes up to the first zero within bytes 32 to 63; with no zero the count
            // reaches 32 and the load is rejected.
            for(; descriptor[32 + length] != 0 && length < 32; length++) //The string ends with "\0" 
            { }

            //The build time area's length is beyond 32 bytes
            if (length == 32)
                throw new GenericExc("Firmware build time format is invalid");

            byte[] bytes = new byte[length];
            Array.Copy(descriptor, 32, bytes, 0, length);
            var buildTime = Encoding.UTF8.GetString(bytes);

            //The next 64 bytes of the descriptor are firmware description 
            length = 0;
            // Same scan over bytes 64 to 127, the end of the descriptor; the limit of 64 keeps the
            // index inside the array.
            for (; length < 64 && descriptor[64 + length] != 0; length++) //The string ends with "\0" 
            { }

            //The description area's length is beyond 64 bytes
            if (length == 64)
                throw new GenericExc("Firmware description format is invalid");

            bytes = new byte[length];
            Array.Copy(descriptor, 64, bytes, 0, length);
            var description = Encoding.UTF8.GetString(bytes);

            Description = description;
            // Any nonzero type byte maps to Application.
            Type = fwType == 0 ? FwType.Bootloader : FwType.Application;
            // Each revision byte becomes one component, e.g. bytes 1, 2, 0, 7 give 1.2.0.7.
            Revision = new Version(major_revision, minor_revision, micro_revision, nano_revision);
            BuildTime = buildTime;
            Size = (int)size;
            ProjectId = project_code;
            VariantId = variant_code;
            RunAddr = run_addr;
            StartAddr = start_addr;
            Checksum = checksum;
        }
    }
}
