namespace PSX.NET.MSFS.Client
{
    /// <summary>
    /// Ids of the data definitions, of the sim's and of the client data areas.
    /// </summary>
    public enum DataDefinitions
    {
        // Starts at 1, clear of the id 0 that MsfsLink's flight model client data definition takes.
        InitialPosition = 1,
        ReceiveDataFromMSFS,
        BatteryOutput,
        ParkingBrakeOutput,
        GearOutput,
        FlapOutput,
        LightingOutput,
        CameraOutput,
        SquawkboxTransponderIdent,
        SquawkboxTransponderMode,
        SIMOBJECT_STRING_DATA,
        SIMOBJECT_DATA,
        SimObjectWasmStatus,
        SimObjectWasmUpdate,
        SimObjectWasmDelete
    }

    /// <summary>
    /// Client events mapped to the sim's events, and the system events subscribed to.
    /// </summary>
    public enum Events
    {
        CLOCK_SECONDS_ZERO,
        ZULU_MINUTES_SET,
        ZULU_HOURS_SET,
        ZULU_DAY_SET,
        ZULU_YEAR_SET,
        FREEZE_ALTITUDE_SET,
        FREEZE_ATTITUDE_SET,
        FREEZE_LATITUDE_LONGITUDE_SET,
        XPNDR_SET,
        COM_RADIO_SET,
        COM_STBY_RADIO_SET,
        COM2_RADIO_SET,
        COM2_STBY_RADIO_SET,
        COM1_TRANSMIT_SELECT,
        COM2_TRANSMIT_SELECT,
        COM_RECEIVE_ALL_SET,
        OBJECT_ADDED,
        OBJECT_REMOVED
    }

    public enum GroupId
    {
        NONE
    }

    public enum NotificationGroups
    {
        GROUP0
    }

    public enum DataRequests
    {
        SIMOBJECT_DATA,
        SIMOBJECT_STRING
    }

    /// <summary>
    /// Client data areas shared with the sim-side modules.
    /// </summary>
    public enum ClientData
    {
        UserObjectLink,
        SquawkBox,
        SimObjectLink
    }
}
