/*
 * Enumerates the device's run states and the error codes it can report, each error code paired
 * through a Description attribute with text naming its cause.
 */
using System.ComponentModel;

namespace IxleBex
{
    enum DevState
    {
        Application = 0,    // FW is running, upload bootloader firmware to go into Bootloader state
        Bootloader  = 1,    // Bootloader is running, upload FW to run FW (Application state)
        /// <summary>
        /// Restarting, LegacyFw and Unknown take implicit values 2, 3 and 4, following Bootloader =
        /// 1; inserting a member above them shifts these numbers.
        /// </summary>
        Restarting,         // Request restart
        LegacyFw,           // Legacy FW is running, restart sensor to go into Bootloader state
        Unknown,
    }

    /// <summary>
    /// The shown values group by high nibble: 0x0_ for start-up, 0x1_ for sensor power and
    /// presence, 0x4_ to 0x6_ for sensor readings, 0x3_ for supply voltage, and 0xB_ for CAN and
    /// serial faults.
    /// </summary>
    enum ZalronixErrorCode
    {
        [Description("All OK")]
        Ok                      = 0x00,
        [Description("Wide-band sensor warm-up period")]
        SensorWarmUp            = 0x01,
        [Description("Power on reset/ Init hardware")]            
        Initializing            = 0x02,
        [Description("Sensor power turned off")]
        SensorPowerOff          = 0x13,
        [Description("Sensor not present / HTR open")]              
        NoSensor                = 0x14,
        [Description("HTR shorted")]              
        SensorShorted           = 0x15,
        [Description("+Vsw less than 11V")]
        PowerLow                = 0x31,
        [Description("+Vsw higher than 28V")]
        PowerHigh               = 0x32,
        [Description("VS too high")]              
        SensorPowerHigh         = 0x41,
        [Description("RVS too high")]             
        SensorResistorHigh      = 0x51,
        [Description("2V > VP+ > 6V")]
        SensorVoltageInvalid    = 0x61,
        [Description("Invalid state")]
        InvalidState            = 0xA1,
        [Description("CAN overrun")]
        CanOverrun              = 0xB1,
        [Description("CAN passive mode")]
        CanPassiveMode          = 0xB2,
        [Description("CAN heartbeat error")]
        CanHeartbeatError       = 0xB3,
        [Description("CAN recover bus off")]
        CanRecoverError         = 0xB4,
        [Description("CAN Tx CanId collision")]
        CanTxCollision          = 0xB5,
        [Description("Serial overrun")]
        SerialOverrun           = 0xB6,
        [Description("Can overrun Lss")]
        CanOverrunLss           = 0xB7,
        [Description("Can overrun Sdo")]
        CanOverrunSdo           = 0xB8,
        [Description("Can overrun Rx")]
        CanOverrunRx            = 0xB9,
        [Description("Can overrun ECT5")]
        CanOverrunEct5          = 0xBA,

        /// <summary>
        /// Every value is explicit and fits in one byte, so casting a numeric code maps it to the
        /// member with that exact value; a number with no member still casts but matches none.
        /// </summary>
        [Description("Unknown error code")]
        UnknownErrorCode        = 0xFF,
    }
}
