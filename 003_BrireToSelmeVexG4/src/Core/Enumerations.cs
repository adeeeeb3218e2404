/*
 * Small enums shared across the program. Most are numbered from zero, PropsIndex fits in a byte,
 * and UsbIndicators is a flag set.
 */
using System;

namespace BrireTo.SelmeVex.G4.Core {
    // These are located here to avoid having to import them all over the place constantly
    internal enum PropsIndex : byte {
        PcMeasProps,
        SlmMeasProps,
        PcSysProps,
        SlmSysProps,
        /// <summary>
        /// System is an alias rather than a new member: it equals PcSysProps, value 2.
        /// </summary>
        System = PcSysProps,
    }

    public enum SBCUploadType
    {
        Wizard,
        IntEtFW,
        Firmware,
        Options,
    }

    public enum StateButtons {
        Run,
        Pause,
        Stop,
        Store,
        RunPending,
        Calibrating,
        Initializing,
    }

    public enum TabType {
        Unknown,
        Setup,
        CalHistory,
        AudCal,
        Meter,
        Import,
        Fft,
        Xlsx,
    }

    /// <summary>
    /// Each indicator has its own bit, so several can be set at once; Present plus UsbPower is 9.
    /// </summary>
    [Flags]
    public enum UsbIndicators {
        None        = 0,
        Present     = (1 << 0),
        ActivePrimary = (1 << 1),
        BatteryPower  = (1 << 2),
        UsbPower    = (1 << 3),
        ExternalPower = (1 << 4),
    }

    public enum UsbStorage {
        Off,
        Copy,
        Primary,
    }

    public enum VerbatimTransferFileType {
        /// <summary>
        /// Explicit codes start at 1, so the enum's default of 0 names no member.
        /// </summary>
        MeasurementProperties = 0x01,
        EventTriggers = 0x02,
        Data = 0x03,
        Firmware = 0x04,
    };

    public enum StatusType
    {
        Fast,
        Slow,
    }
}
