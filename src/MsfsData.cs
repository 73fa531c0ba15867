using Microsoft.FlightSimulator.SimConnect;
using PSX.NET.MSFS.Shared;
using System.Runtime.InteropServices;

namespace PSX.NET.MSFS.Client
{
    /// <summary>
    /// Defines a struct with the sim: one SimVar a field, in the order of the fields.
    /// </summary>
    internal static class SimVars
    {
        /// <summary>
        /// Each tuple becomes one datum, in call order. The struct T must hold matching fields in
        /// that same order and size, or the sim's bytes land in the wrong fields. All datums are
        /// added before the struct is registered.
        /// </summary>
        public static void Define<T>(SimConnect simConnect, DataDefinitions definition, params (string name, string units, SIMCONNECT_DATATYPE type)[] simVars)
        {
            foreach (var simVar in simVars)
            {
                simConnect.AddToDataDefinition(definition, simVar.name, simVar.units, simVar.type, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            simConnect.RegisterDataDefineStruct<T>(definition);
        }
    }

    /// <summary>
    /// Pack = 1 leaves no padding, so the struct is exactly its datums end to end: here one double,
    /// 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct ReceiveDataFromMSFS
    {
        public double groundAltitudeMeters;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<ReceiveDataFromMSFS>(simConnect, definition,
                ("GROUND ALTITUDE", "meters", SIMCONNECT_DATATYPE.FLOAT64));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct BatteryOutput
    {
        public double Voltage;
        /// <summary>
        /// A bool SimVar read as INT32: 0 is off, anything else on. With Pack = 1 this struct is 12
        /// bytes, the int right after the double.
        /// </summary>
        public int BatteryOn;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<BatteryOutput>(simConnect, definition,
                ("ELECTRICAL BATTERY VOLTAGE", "volts", SIMCONNECT_DATATYPE.FLOAT64),
                ("ELECTRICAL MASTER BATTERY", "bool", SIMCONNECT_DATATYPE.INT32));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct ParkingBrakeOutput
    {
        public int ParkingBrakeSet;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<ParkingBrakeOutput>(simConnect, definition,
                ("BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.INT32));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct GearOutput
    {
        /// <summary>
        /// The units "percent over 100" give 0 to 1, the same range GearModel holds.
        /// </summary>
        public double GearCenterPosition;
        public double GearLeftPosition;
        public double GearRightPosition;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<GearOutput>(simConnect, definition,
                ("GEAR CENTER POSITION", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64),
                ("GEAR LEFT POSITION", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64),
                ("GEAR RIGHT POSITION", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct FlapOutput
    {
        /// <summary>
        /// The units "percent" give 0 to 100, as FlapModel holds. Trailing edge comes first, as in
        /// the tuples below.
        /// </summary>
        public double TrailEdgeLeftPercent;
        public double TrailEdgeRightPercent;
        public double LeadEdgeLeftPercent;
        public double LeadEdgeRightPercent;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<FlapOutput>(simConnect, definition,
                ("TRAILING EDGE FLAPS LEFT PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
                ("TRAILING EDGE FLAPS RIGHT PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
                ("LEADING EDGE FLAPS LEFT PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
                ("LEADING EDGE FLAPS RIGHT PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64));
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct LightingOutput
    {
        /// <summary>
        /// Field order must follow the tuples: wing, recognition, nav, landing, taxi, logo, strobe,
        /// beacon.
        /// </summary>
        public int Wing;
        public int Reco;
        public int Nav;
        public int Landing;
        public int Taxi;
        public int Logo;
        public int Strobe;
        public int Beacon;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<LightingOutput>(simConnect, definition,
                ("LIGHT WING", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT RECOGNITION", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT NAV", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT LANDING", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT TAXI", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT LOGO", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT STROBE", "bool", SIMCONNECT_DATATYPE.INT32),
                ("LIGHT BEACON", "bool", SIMCONNECT_DATATYPE.INT32));
        }
    }

    /// <summary>
    /// Defined with the sim in MsfsLink.Connect, as COCKPIT CAMERA ZOOM in percent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct CameraOutput
    {
        /// <summary>
        /// A float is 4 bytes, so the datum defined for this struct has to be a 32-bit float; a
        /// 64-bit one would misread the value.
        /// </summary>
        public float cameraZoom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimObjectStringData
    {
        /// <summary>
        /// ByValTStr with 256 matches STRING256: a fixed 256-byte ANSI field, at most 255
        /// characters and a terminator. The struct is 512 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ATCID;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            // String SimVars take no units, so null goes in their place.
            SimVars.Define<SimObjectStringData>(simConnect, definition,
                ("TITLE", null, SIMCONNECT_DATATYPE.STRING256),
                ("ATC ID", null, SIMCONNECT_DATATYPE.STRING256));
        }
    }

    /// <summary>
    /// A traffic aircraft's state as the sim reports it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimObjectData
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public double GroundSpeed;
        /// <summary>
        /// A bool read as INT32; GetUpdateModel treats any nonzero value as on the ground.
        /// </summary>
        public int OnGround;

        public static void AddToSimConnect(SimConnect simConnect, DataDefinitions definition)
        {
            SimVars.Define<SimObjectData>(simConnect, definition,
                ("PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
                ("PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
                ("PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64),
                ("PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
                ("PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
                ("PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
                ("GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64),
                ("SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32));
        }

        /// <summary>
        /// Callsign and title come from the identification, because string data arrives under
        /// SIMOBJECT_STRING_DATA, a separate definition and request.
        /// </summary>
        public SimObjectAircraftUpdateModel GetUpdateModel(SimObjectIdentification identification)
        {
            return new SimObjectAircraftUpdateModel()
            {
                Callsign = identification.Callsign,
                Title = identification.Title,
                Latitude = Latitude,
                Longitude = Longitude,
                Altitude = Altitude,
                Pitch = Pitch,
                Bank = Bank,
                Heading = Heading,
                GroundSpeed = GroundSpeed,
                OnGround = OnGround != 0
            };
        }
    }

    /// <summary>
    /// A traffic aircraft that the sim has added, by its title and ATC id.
    /// </summary>
    public class SimObjectIdentification
    {
        public string Title { get; set; }
        /// <summary>
        /// Holds the ATC ID; updates and deletes name traffic by it.
        /// </summary>
        public string Callsign { get; set; }
    }
}
