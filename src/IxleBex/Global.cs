/*
 * Shared enumerations and a plain struct describing device identity, firmware sources, user roles
 * and AutoPlay content kinds. Several members carry Description attributes holding display text,
 * and none of these types has behaviour of its own.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace IxleBex
{
    [Flags]
    public enum AutorunContent
    {
        None = 0x00000000,
        AutorunInf = 0x00000002,
        AudioCD = 0x00000004,
        DVDMovie = 0x00000008,
        BlankCD = 0x00000010,
        BlankDVD = 0x00000020,
        UnknownContent = 0x00000040,
        AutoPlayPictures = 0x00000080,
        AutoPlayMusics = 0x00000100,
        AutoPlayMovies = 0x00000200,
        AutoPlayVCD = 0x00000400,
        AutoPlaySVCD = 0x00000800,
        AutoPlayDVDAudio = 0x1000,
        AutoPlayBlankBluray = 0x2000,
        AutoPlayBluray = 0x4000,
        AutoPlayCameraStorage = 0x8000,

        /// <summary>
        /// Sets every bit from 0x2 through 0x10000, which covers all named flags above but leaves
        /// out bit 0x1 and None.
        /// </summary>
        Mask = 0x0001FFFE
    }

    /// <summary>
    /// Values are fixed explicitly from 0 to 5 with None last rather than zero, so
    /// default(FirmwareSource) is BestKnown.
    /// </summary>
    enum FirmwareSource
    {
        [Description("Latest release firmware")]
        BestKnown   = 0,
        [Description("Latest firmware on cloud")]
        Cloud       = 1,
        [Description("Latest firmware downloaded from cloud")]
        Cache       = 2,
        [Description("Default firmware")]
        Default     = 3,
        [Description("Firmware selected from local machine")]
        Local       = 4,
        [Description("No firmware available")]
        None        = 5,
    }

    enum FwType
    {
        Bootloader = 0,
        Application = 1,
    }

    /// <summary>
    /// Members take implicit values, Operator 0 and Admin 1, so Operator is the default.
    /// </summary>
    enum User
    {
        [Description("Operator")]
        Operator,
        [Description("Admin")]
        Admin
    }

    /// <summary>
    /// A value type, so assignment copies it, and its string and Version fields stay null until
    /// set.
    /// </summary>
    struct DevInfo
    {
        public int          ProjectId;
        public int          VariantId;
        public string       Desc;
        public Version      FwVersion;
        public string       FwBuildTime;
        public ControllerId CtrlId;
        public Version      HwVersion;
        public Version      BlVersion;
    }

    //
    // CanId encoding rule (low byte):
    //   LX0/L8
    //   LX1/LP
    //   LX2/LS
    //
    enum DevProjectId
    {
        ZALRONIX500  = 0x01,
    }

    /// <summary>
    /// R1 and R2 share one description, so both display the same name. These values run implicitly
    /// from 0 and do not match ZALRONIX500VariantId; ZALRONIX500v3CAN is 2 here but 0x03 there.
    /// </summary>
    enum ZalronixDevType
    {
        [Description("ARF500v2CAN")]
        ZALRONIX500v2CAN_R1,
        [Description("ARF500v2CAN")]
        ZALRONIX500v2CAN_R2,
        [Description("ARF500v3CAN")]
        ZALRONIX500v3CAN,
        [Description("Unknown ZALRONIX")]
        Unknown,
    }

    enum ZALRONIX500VariantId
    {
        ZALRONIX500v2CAN_E16 = 0x01,
        ZALRONIX500v2CAN_E18 = 0x02,
        ZALRONIX500v3CAN     = 0x03,
    }

    /// <summary>
    /// Unknown has its own value 0x04 rather than zero, so an unset ControllerId field (0) matches
    /// no member.
    /// </summary>
    enum ControllerId
    {
        ATSAMC21E16A = 0x01,
        ATSAMC21E18A = 0x02,
        ATSAMC21G18A = 0x03,
        Unknown      = 0x04,
    }
}
