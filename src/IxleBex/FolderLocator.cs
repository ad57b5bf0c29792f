using System;
using System.IO;

namespace IxleBex
{
    /// <summary>
    /// Folders of the program. Each one exists once it has been asked for.
    /// </summary>
    static class FolderLocator
    {
        /// <summary>
        /// The program's data folder, shared by all users of this machine.
        /// </summary>
        public static string AppDataDir => Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                "Lansalio Motorsports", "ZALRONIX Device Manager"));

        public static string LogDir => Ensure(Path.Combine(AppDataDir, "Logs"));

        public static string ErrorDir => Ensure(Path.Combine(AppDataDir, "Errors"));

        /// <summary>
        /// Main firmware downloaded from the cloud.
        /// </summary>
        public static string CacheMainZalronixFirmware => Ensure(Path.Combine(AppDataDir, "Firmware", "Main"));

        /// <summary>
        /// Main firmware built into the program, beside the executable.
        /// </summary>
        public static string DefaultMainZalronixFirmware => Ensure(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware", "Main"));

        private static string Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
