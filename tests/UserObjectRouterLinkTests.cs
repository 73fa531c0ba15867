/*
 * Feeds models into the user object router's subscribe port and checks, through the calls MsfsLink
 * records, how each becomes data definitions, client events or client data for the sim. Each test
 * gets a fresh MsfsLink, opened in disabled mode, and a started UserObjectRouterLink wired to it.
 * Models are resent until their effect shows, and values are then read from the last recorded
 * call. The last test runs the other way, from sim data to a GroundModel on the router's publish
 * port.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.FlightSimulator.SimConnect;
using PSX.NET.MSFS.Shared;
using Xunit;

namespace PSX.NET.MSFS.Client.Tests
{
    /// <summary>
    /// What the user object router sends reaches the sim through the client's links.
    /// </summary>
    public class UserObjectRouterLinkTests
    {
        private readonly MsfsLink msfsLink;

        public UserObjectRouterLinkTests()
        {
            msfsLink = Harness.OpenMsfsLink(new BlockingCollection<object>(), SimObjectRouterMode.Disabled);
            new UserObjectRouterLink(msfsLink).Start(Harness.Settings(SimObjectRouterMode.Disabled));
        }

        private void SendUntil<T>(T model, Func<bool> arrived)
        {
            Harness.SendUntil(Harness.UserObjectRouterSub, model, arrived);
        }

        [Fact]
        public void FlightModelInjectsTheStartPositionOnceInFeetThenSendsTheFlightRecord()
        {
            var flight = new FlightModel
            {
                Flight = true, AltitudeM = 1000, HeadingDeg = 90, LatitudeDeg = 51.5, LongitudeDeg = -0.25,
                LatitudeMSecSmoothed = 3, LongitudeMSecSmoothed = 4, LongitudinalMSec = 100
            };
            // A culture with a decimal comma must not change the record's fields.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Waiting for two records means the model was handled at least twice, which lets
                // the single initial position below prove it is injected once.
                SendUntil(flight, () => msfsLink.Sent("SetClientData", ClientData.UserObjectLink).Count >= 2);
            }
            finally
            {
                // Reset in finally so later tests run with the default culture even if the send
                // times out.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            var position = (SIMCONNECT_DATA_INITPOSITION)Assert.Single(msfsLink.Sent("SetDataOnSimObject", DataDefinitions.InitialPosition));
            // 1000 m comes out as 3280.84 ft to six places, which is 1000 times 3.28084.
            Assert.Equal(3280.84, position.Altitude, 6);
            Assert.Equal(0u, position.OnGround);
            // 194 matches LongitudinalMSec of 100 m/s in knots, about 194.4, without its fraction.
            Assert.Equal(194u, position.Airspeed);
            var record = (MsfsLink.String256)msfsLink.Sent("SetClientData", ClientData.UserObjectLink).Last();
            // Decimal points rather than commas under de-DE show the record ignores the thread
            // culture; 3 and 4 are the smoothed speeds, and the 5 before them equals the length of
            // the vector (3, 4).
            Assert.Equal("1,1000,0,0,0,90,51.5,-0.25,0,0,0,0,0,5,3,4,0,0,0", record.Value);
        }

        [Fact]
        public void TimeModelSetsZuluTimeWithTheOffsetAndIsHeldWhileHoldVisTime()
        {
            SendUntil(new TimeModel { ZuluYear = 2026, ZuluDay = 100, ZuluHours = 22, ZuluMinutes = 30, ZuluSeconds = 15 },
                () => msfsLink.Transmitted(Events.ZULU_HOURS_SET).Contains(22u));
            Assert.Equal(2026u, msfsLink.Transmitted(Events.ZULU_YEAR_SET).Last());
            Assert.Equal(100u, msfsLink.Transmitted(Events.ZULU_DAY_SET).Last());
            Assert.Equal(30u, msfsLink.Transmitted(Events.ZULU_MINUTES_SET).Last());
            // A plain time update sends no seconds-zero event; below, it shows up only while the
            // time is held.
            Assert.Empty(msfsLink.Transmitted(Events.CLOCK_SECONDS_ZERO));

            // A new offset resends the last time at once: 22 + 3 wraps to 1.
            SendUntil(new SimControlModel { TimeOffsetChanged = true, TimeOffset = 3 },
                () => msfsLink.Transmitted(Events.ZULU_HOURS_SET).Contains(1u));

            // The hold takes effect after the offset's resend, which tells that it arrived.
            var hoursSent = msfsLink.Transmitted(Events.ZULU_HOURS_SET).Count;
            // The same offset is sent again because TimeOffsetChanged triggers the hours resend
            // that is counted here.
            SendUntil(new SimControlModel { TimeOffsetChanged = true, TimeOffset = 3, HoldVisTime = true },
                () => msfsLink.Transmitted(Events.ZULU_HOURS_SET).Count > hoursSent);
            // While the time is held, the 2027 time yields only the seconds-zero event: hours stay
            // at 1, minutes stay at 30, and 2027 is never sent.
            SendUntil(new TimeModel { ZuluYear = 2027, ZuluDay = 5, ZuluHours = 5, ZuluMinutes = 45, ZuluSeconds = 0 },
                () => msfsLink.Transmitted(Events.CLOCK_SECONDS_ZERO).Any());
            Assert.Equal(1u, msfsLink.Transmitted(Events.ZULU_HOURS_SET).Last());
            Assert.Equal(30u, msfsLink.Transmitted(Events.ZULU_MINUTES_SET).Last());
            Assert.DoesNotContain(2027u, msfsLink.Transmitted(Events.ZULU_YEAR_SET));
        }

        [Fact]
        public void TransponderModelSendsTheCodeAsBcdIdentOnItsRisingEdgeAndTheModeByte()
        {
            SendUntil(new TransponderModel { Code = 7700, Ident = true, On = true },
                () => msfsLink.Transmitted(Events.XPNDR_SET).Count >= 2);
            // In BCD each decimal digit of 7700 takes one hex nibble, so 7700 becomes 0x7700.
            Assert.Equal(0x7700u, msfsLink.Transmitted(Events.XPNDR_SET).Last());
            // Ident is written once although the model was handled at least twice, since only a
            // change from false to true writes it.
            Assert.Equal((byte)1, Assert.Single(msfsLink.Sent("SetClientData", DataDefinitions.SquawkboxTransponderIdent)));
            // On true gives mode byte 0; the next step shows that On false gives 1.
            Assert.Equal((byte)0, msfsLink.Sent("SetClientData", DataDefinitions.SquawkboxTransponderMode).Last());

            SendUntil(new TransponderModel { Code = 1200, Ident = false, On = false },
                () => msfsLink.Transmitted(Events.XPNDR_SET).Last() == 0x1200u);
            Assert.Equal((byte)1, msfsLink.Sent("SetClientData", DataDefinitions.SquawkboxTransponderMode).Last());

            // Ident rises again after the false above, so a second ident write is expected.
            SendUntil(new TransponderModel { Code = 1200, Ident = true, On = false },
                () => msfsLink.Sent("SetClientData", DataDefinitions.SquawkboxTransponderIdent).Count == 2);
        }

        [Fact]
        public void RadioBatteryParkingBrakeGearAndFlapModelsReachTheSim()
        {
            SendUntil(new RadioModel { ActiveFreqVhfLBcd16 = 0x1850, ActiveFreqVhfRBcd16 = 0x2175 },
                () => msfsLink.Transmitted(Events.COM2_RADIO_SET).Any());
            // The BCD16 frequencies pass through unchanged: left VHF to COM1, right VHF to COM2.
            Assert.Equal(0x1850u, msfsLink.Transmitted(Events.COM_RADIO_SET).Last());
            Assert.Equal(0x2175u, msfsLink.Transmitted(Events.COM2_RADIO_SET).Last());

            SendUntil(new BatteryModel { Voltage = 28 },
                () => msfsLink.Sent("SetDataOnSimObject", DataDefinitions.BatteryOutput).Any());
            var battery = msfsLink.LastSet<BatteryOutput>(DataDefinitions.BatteryOutput);
            // Voltage 28 is copied and BatteryOn comes out as 1.
            Assert.Equal((28.0, 1), (battery.Voltage, battery.BatteryOn));

            SendUntil(new ParkingBrakeModel { ParkingBrake = true },
                () => msfsLink.Sent("SetDataOnSimObject", DataDefinitions.ParkingBrakeOutput).Any());
            Assert.Equal(1, msfsLink.LastSet<ParkingBrakeOutput>(DataDefinitions.ParkingBrakeOutput).ParkingBrakeSet);

            SendUntil(new GearModel { GearBodyL = 0.5, GearBodyR = 1, GearWingL = 0.2, GearWingR = 0.3 },
                () => msfsLink.Sent("SetDataOnSimObject", DataDefinitions.GearOutput).Any());
            var gear = msfsLink.LastSet<GearOutput>(DataDefinitions.GearOutput);
            // Center reads 1.0 with the body gears at 0.5 and 1, while the wing gears map to left
            // and right as given.
            Assert.Equal((1.0, 0.2, 0.3), (gear.GearCenterPosition, gear.GearLeftPosition, gear.GearRightPosition));

            SendUntil(new FlapModel { TrailingEdgeInboardL = 20, TrailingEdgeInboardR = 25, LeadingEdgeInboardL = 100, LeadingEdgeInboardR = 90 },
                () => msfsLink.Sent("SetDataOnSimObject", DataDefinitions.FlapOutput).Any());
            var flap = msfsLink.LastSet<FlapOutput>(DataDefinitions.FlapOutput);
            // The inboard trailing and leading edge values are copied to the left and right
            // percents unchanged.
            Assert.Equal((20.0, 25.0, 100.0, 90.0), (flap.TrailEdgeLeftPercent, flap.TrailEdgeRightPercent, flap.LeadEdgeLeftPercent, flap.LeadEdgeRightPercent));
        }

        [Fact]
        public void LightingModelSetsTheLightsAndTheZoomOnlyWhileSetZoom()
        {
            var lighting = new LightingModel { OutboardLandingR = true, InboardLandingL = true, Strobe = true };
            SendUntil(lighting, () => msfsLink.Sent("SetDataOnSimObject", DataDefinitions.LightingOutput).Any());
            var lights = msfsLink.LastSet<LightingOutput>(DataDefinitions.LightingOutput);
            // From one landing light on each side plus the strobe, the sim gets Wing, Landing and
            // Strobe as 1 and the rest as 0.
            Assert.Equal((1, 0, 0, 1, 0, 0, 1, 0), (lights.Wing, lights.Reco, lights.Nav, lights.Landing, lights.Taxi, lights.Logo, lights.Strobe, lights.Beacon));
            // No camera write is made while setZoom is off.
            Assert.Empty(msfsLink.Sent("SetDataOnSimObject", DataDefinitions.CameraOutput));

            // The fields are set directly and the same lighting is resent, so the camera write
            // comes from lighting handling and the zoom passes through as 60.
            msfsLink.cameraZoom = 60;
            msfsLink.setZoom = true;
            SendUntil(lighting, () => msfsLink.Sent("SetDataOnSimObject", DataDefinitions.CameraOutput).Any());
            Assert.Equal(60f, msfsLink.LastSet<CameraOutput>(DataDefinitions.CameraOutput).cameraZoom);
        }

        [Fact]
        public void TheSimsGroundAltitudeIsPublishedAndZeroIsNot()
        {
            // The reply is published as a GroundModel tagged with this machine's name.
            msfsLink.FromSim(Harness.ObjectData(0, DataDefinitions.ReceiveDataFromMSFS, new ReceiveDataFromMSFS { groundAltitudeMeters = 123.5 }));
            var ground = Harness.Receive<GroundModel>(Harness.UserObjectRouterPub, model => model.GroundAltitude == 123.5);
            Assert.Equal(Environment.MachineName, ground?.MachineName);

            msfsLink.FromSim(Harness.ObjectData(0, DataDefinitions.ReceiveDataFromMSFS, new ReceiveDataFromMSFS { groundAltitudeMeters = 0 }));
            // The pause gives any publish of the zero reading time to go out. The first Receive
            // then reads and discards GroundModels for half a second, and the second expects none
            // in the following second.
            Thread.Sleep(300);
            Harness.Receive<GroundModel>(Harness.UserObjectRouterPub, model => false, 0.5);
            Assert.Null(Harness.Receive<GroundModel>(Harness.UserObjectRouterPub, model => true, 1));
        }
    }
}
