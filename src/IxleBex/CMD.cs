using System;
using System.IO.Ports;

namespace IxleBex
{
    /// <summary>
    /// Transport outcome of one exchange. Zero is success and every failure is negative, unlike
    /// CmdResult, where failures are positive.
    /// </summary>
    internal enum CmdTransStatus
    {
        Ok                  =  0,
        ErrorUnknown        = -1,
        ErrorSendFailed     = -2,
        ErrorReceiveTimeout = -3,
        ErrorReceiveCancelled=-4,
    }

    /// <summary>
    /// Outcome of a request as reported to callers. Ok is zero, so any non-zero value is a failure.
    /// </summary>
    internal enum CmdResult
    {
        Ok                      = 0,    // Request successfully completed
        ErrorUnknown            = 1,    // Request cannot be completed due to unknown reason
        ErrorDevNotConnected    = 2,    // Device is not connected
        ErrorSendFailed         = 3,    // Failed to send data
        ErrorReceiveTimeout     = 4,    // Response timeout
        ErrorCmdCancelled       = 5,    // Request is cancelled

        ErrorInvalidRequest     = 6,    // Invalid request
        ErrorInvalidResponse    = 7,    // Invalid response
        ErrorCmdNotSupported    = 8,    // Command is not supported
        ErrorInvalidArgument    = 9,    // Invalid argument
        ErrorBusy               = 10,   // The device is busy
        ErrorStateNotAllowed    = 11,   // Not allow to request in HWS_STATE_LEGACY_FW
        ErrorInvalidAccess      = 12,   // Invalid read/write access
    }

    // Parameter unique code
    internal enum PUC 
    { 
        /// <summary>
        /// The high byte groups the codes: 0x00xx are device information, and 0x01xx are settings,
        /// with 0x010x for the CAN bus and 0x011x for data output.
        /// </summary>
        PARAM_INFO_APP_PROJECT_ID   = 0x0000,
        PARAM_INFO_APP_VARIANT_ID   = 0x0001,
        PARAM_INFO_DEV_INFO         = 0x0002,
        PARAM_INFO_APP_VERSION      = 0x0003,
        PARAM_INFO_APP_RELEASE_TIME = 0x0004,
        PARAM_INFO_HW_VERSION       = 0x0005,
        PARAM_CAN_ID                = 0x0100,
        PARAM_CAN_FRAME_FORMAT      = 0x0101,
        PARAM_CAN_BAUDRATE          = 0x0102,
        PARAM_CAN_TERM_RESISTOR     = 0x0103,
        PARAM_OBD2_PID              = 0x0110,
        PARAM_DATA_UPDATE_RATE      = 0x0111,
        PARAM_INTERFACE_TYPE        = 0x0112,
        PARAM_LAMBDA_RANGE          = 0x0113,
    }

    /// <summary>
    /// Flags, so rights combine; for example, Read | Write is 3.
    /// </summary>
    [Flags]
    enum ParamAccess
    {
        None    = 0,
        Read    = 1,
        Write   = 2,
        Execute = 4,
    }

}
