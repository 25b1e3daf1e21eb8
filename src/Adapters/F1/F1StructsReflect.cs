/*
 * Declares byte-packed structs for a packet format in which each packet starts with the same
 * header, followed by a fixed block of 22 per-car records. The motion, lap, telemetry and status
 * packets each pair F1PacketHeader with an inline array of their per-car struct, and some add
 * single fields after the array. Because Pack = 1 leaves no padding, each struct's size is just
 * the sum of its fields, and any change to one field moves every later offset.
 */
using System.Runtime.InteropServices;

namespace SolreLia.Adapters.F1
{
    /// <summary>
    /// Packs to 29 bytes (2 + five single bytes + 8 + 4 + 4 + 4 + 1 + 1), which puts m_sessionUID
    /// at the unaligned offset 7.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1PacketHeader
    {
        public ushort m_packetFormat;
        public byte m_gameYear;
        public byte m_gameMajorVersion;
        public byte m_gameMinorVersion;
        public byte m_packetVersion;
        public byte m_packetId;
        public ulong m_sessionUID;
        public float m_sessionTime;
        public uint m_frameIdentifier;
        public uint m_overallFrameIdentifier;
        public byte m_playerCarIndex;
        public byte m_secondaryPlayerCarIndex;
    }

    /// <summary>
    /// Takes 60 bytes per car: six floats, six shorts, then six floats. The direction components
    /// are stored as 16-bit integers rather than floats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1CarMotionData
    {
        public float m_worldPositionX;
        public float m_worldPositionY;
        public float m_worldPositionZ;
        public float m_worldVelocityX;
        public float m_worldVelocityY;
        public float m_worldVelocityZ;
        public short m_worldForwardDirX;
        public short m_worldForwardDirY;
        public short m_worldForwardDirZ;
        public short m_worldRightDirX;
        public short m_worldRightDirY;
        public short m_worldRightDirZ;
        public float m_gForceLateral;
        public float m_gForceLongitudinal;
        public float m_gForceVertical;
        public float m_yaw;
        public float m_pitch;
        public float m_roll;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1PacketMotionData
    {
        public F1PacketHeader m_header;
        /// <summary>
        /// The 22 records are embedded inline, so this packet is 29 + 22 × 60 = 1349 bytes, and
        /// unmarshaling always creates a 22-element array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public F1CarMotionData[] m_carMotionData;
    }

    /// <summary>
    /// Takes 57 bytes per car under Pack = 1. Each sector and delta time is split across a ushort
    /// millisecond-part field and a separate byte minutes-part field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1LapData
    {
        public uint m_lastLapTimeInMS;
        public uint m_currentLapTimeInMS;
        public ushort m_sector1TimeMSPart;
        public byte m_sector1TimeMinutesPart;
        public ushort m_sector2TimeMSPart;
        public byte m_sector2TimeMinutesPart;
        public ushort m_deltaToCarInFrontMSPart;
        public byte m_deltaToCarInFrontMinutesPart;
        public ushort m_deltaToRaceLeaderMSPart;
        public byte m_deltaToRaceLeaderMinutesPart;
        public float m_lapDistance;
        public float m_totalDistance;
        public float m_safetyCarDelta;
        public byte m_carPosition;
        public byte m_currentLapNum;
        public byte m_pitStatus;
        public byte m_numPitStops;
        public byte m_sector;
        public byte m_currentLapInvalid;
        public byte m_penalties;
        public byte m_totalWarnings;
        public byte m_cornerCuttingWarnings;
        public byte m_numUnservedDriveThroughPens;
        public byte m_numUnservedStopGoPens;
        public byte m_gridPosition;
        public byte m_driverStatus;
        public byte m_resultStatus;
        public byte m_pitLaneTimerActive;
        public ushort m_pitLaneTimeInLaneInMS;
        public ushort m_pitStopTimerInMS;
        public byte m_pitStopShouldServePen;
        public float m_speedTrapFastestSpeed;
        public byte m_speedTrapFastestLap;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1PacketLapData
    {
        public F1PacketHeader m_header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public F1LapData[] m_lapData;
        /// <summary>
        /// These two bytes follow the 22 records, so they start at offset 29 + 22 × 57 = 1283. Any
        /// size change in F1LapData moves them.
        /// </summary>
        public byte m_timeTrialPBCarIdx;
        public byte m_timeTrialRivalCarIdx;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1CarTelemetryData
    {
        public ushort m_speed;
        public float m_throttle;
        public float m_steer;
        public float m_brake;
        public byte m_clutch;
        /// <summary>
        /// A signed byte, so the gear can hold negative values.
        /// </summary>
        public sbyte m_gear;
        public ushort m_engineRPM;
        public byte m_drs;
        public byte m_revLightsPercent;
        public ushort m_revLightsBitValue;
        /// <summary>
        /// The per-wheel arrays are inline with differing element types: four ushorts (8 bytes),
        /// four bytes, four bytes, and later four floats (16 bytes). Together with the scalar
        /// fields this gives 60 bytes per car.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] m_brakesTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresSurfaceTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresInnerTemperature;
        public ushort m_engineTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] m_tyresPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_surfaceType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1PacketCarTelemetryData
    {
        public F1PacketHeader m_header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public F1CarTelemetryData[] m_carTelemetryData;
        /// <summary>
        /// The trailing fields start at 29 + 22 × 60 = 1349, making the whole packet 1352 bytes.
        /// </summary>
        public byte m_mfdPanelIndex;
        public byte m_mfdPanelIndexSecondaryPlayer;
        public sbyte m_suggestedGear;
    }

    /// <summary>
    /// Takes 55 bytes per car. The five leading bytes push m_fuelInTank and the floats after it
    /// onto unaligned offsets, starting at 5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1CarStatusData
    {
        public byte m_tractionControl;
        public byte m_antiLockBrakes;
        public byte m_fuelMix;
        public byte m_frontBrakeBias;
        public byte m_pitLimiterStatus;
        public float m_fuelInTank;
        public float m_fuelCapacity;
        public float m_fuelRemainingLaps;
        public ushort m_maxRPM;
        public ushort m_idleRPM;
        public byte m_maxGears;
        public byte m_drsAllowed;
        public ushort m_drsActivationDistance;
        public byte m_actualTyreCompound;
        public byte m_visualTyreCompound;
        public byte m_tyresAgeLaps;
        /// <summary>
        /// Signed, unlike the neighbouring byte fields, so it can carry negative values.
        /// </summary>
        public sbyte m_vehicleFiaFlags;
        public float m_enginePowerICE;
        public float m_enginePowerMGUK;
        public float m_ersStoreEnergy;
        public byte m_ersDeployMode;
        public float m_ersHarvestedThisLapMGUK;
        public float m_ersHarvestedThisLapMGUH;
        public float m_ersDeployedThisLap;
        public byte m_networkPaused;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct F1PacketCarStatusData
    {
        public F1PacketHeader m_header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public F1CarStatusData[] m_carStatusData;
    }
}
