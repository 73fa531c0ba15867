/*
 * Passes the Shared model objects to the simulator over SimConnect and tracks other aircraft the
 * simulator reports. Most Set* methods return at once while Connected is false; the rest turn each
 * model into SimConnect data writes, client events or client-data strings. A 10-second timer calls
 * Connect while Connected is false. Connect registers the definitions, event mappings and
 * client-data areas, but Connected only turns true when the open message is dispatched through
 * MsfsReceiveMessage. Inside that pump, user-aircraft data is cached in dataFromMSFS, and in
 * Publish mode other aircraft are identified, tracked in simObjects, and their updates and
 * removals are pushed onto the shared publish queue.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Timers;

namespace PSX.NET.MSFS.Client
{
    class MsfsLink
    {
        // User-defined win32 event
        internal const int WM_USER_SIMCONNECT = 0x0402;

        /// <summary>
        /// Taken around the SetDataOnSimObject, SetClientData and TransmitClientEvent calls in the
        /// Set* paths, so two of those calls never overlap on the connection.
        /// </summary>
        private object simConnectLock = new object(); 

        /// <summary>
        /// Stays false until SetFlightModel sends its one-off InitialPosition write. It is public
        /// and is passed by ref to MsfsAutomation.FlyNow, so code outside can clear it. Once it is
        /// false again, the next SetFlightModel places the aircraft again.
        /// </summary>
        public bool InitialInjectionSuccess = false;

        //Time Zone cache for this sim
        private int msfsTimeOffSet;

        /// <summary>
        /// Set from outside. SetLighting sends it as COCKPIT CAMERA ZOOM in percent, but only while
        /// setZoom is true.
        /// </summary>
        public float cameraZoom;

        public bool setZoom = false;

        /// <summary>
        /// 1 when the last flight model said the aircraft is not in flight, 0 otherwise. It is
        /// copied into InitialPosition.OnGround.
        /// </summary>
        public int IsSimOnGround = 0;
        /// <summary>
        /// Ident value from the previous SetTransponder call. It lets the ident byte be written
        /// only when Ident changes from false to true.
        /// </summary>
        private bool identHistory;

        /// <summary>
        /// Mirrors SimControlModel.HoldVisTime. While it is true, SetTimeInMSFS re-sends the held
        /// date and time instead of the incoming one.
        /// </summary>
        private bool dontUpdateMSFSTime = false;

        /// <summary>
        /// Calls Connect every 10 seconds while Connected is false. Nothing in this class disables
        /// it, so ticks continue after connecting but do nothing then.
        /// </summary>
        private System.Timers.Timer connectTimer = new System.Timers.Timer();
        /// <summary>
        /// Set true only by the SimConnect open message. Set false by the quit message or by a
        /// failure in Connect or MsfsReceiveMessage.
        /// </summary>
        public bool Connected = false;
        /// <summary>
        /// Last time passed to SetTime. SetSimControl re-sends it when the time offset changes.
        /// </summary>
        Shared.TimeModel timeModelCache;
        /// <summary>
        /// Replaced once a second with user-aircraft data. SetFlightModel reads its
        /// groundAltitudeMeters into the flight-model string.
        /// </summary>
        public ReceiveDataFromMSFS dataFromMSFS;
        /// <summary>
        /// Kept from the last Connect call, together with the router mode below, so timer ticks
        /// reconnect with the same window and mode.
        /// </summary>
        nint simConnectHWnd;
        SimObjectRouterMode simObjectRouterMode;
        public SimConnect simConnect;
        /// <summary>
        /// Aircraft identified in Publish mode, keyed by SimConnect object ID. An entry exists from
        /// the string-data reply until the object's removal event.
        /// </summary>
        Dictionary<uint, SimObjectIdentification> simObjects = new Dictionary<uint, SimObjectIdentification>();
        /// <summary>
        /// Latest flight data per tracked object ID, overwritten on each update.
        /// </summary>
        Dictionary<uint, SimObjectData> cachedSimObjectFlightData = new Dictionary<uint, SimObjectData>();
        /// <summary>
        /// The constructor replaces this initial instance with the caller's queue, so update and
        /// delete models land where the caller reads them.
        /// </summary>
        readonly BlockingCollection<Object> simObjectPubQueue = new BlockingCollection<Object>();

        /// <summary>
        /// Date, hour and minute last sent while time was not held; the hold branch of
        /// SetTimeInMSFS re-sends these. heldHours already includes the offset.
        /// </summary>
        private int heldYear = 0;
        private int heldDay = 0;
        private int heldHours = 0;
        private int heldMinutes = 0;

        /// <summary>
        /// Starts the reconnect timer right away. Ticks use simConnectHWnd and simObjectRouterMode
        /// as stored by the most recent Connect call.
        /// </summary>
        public MsfsLink(BlockingCollection<Object> simobjectPubQueue)
        {
            simObjectPubQueue = simobjectPubQueue;
            SetupTimer();
        }

        /// <summary>
        /// Sequential, byte-packed wrapper, so SetClientData marshals the text as one fixed
        /// 256-element inline string, the same size as MESSAGE_SIZE. Text beyond the field's
        /// capacity is truncated by the marshaler.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct String256
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Value;
        };
		/// <summary>
		/// Name of the client data area that carries the flight-model string. With SimConnect
		/// client data, both sides map the same name to reach the same area.
		/// </summary>
		const string CLIENT_DATA_NAME_COMMAND = "PSX.NET.MSFS.WASM.UserObject";
		/// <summary>
		/// Size in bytes of that area, and of its single definition at offset 0.
		/// </summary>
		private const int MESSAGE_SIZE = 256;

		/// <summary>
		/// FlightModel (value 0) names the one definition that covers the whole area.
		/// </summary>
		private enum ClientDataDefinitionID
		{
			FlightModel
		}

		/// <summary>
		/// Only the inboard leading- and trailing-edge values are forwarded. They are written as
		/// one record to object 0, which SimConnect treats as the user aircraft.
		/// </summary>
		public void SetFlap(Shared.FlapModel flapModel)
        {
            if (!Connected) return;

            //Instance vars
            var msfsFlapModel = new FlapOutput()
            {
                TrailEdgeLeftPercent = flapModel.TrailingEdgeInboardL,
                TrailEdgeRightPercent = flapModel.TrailingEdgeInboardR,
                LeadEdgeLeftPercent = flapModel.LeadingEdgeInboardL,
                LeadEdgeRightPercent = flapModel.LeadingEdgeInboardR

            };

            //Send to Sim
            lock (simConnectLock)
            {
                simConnect.SetDataOnSimObject(DataDefinitions.FlapOutput, 0, 0, msfsFlapModel);
            }
        }

        /// <summary>
        /// The center gear gets the larger of the two body gear values, and the wing gears map
        /// straight across. For example, body L 0.3 and body R 0.8 give a center value of 0.8.
        /// </summary>
        public void SetGear(Shared.GearModel gearModel)
        {
            if (!Connected) return;

            GearOutput gearOutput = new GearOutput()
            {
                GearCenterPosition = Math.Max(gearModel.GearBodyL, gearModel.GearBodyR),
                GearLeftPosition = gearModel.GearWingL,
                GearRightPosition = gearModel.GearWingR
            };
            lock (simConnectLock)
            {
                simConnect.SetDataOnSimObject(DataDefinitions.GearOutput, 0, 0, gearOutput);
            }
        }

        /// <summary>
        /// Returns while disconnected, takes simConnectLock, and drops any COMException, so a
        /// failed event never reaches the caller.
        /// </summary>
        private void TransmitClientEvent(uint objectId, Events e, uint data, GroupId groupId, SIMCONNECT_EVENT_FLAG flags)
        {
            if (!Connected) return;

            try
            {
                lock (simConnectLock)
                {
                    simConnect.TransmitClientEvent(
                    objectId,
                    e,
                    data,
                    groupId,
                    flags);
                }

            }
            catch (System.Runtime.InteropServices.COMException)
            {

            }
        }

        /// <summary>
        /// Index 1 selects the COM1 events and any other value selects COM2; active picks the
        /// active or standby setter. The frequency is passed through unchanged, so callers supply
        /// it already encoded, as SetRadios does with its Bcd16 values.
        /// </summary>
        private void SetFrequencyInSim(byte index, bool active, uint frequency)
        {
            TransmitClientEvent(
                0,
                (index == 1) ? (active ? Events.COM_RADIO_SET : Events.COM_STBY_RADIO_SET)
                : (active ? Events.COM2_RADIO_SET : Events.COM2_STBY_RADIO_SET),
                frequency,
                GroupId.NONE,
                SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// The code must already be BCD, e.g. 0x1200 for squawk 1200; SetTransponder converts it
        /// before calling.
        /// </summary>
        public void SetTransponderCode(ushort code)
        {
            TransmitClientEvent(
                0,
                Events.XPNDR_SET,
                code,
                GroupId.NONE,
                SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Packs each decimal digit into its own 4-bit nibble, lowest digit first. For 7700, the
        /// digits 0, 0, 7, 7 go in at shifts 0, 4, 8 and 12, giving 0x7700 (30464). An input of 0
        /// skips the loop and returns 0.
        /// </summary>
        private uint GetBcd(uint num)
        {
            uint bcd = 0;
            var shift = 0;
            while (num > 0)
            {
                uint mod = num % 10;
                bcd += mod << shift;
                num = num / 10;
                shift += 4;
            }
            return bcd;
        }
        
        /// <summary>
        /// Sends the parking brake state to the user aircraft as 1 or 0.
        /// </summary>
        public void SetParkingBrake(Shared.ParkingBrakeModel parkingBrakeModel)
        {
            if (!Connected) return;

            ParkingBrakeOutput parkingBrakeOutput = new ParkingBrakeOutput()
            {
                ParkingBrakeSet = parkingBrakeModel.ParkingBrake ? 1 : 0
            };
            lock (simConnectLock)
            {
                simConnect.SetDataOnSimObject(DataDefinitions.ParkingBrakeOutput, 0, 0, parkingBrakeOutput);
            }
        }
        
        /// <summary>
        /// Runs each requested automation action in the order written, with no Connected check,
        /// then handles the time offset and the hold flag.
        /// </summary>
        public void SetSimControl(Shared.SimControlModel simModel)
        {
            if (simModel.ClickOffline)
            {
                MsfsAutomation.OfflineMessage();
            }

            if (simModel.ClickMenus)
            {
                MsfsAutomation.StartFlight();
            }

            if (simModel.ClickFlyNow)
            {
                MsfsAutomation.FlyNow(ref InitialInjectionSuccess);
            }

            if (simModel.ToggleLiveWeather)
            {
                MsfsAutomation.ToggleLiveWeather();
            }

            if (simModel.SetClearSky)
            {
                MsfsAutomation.SetClearSky();
            }

            if (simModel.SetScatteredClouds)
            {
                MsfsAutomation.SetScatteredClouds();
            }

            // The new offset is stored before the cached time is re-sent, so the re-sent hours
            // already use it.
            if (simModel.TimeOffsetChanged)
            {
                msfsTimeOffSet = simModel.TimeOffset;
                SetTimeInMSFS(timeModelCache);
            }

            // The hold flag is taken after the re-send above, so that re-send still follows the
            // hold setting from the previous call.
            dontUpdateMSFSTime = simModel.HoldVisTime;
        }

        /// <summary>
        /// Each output field takes one lighting-model boolean as 1 or 0, using the pairing written
        /// below. When setZoom is on, the camera zoom follows in a separate write.
        /// </summary>
        public void SetLighting(Shared.LightingModel lightingModel)
        {
            if (!Connected) return;

            LightingOutput lightingOutput = new LightingOutput()
            {
                Wing = lightingModel.OutboardLandingR ? 1 : 0,
                Reco = lightingModel.OutboardLandingL ? 1 : 0,
                Nav = lightingModel.InboardLandingR ? 1 : 0,
                Landing = lightingModel.InboardLandingL ? 1 : 0,
                Taxi = lightingModel.RunwayTurnoffL ? 1 : 0,
                Logo = lightingModel.RunwayTurnoffR ? 1 : 0,
                Strobe = lightingModel.Strobe ? 1 : 0,
                Beacon = lightingModel.BeaconLower ? 1 : 0
            };

            lock (simConnectLock)
            {
                simConnect.SetDataOnSimObject(DataDefinitions.LightingOutput, 0, 0, lightingOutput);
            }

            if (setZoom)
            {
                CameraOutput cameraOutput = new CameraOutput()
                {
                    cameraZoom = cameraZoom
                };

                lock (simConnectLock)
                {
                    simConnect.SetDataOnSimObject(DataDefinitions.CameraOutput, 0, 0, cameraOutput);
                }
            }
        }

        /// <summary>
        /// BatteryOn is always sent as 1; only the voltage follows the model.
        /// </summary>
        public void SetBattery(Shared.BatteryModel batteryModel)
        {
            if (!Connected) return;

            BatteryOutput batteryOutput = new BatteryOutput()
            {
                Voltage = batteryModel.Voltage,
                BatteryOn = 1  // Manages battery power.

            };

            //Send to Sim
            lock (simConnectLock)
            {
                simConnect.SetDataOnSimObject(DataDefinitions.BatteryOutput, 0, 0, batteryOutput);
            }
        }

        public void SetTransponder(Shared.TransponderModel transponderModel)
        {
            if (!Connected) return;
            // The code goes out as BCD cut to 16 bits, which holds four digits: squawk 2000
            // becomes 0x2000.
            SetTransponderCode((ushort)GetBcd((uint)transponderModel.Code));
            // Writes byte 1 to the ident slot at offset 19 of the SquawkBox area only on a rising
            // edge. Holding Ident true writes nothing more until it drops and rises again.
            if (transponderModel.Ident && !identHistory)
            {
                lock (simConnectLock)
                {
                    simConnect.SetClientData(ClientData.SquawkBox, DataDefinitions.SquawkboxTransponderIdent, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, (byte)1);
                }
            }
            identHistory = transponderModel.Ident;
            // The mode byte is 0 when the transponder is on and 1 when it is off. It is written to
            // offset 17 on every call.
            byte mode = transponderModel.On ? (byte)0 : (byte)1;
            lock (simConnectLock)
            {
                simConnect.SetClientData(ClientData.SquawkBox, DataDefinitions.SquawkboxTransponderMode, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, mode);
            }
        }

        /// <summary>
        /// Builds two things from one model. A comma-separated string is written to the
        /// UserObjectLink area on every call. An InitialPosition is sent only on the first call
        /// after InitialInjectionSuccess becomes false.
        /// </summary>
        public void SetFlightModel(Shared.FlightModel psxFlightModel)
        {
            if (!Connected) return;
            if (psxFlightModel.Flight)
            {
                IsSimOnGround = 0;
            }
            else
            {
                IsSimOnGround = 1;
            }
            // Ground speed is the magnitude of the two smoothed horizontal components: 3 and 4 m/s
            // give 5 m/s.
            var groundSpeedMSec = Math.Sqrt(psxFlightModel.LatitudeMSecSmoothed * psxFlightModel.LatitudeMSecSmoothed + psxFlightModel.LongitudeMSecSmoothed * psxFlightModel.LongitudeMSecSmoothed);

            // Comma-separated record for the sim-side module: flight flag, altitude, model offset,
            // pitch, bank, heading, lat, lon, speed flag, four smoothed rates, ground speed, two
            // smoothed axis speeds, ground altitude, two visual offsets. Field order is the
            // contract with the reader of this buffer. Numbers are written in the invariant culture,
            // so a decimal comma can't split a field.
            var flightModelIpc = new String256 { Value = FormattableString.Invariant($"{(psxFlightModel.Flight ? 1 : 0)},{psxFlightModel.AltitudeM},{psxFlightModel.AltitudeModelOffsetM}") };
            flightModelIpc.Value += FormattableString.Invariant($",{psxFlightModel.PitchDeg},{psxFlightModel.BankDeg},{psxFlightModel.HeadingDeg}");
            flightModelIpc.Value += FormattableString.Invariant($",{psxFlightModel.LatitudeDeg},{psxFlightModel.LongitudeDeg}");
            // This field is only 0 or 1, so culture cannot change its text.
            flightModelIpc.Value += $",{(psxFlightModel.UseSpeeds ? 1 : 0)}";
            flightModelIpc.Value += FormattableString.Invariant($",{psxFlightModel.AltitudeMSecSmoothed},{psxFlightModel.HeadingDegSecSmoothed},{psxFlightModel.PitchDegSecSmoothed}");
            flightModelIpc.Value += FormattableString.Invariant($",{psxFlightModel.BankDegSecSmoothed},{groundSpeedMSec},{psxFlightModel.LatitudeMSecSmoothed},{psxFlightModel.LongitudeMSecSmoothed}");
            flightModelIpc.Value += FormattableString.Invariant($",{dataFromMSFS.groundAltitudeMeters}");
            flightModelIpc.Value += FormattableString.Invariant($",{psxFlightModel.VisualsHeadingOffset},{psxFlightModel.VisualsPitchOffset}");

            var initialPosition = new SIMCONNECT_DATA_INITPOSITION();

            // Meters to feet: 1000 m becomes 3280.84 ft.
            initialPosition.Altitude = psxFlightModel.AltitudeM * 3.28084;
            initialPosition.Latitude = psxFlightModel.LatitudeDeg;
            initialPosition.Longitude = psxFlightModel.LongitudeDeg;
            initialPosition.Pitch = psxFlightModel.PitchDeg;
            initialPosition.Bank = psxFlightModel.BankDeg;
            initialPosition.Heading = psxFlightModel.HeadingDeg;
            initialPosition.OnGround = (uint)IsSimOnGround;
            // Longitudinal m/s to whole knots: 100 m/s gives 194.384, which rounds to 194.
            initialPosition.Airspeed = (uint)Math.Round((psxFlightModel.LongitudinalMSec * 1.94384));

            if (!InitialInjectionSuccess && Connected)
            {
                // The flag is set before the write, so the position goes out only once even if
                // that write throws.
                InitialInjectionSuccess = true;

                lock (simConnectLock)
                {
                    simConnect.SetDataOnSimObject(DataDefinitions.InitialPosition, 0, 0, initialPosition);
                }
            }
            
            lock (simConnectLock)
            {
                simConnect.SetClientData(ClientData.UserObjectLink, ClientDataDefinitionID.FlightModel, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, flightModelIpc);
            }
        }

        /// <summary>
        /// Only the two active frequencies are sent: left VHF to COM1 and right VHF to COM2.
        /// </summary>
        public void SetRadios(Shared.RadioModel radioModel)
        {
            if (!Connected) return;
            SetFrequencyInSim(1, true, (uint)radioModel.ActiveFreqVhfLBcd16);
            SetFrequencyInSim(2, true, (uint)radioModel.ActiveFreqVhfRBcd16);
        }

        /// <summary>
        /// Sends first, then caches, so a later offset change in SetSimControl re-sends this same
        /// time.
        /// </summary>
        public void SetTime(Shared.TimeModel timeModel)
        {
            if (!Connected) return;
            SetTimeInMSFS(timeModel);

            timeModelCache = timeModel;
        }

        /// <summary>
        /// Applies the hour offset, then takes one of two branches. Normally it sends the incoming
        /// date and time and stores them as held. While time is held, it re-sends the stored values
        /// instead, so the sim clock stays put. Any exception, including a missing connection, is
        /// dropped.
        /// </summary>
        public void SetTimeInMSFS(Shared.TimeModel timeModel)
        {
            try
            {
                // The offset wraps once into 0-23: 22 + 3 = 25 becomes 1, and 1 + (-3) = -2
                // becomes 22. Only the hour shifts; the day is sent as it came in.
                int offsetHours = timeModel.ZuluHours + msfsTimeOffSet;
                if (offsetHours >= 24) offsetHours = offsetHours - 24;
                if (offsetHours < 0) offsetHours = offsetHours + 24;

                if (dontUpdateMSFSTime == false)
                {

                    // Seconds are zeroed only when the incoming second is 0, which lines the sim's
                    // seconds up with minute boundaries.
                    if (timeModel.ZuluSeconds == 0)
                    {
                        simConnect.TransmitClientEvent(
                            0,
                            Events.CLOCK_SECONDS_ZERO,
                            0,
                            NotificationGroups.GROUP0,
                            SIMCONNECT_EVENT_FLAG.DEFAULT);
                    }

                    simConnect.TransmitClientEvent(
                            0,
                            Events.ZULU_YEAR_SET,
                            (uint)timeModel.ZuluYear,
                            NotificationGroups.GROUP0,
                            SIMCONNECT_EVENT_FLAG.DEFAULT);

                    simConnect.TransmitClientEvent(
                        0,
                        Events.ZULU_DAY_SET,
                        (uint)timeModel.ZuluDay,
                        NotificationGroups.GROUP0,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);

                    simConnect.TransmitClientEvent(
                        0,
                        Events.ZULU_HOURS_SET,
                        (uint)offsetHours,
                        NotificationGroups.GROUP0,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);

                    simConnect.TransmitClientEvent(
                        0,
                        Events.ZULU_MINUTES_SET,
                        (uint)timeModel.ZuluMinutes,
                        NotificationGroups.GROUP0,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);

                    // Stored only in this branch, so the held values are the last ones sent before
                    // hold was turned on.
                    heldYear = timeModel.ZuluYear;
                    heldDay = timeModel.ZuluDay;
                    heldHours = offsetHours;
                    heldMinutes = timeModel.ZuluMinutes;
                }
                else
                {
                    if (timeModel.ZuluSeconds == 0)
                    {
                        simConnect.TransmitClientEvent(
                            0,
                            Events.CLOCK_SECONDS_ZERO,
                            0,
                            NotificationGroups.GROUP0,
                            SIMCONNECT_EVENT_FLAG.DEFAULT);
                    }

                    simConnect.TransmitClientEvent(
                    0,
                    Events.ZULU_YEAR_SET,
                    (uint)heldYear,
                    NotificationGroups.GROUP0,
                    SIMCONNECT_EVENT_FLAG.DEFAULT);

                    simConnect.TransmitClientEvent(
                        0,
                        Events.ZULU_DAY_SET,
                        (uint)heldDay,
                        NotificationGroups.GROUP0,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);

                    simConnect.TransmitClientEvent(
                        0,
                        Events.ZULU_HOURS_SET,
                        (uint)heldHours,
                        NotificationGroups.GROUP0,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);

                    simConnect.TransmitClientEvent(
                        0,
                        Events.ZULU_MINUTES_SET,
                        (uint)heldMinutes,
                        NotificationGroups.GROUP0,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);
                }
            }
            catch
            {
                //continue to end
            }
        }

        #region Connection
        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription, because this runs
        /// from the constructor and again after each failure.
        /// </summary>
        public void SetupTimer()
        {
            this.connectTimer.Elapsed -= new ElapsedEventHandler(ConnectTimer_Event);
            this.connectTimer.Elapsed += new ElapsedEventHandler(ConnectTimer_Event);
            this.connectTimer.Interval = 10000;
            this.connectTimer.Enabled = true;
        }

		/// <summary>
		/// Replaces any existing connection, then registers handlers, client data areas, data
		/// definitions and event mappings before the periodic request that uses them. Connected is
		/// not set here; it turns true when the open message arrives through MsfsReceiveMessage.
		/// </summary>
		public void Connect(IntPtr simConnectHWnd, SimObjectRouterMode simObjectRouterMode)
		{
			this.simConnectHWnd = simConnectHWnd;
			this.simObjectRouterMode = simObjectRouterMode;

			try
			{
				// A reconnect closes the previous connection first.
				simConnect?.Dispose();
				simConnect = new SimConnect("Managed Data Request", simConnectHWnd, WM_USER_SIMCONNECT, null, 0);

                simConnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(SimConnect_OnRecvOpen);
                simConnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(SimConnect_OnRecvQuit);
                // The add/remove handler is attached in every router mode except Disabled. The
                // matching system events are subscribed only in Publish mode below.
                if (simObjectRouterMode != SimObjectRouterMode.Disabled)
                {
                    simConnect.OnRecvEventObjectAddremove += new SimConnect.RecvEventObjectAddremoveEventHandler(SimConnect_OnRecvEventObjectAddRemove);
                }
                simConnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(SimConnect_OnRecvException);
                simConnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(SimConnect_OnRecvSimObjectData);

                // Maps the shared name, creates the 256-byte area, and defines one 256-byte block
                // at offset 0 for the flight-model string.
                simConnect.MapClientDataNameToID(CLIENT_DATA_NAME_COMMAND, ClientData.UserObjectLink);
                simConnect.CreateClientData(ClientData.UserObjectLink, MESSAGE_SIZE, 0);
                simConnect.AddToClientDataDefinition(ClientDataDefinitionID.FlightModel, 0, MESSAGE_SIZE, 0, 0);

                // Uses SimConnect's INITPOSITION type, which SetFlightModel writes once to place
                // the aircraft.
                simConnect.AddToDataDefinition(DataDefinitions.InitialPosition, "Initial Position", "", SIMCONNECT_DATATYPE.INITPOSITION, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                ReceiveDataFromMSFS.AddToSimConnect(simConnect, DataDefinitions.ReceiveDataFromMSFS);
                BatteryOutput.AddToSimConnect(simConnect, DataDefinitions.BatteryOutput);
                ParkingBrakeOutput.AddToSimConnect(simConnect, DataDefinitions.ParkingBrakeOutput);
                GearOutput.AddToSimConnect(simConnect, DataDefinitions.GearOutput);
                FlapOutput.AddToSimConnect(simConnect, DataDefinitions.FlapOutput);
                LightingOutput.AddToSimConnect(simConnect, DataDefinitions.LightingOutput);
                simConnect.AddToDataDefinition(DataDefinitions.CameraOutput, "COCKPIT CAMERA ZOOM", "percent", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                // Ties each client event ID to the simulator event of the same name;
                // TransmitClientEvent and SetTimeInMSFS send by these IDs.
                simConnect.MapClientEventToSimEvent(Events.CLOCK_SECONDS_ZERO, "CLOCK_SECONDS_ZERO");
                simConnect.MapClientEventToSimEvent(Events.ZULU_MINUTES_SET, "ZULU_MINUTES_SET");
                simConnect.MapClientEventToSimEvent(Events.ZULU_HOURS_SET, "ZULU_HOURS_SET");
                simConnect.MapClientEventToSimEvent(Events.ZULU_DAY_SET, "ZULU_DAY_SET");
                simConnect.MapClientEventToSimEvent(Events.ZULU_YEAR_SET, "ZULU_YEAR_SET");
                simConnect.MapClientEventToSimEvent(Events.FREEZE_ALTITUDE_SET, "FREEZE_ALTITUDE_SET");
                simConnect.MapClientEventToSimEvent(Events.FREEZE_ATTITUDE_SET, "FREEZE_ATTITUDE_SET");
                simConnect.MapClientEventToSimEvent(Events.FREEZE_LATITUDE_LONGITUDE_SET, "FREEZE_LATITUDE_LONGITUDE_SET");
                simConnect.MapClientEventToSimEvent(Events.XPNDR_SET, "XPNDR_SET");
                simConnect.MapClientEventToSimEvent(Events.COM_RADIO_SET, "COM_RADIO_SET");
                simConnect.MapClientEventToSimEvent(Events.COM_STBY_RADIO_SET, "COM_STBY_RADIO_SET");
                simConnect.MapClientEventToSimEvent(Events.COM2_RADIO_SET, "COM2_RADIO_SET");
                simConnect.MapClientEventToSimEvent(Events.COM2_STBY_RADIO_SET, "COM2_STBY_RADIO_SET");
                simConnect.MapClientEventToSimEvent(Events.COM1_TRANSMIT_SELECT, "COM1_TRANSMIT_SELECT");
                simConnect.MapClientEventToSimEvent(Events.COM2_TRANSMIT_SELECT, "COM2_TRANSMIT_SELECT");
                simConnect.MapClientEventToSimEvent(Events.COM_RECEIVE_ALL_SET, "COM_RECEIVE_ALL_SET");

                // The time events join GROUP0, the group SetTimeInMSFS transmits with; the false
                // argument leaves them unmaskable.
                simConnect.AddClientEventToNotificationGroup(NotificationGroups.GROUP0, Events.CLOCK_SECONDS_ZERO, false);
                simConnect.AddClientEventToNotificationGroup(NotificationGroups.GROUP0, Events.ZULU_MINUTES_SET, false);
                simConnect.AddClientEventToNotificationGroup(NotificationGroups.GROUP0, Events.ZULU_HOURS_SET, false);
                simConnect.AddClientEventToNotificationGroup(NotificationGroups.GROUP0, Events.ZULU_DAY_SET, false);
                simConnect.AddClientEventToNotificationGroup(NotificationGroups.GROUP0, Events.ZULU_YEAR_SET, false);

                // The SquawkBox area is 128 bytes. Two one-byte definitions sit in it: ident at
                // offset 19 and mode at offset 17.
                simConnect.MapClientDataNameToID("SquawkBox Data", ClientData.SquawkBox);
                simConnect.CreateClientData(ClientData.SquawkBox, 128, 0);
                simConnect.AddToClientDataDefinition(DataDefinitions.SquawkboxTransponderIdent, 19, 1, 0, 0);
                simConnect.AddToClientDataDefinition(DataDefinitions.SquawkboxTransponderMode, 17, 1, 0, 0);


                // Data for object 0, the user aircraft, arrives once a second and lands in
                // dataFromMSFS.
                simConnect.RequestDataOnSimObject(DataRequests.SIMOBJECT_DATA, DataDefinitions.ReceiveDataFromMSFS,
                    0, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

                if (this.simObjectRouterMode == SimObjectRouterMode.Publish)
                {
                    // Defines identification and flight data for other aircraft, then listens for
                    // objects being added or removed.
                    SimObjectStringData.AddToSimConnect(simConnect, DataDefinitions.SIMOBJECT_STRING_DATA);
                    SimObjectData.AddToSimConnect(simConnect, DataDefinitions.SIMOBJECT_DATA);

                    simConnect.SubscribeToSystemEvent(Events.OBJECT_ADDED, "ObjectAdded");
                    simConnect.SubscribeToSystemEvent(Events.OBJECT_REMOVED, "ObjectRemoved");
                }

                if (this.simObjectRouterMode == SimObjectRouterMode.Subscribe)
                {
                    // Lays three records back to back in one client area: status at 0, update
                    // after status, delete after both. Sizes of 8, 40 and 4 bytes would give
                    // offsets 0, 8 and 48 in a 52-byte area.
                    uint simObjectWasmStatusSize = (uint)Marshal.SizeOf<SimObjectWasmStatus>();
                    uint simObjectWasmUpdateSize = (uint)Marshal.SizeOf<SimObjectWasmUpdate>();
                    uint simObjectWasmDeleteSize = (uint)Marshal.SizeOf<SimObjectWasmDelete>();
                    uint simObjectSharedBufferSize = simObjectWasmStatusSize + simObjectWasmUpdateSize + simObjectWasmDeleteSize;

                    simConnect.RegisterDataDefineStruct<SimObjectWasmStatus>(DataDefinitions.SimObjectWasmStatus);
                    simConnect.RegisterDataDefineStruct<SimObjectWasmUpdate>(DataDefinitions.SimObjectWasmUpdate);
                    simConnect.RegisterDataDefineStruct<SimObjectWasmDelete>(DataDefinitions.SimObjectWasmDelete);

                    simConnect.MapClientDataNameToID("PSX.NET.MSFS.WASM.SimObjects", ClientData.SimObjectLink);
                    simConnect.CreateClientData(ClientData.SimObjectLink, simObjectSharedBufferSize, 0);

                    simConnect.AddToClientDataDefinition(DataDefinitions.SimObjectWasmStatus, 0, simObjectWasmStatusSize, 0, 0);
                    simConnect.AddToClientDataDefinition(DataDefinitions.SimObjectWasmUpdate, simObjectWasmStatusSize, simObjectWasmUpdateSize, 0, 0);
                    simConnect.AddToClientDataDefinition(DataDefinitions.SimObjectWasmDelete, simObjectWasmStatusSize + simObjectWasmUpdateSize, simObjectWasmDeleteSize, 0, 0);

                    simConnect.OnRecvClientData += new SimConnect.RecvClientDataEventHandler(SimConnect_OnRecvClientData);
                }
            }
            catch (Exception)
            {
                // The connection may be half set up here; the timer calls Connect again on a tick
                // while Connected is false.
                Connected = false;
                SetupTimer();
            }
		}

        /// <summary>
        /// Only the status record is unpacked; other definition IDs fall through.
        /// </summary>
        private void SimConnect_OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
        {
            switch ((DataDefinitions)data.dwDefineID)
            {
                case DataDefinitions.SimObjectWasmStatus:
                    var status = (SimObjectWasmStatus)((Object[])data.dwData)[0];
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Writes one update record into the update slot of the SimObjectLink area.
        /// </summary>
        internal void SetSimObjectWasmUpdate(SimObjectWasmUpdate data)
        {
            if (!Connected) return;

            lock (simConnectLock)
            {
                simConnect.SetClientData(ClientData.SimObjectLink, DataDefinitions.SimObjectWasmUpdate, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, data);
            }

            return;
        }

        /// <summary>
        /// Writes one delete record into the delete slot, after the status and update records.
        /// </summary>
        internal void SetSimObjectWasmDelete(SimObjectWasmDelete data)
        {
            if (!Connected) return;

            lock (simConnectLock)
            {
                simConnect.SetClientData(ClientData.SimObjectLink, DataDefinitions.SimObjectWasmDelete, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, data);
            }

            return;
        }
        #endregion
        /// <summary>
        /// Dispatches waiting SimConnect messages, which runs the handlers below on the calling
        /// thread. Any exception, including one thrown by a handler, marks the link down and
        /// re-arms the timer.
        /// </summary>
        internal void MsfsReceiveMessage()
        {
            try
            {
                if (simConnect != null)
                {
                    simConnect.ReceiveMessage();
                }
            }
            catch
            {
                Connected = false;
                SetupTimer();
            }
        }

        #region SimObjects
        /// <summary>
        /// Routes incoming object data by definition: identification starts tracking, flight data
        /// feeds the publish queue, and user-aircraft data refreshes dataFromMSFS.
        /// </summary>
        private void SimConnect_OnRecvSimObjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            switch (data.dwDefineID)
            {
                case (uint)DataDefinitions.SIMOBJECT_STRING_DATA:
                    var stringData = (SimObjectStringData)((Object[])data.dwData)[0];
                    // An object titled exactly PSX.NET is skipped and never tracked.
                    if (stringData.Title != "PSX.NET")
                    {
                        var objectIdentification = new SimObjectIdentification() { Title = stringData.Title, Callsign = stringData.ATCID };
                        // Dictionary.Add throws for an ID that is already present.
                        simObjects.Add(data.dwObjectID, objectIdentification);
                        // Request ID 10000 + object ID gives each aircraft its own request. Data
                        // then comes per sim frame, with an interval argument of 10.
                        simConnect.RequestDataOnSimObject((DataRequests)(10000 + data.dwObjectID), DataDefinitions.SIMOBJECT_DATA,
                            data.dwObjectID, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 10, 0);
                    }
                    break;
                case (uint)DataDefinitions.SIMOBJECT_DATA:
                    var simObjectData = (SimObjectData)((Object[])data.dwData)[0];
                    // Data for an ID not in simObjects, such as one already removed, is dropped.
                    if (simObjects.ContainsKey(data.dwObjectID))
                    {
                        cachedSimObjectFlightData[data.dwObjectID] = simObjectData;
                        simObjectPubQueue.Add(simObjectData.GetUpdateModel(simObjects[data.dwObjectID]));
                    }
                    break;
                case (uint)DataDefinitions.ReceiveDataFromMSFS:
                    this.dataFromMSFS = (ReceiveDataFromMSFS)((Object[])data.dwData)[0];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Added aircraft get a one-time identification request; removed aircraft that were tracked
        /// get a delete model queued.
        /// </summary>
        private void SimConnect_OnRecvEventObjectAddRemove(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data)
        {
            switch (data.uEventID)
            {
                case (uint)Events.OBJECT_ADDED:
                    if (data.eObjType == SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT)
                    {
                        // Only aircraft are identified, one string request per added object; its
                        // reply starts the per-frame tracking above.
                        simConnect.RequestDataOnSimObject(DataRequests.SIMOBJECT_STRING, DataDefinitions.SIMOBJECT_STRING_DATA,
                            data.dwData, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    }
                    break;
                case (uint)Events.OBJECT_REMOVED:
                    // The delete model is queued before the entry is removed, because building it
                    // needs the stored identification.
                    if (data.eObjType == SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT && simObjects.ContainsKey(data.dwData))
                    {
                        var objectIdentification = simObjects[data.dwData];
                        simObjectPubQueue.Add(new Shared.SimObjectDeleteModel(objectIdentification));
                        simObjects.Remove(data.dwData);
                    }
                    break;
            }
        }
        #endregion
        #region SimConnectEventHandlers
        /// <summary>
        /// Exception messages from SimConnect are ignored, so a failed request shows up only as
        /// data that never arrives.
        /// </summary>
        private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            //Do nothing
        }

        /// <summary>
        /// Quit only clears Connected; the timer then calls Connect again.
        /// </summary>
        private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            Connected = false;
        }

        private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            Connected = true;
        }

        /// <summary>
        /// Reconnects with the stored window handle and router mode when not connected. Connect
        /// catches its own failures, and anything else thrown is dropped here.
        /// </summary>
        private void ConnectTimer_Event(object sender, ElapsedEventArgs e)
        {
            if (!Connected)
            {
                try
                {
                    this.Connect(this.simConnectHWnd, simObjectRouterMode);
                }
                catch
                {
                    //continue to end
                }
            }
        }
        #endregion
    }
}
