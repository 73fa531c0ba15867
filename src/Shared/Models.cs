using System;

namespace PSX.NET.MSFS.Shared
{
    /// <summary>
    /// The user aircraft's position, attitude and smoothed rates from the flight model source.
    /// </summary>
    public class FlightModel
    {
        public bool Flight { get; set; }
        public bool UseSpeeds { get; set; }
        /// <summary>
        /// Name suffixes give units: M metres, Deg degrees, MSec metres per second, DegSec degrees
        /// per second. AltitudeM 1000 reaches the sim's start position as 3280.84 feet.
        /// </summary>
        public double AltitudeM { get; set; }
        public double AltitudeModelOffsetM { get; set; }
        public double PitchDeg { get; set; }
        public double BankDeg { get; set; }
        public double HeadingDeg { get; set; }
        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }
        public double AltitudeMSecSmoothed { get; set; }
        public double HeadingDegSecSmoothed { get; set; }
        public double PitchDegSecSmoothed { get; set; }
        public double BankDegSecSmoothed { get; set; }
        public double LatitudeMSecSmoothed { get; set; }
        public double LongitudeMSecSmoothed { get; set; }
        public double LongitudinalMSec { get; set; }
        public double VisualsHeadingOffset { get; set; }
        public double VisualsPitchOffset { get; set; }
    }

    public class TimeModel
    {
        public int ZuluYear { get; set; }
        public int ZuluDay { get; set; }
        public int ZuluHours { get; set; }
        public int ZuluMinutes { get; set; }
        public int ZuluSeconds { get; set; }
    }

    public class TransponderModel
    {
        /// <summary>
        /// Four decimal digits, sent on as BCD: 7700 reaches XPNDR_SET as 0x7700.
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// Acted on only when it turns true; holding it true sends no further idents.
        /// </summary>
        public bool Ident { get; set; }
        public bool On { get; set; }
    }

    public class RadioModel
    {
        /// <summary>
        /// Already BCD and passed to the sim as is: 0x1850 stays 0x1850.
        /// </summary>
        public int ActiveFreqVhfLBcd16 { get; set; }
        public int ActiveFreqVhfRBcd16 { get; set; }
    }

    public class BatteryModel
    {
        public double Voltage { get; set; }
    }

    public class ParkingBrakeModel
    {
        public bool ParkingBrake { get; set; }
    }

    public class LightingModel
    {
        public bool OutboardLandingL { get; set; }
        public bool OutboardLandingR { get; set; }
        public bool InboardLandingL { get; set; }
        public bool InboardLandingR { get; set; }
        public bool RunwayTurnoffL { get; set; }
        public bool RunwayTurnoffR { get; set; }
        public bool Strobe { get; set; }
        public bool BeaconLower { get; set; }
    }

    /// <summary>
    /// Gear positions from 0 (up) to 1 (down).
    /// </summary>
    public class GearModel
    {
        public double GearBodyL { get; set; }
        public double GearBodyR { get; set; }
        public double GearWingL { get; set; }
        public double GearWingR { get; set; }
    }

    /// <summary>
    /// Flap positions in percent.
    /// </summary>
    public class FlapModel
    {
        public double TrailingEdgeInboardL { get; set; }
        public double TrailingEdgeInboardR { get; set; }
        public double LeadingEdgeInboardL { get; set; }
        public double LeadingEdgeInboardR { get; set; }
    }

    /// <summary>
    /// Clicks on the sim's own buttons, and how the sim's clock follows the source's.
    /// </summary>
    public class SimControlModel
    {
        public bool ClickOffline { get; set; }
        public bool ClickMenus { get; set; }
        public bool ClickFlyNow { get; set; }
        public bool ToggleLiveWeather { get; set; }
        public bool SetClearSky { get; set; }
        public bool SetScatteredClouds { get; set; }
        public bool TimeOffsetChanged { get; set; }
        /// <summary>
        /// Hours added to the source's zulu hour, wrapping past 24: 22 + 3 gives 1.
        /// </summary>
        public int TimeOffset { get; set; }
        /// <summary>
        /// While true, a new TimeModel leaves the sim's hours, minutes and year where they were.
        /// </summary>
        public bool HoldVisTime { get; set; }
    }

    /// <summary>
    /// The sim's ground altitude under the user aircraft, in metres.
    /// </summary>
    public class GroundModel
    {
        /// <summary>
        /// A value of 0 is not published.
        /// </summary>
        public double GroundAltitude { get; set; }
        /// <summary>
        /// Names the sending machine; the client fills in Environment.MachineName.
        /// </summary>
        public string MachineName { get; set; }
        public DateTime TimeUtc { get; set; }

        public GroundModel(double groundAltitude, string machineName, DateTime timeUtc)
        {
            GroundAltitude = groundAltitude;
            MachineName = machineName;
            TimeUtc = timeUtc;
        }
    }

    /// <summary>
    /// No fields, yet the router still carries it as a topic of its own.
    /// </summary>
    public class WeatherModel
    {
    }

    /// <summary>
    /// One traffic aircraft's state: position in degrees and feet, attitude in degrees, ground
    /// speed in knots.
    /// </summary>
    public class SimObjectAircraftUpdateModel
    {
        public string Callsign { get; set; }
        public string Title { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public double Heading { get; set; }
        public double GroundSpeed { get; set; }
        public bool OnGround { get; set; }
    }

    public class SimObjectDeleteModel
    {
        public string Callsign { get; set; }

        public SimObjectDeleteModel()
        {
        }

        /// <summary>
        /// Only the callsign is carried, since receivers match traffic by callsign.
        /// </summary>
        public SimObjectDeleteModel(Client.SimObjectIdentification identification)
        {
            Callsign = identification.Callsign;
        }
    }

    /// <summary>
    /// No fields; the message arriving is itself the heartbeat.
    /// </summary>
    public class SimObjectControllerPublisherHeartbeatModel
    {
    }

    /// <summary>
    /// No fields; the message arriving is itself the heartbeat.
    /// </summary>
    public class SimObjectControllerSubscriberHeartbeatModel
    {
    }
}
