/*
 * Checks that MsfsLink's setters send nothing to the sim until the sim's open message has been
 * pumped. It also checks that they send nothing after a plain receive message marks the sim as
 * quit, and that a second Connect and pump reconnect the link. Sends are counted through
 * simConnect.Sent before and after each burst of setters.
 */
using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using PSX.NET.MSFS.Shared;
using Xunit;

namespace PSX.NET.MSFS.Client.Tests
{
    public class MsfsLinkTests
    {
        /// <summary>
        /// Calls eleven of the link's setters with default models; Ident is true so that an ident
        /// write, which the transponder sends on its rising edge, would be counted too.
        /// </summary>
        private static void SetEach(MsfsLink msfsLink)
        {
            msfsLink.SetFlightModel(new FlightModel());
            msfsLink.SetTime(new TimeModel());
            msfsLink.SetTransponder(new TransponderModel { Ident = true });
            msfsLink.SetRadios(new RadioModel());
            msfsLink.SetBattery(new BatteryModel());
            msfsLink.SetParkingBrake(new ParkingBrakeModel());
            msfsLink.SetLighting(new LightingModel());
            msfsLink.SetGear(new GearModel());
            msfsLink.SetFlap(new FlapModel());
            msfsLink.SetSimObjectWasmUpdate(new SimObjectWasmUpdate());
            msfsLink.SetSimObjectWasmDelete(new SimObjectWasmDelete());
        }

        [Fact]
        public void NothingIsSentBeforeTheSimOpensOrAfterItQuitsAndConnectOpensAgain()
        {
            var msfsLink = new MsfsLink(new BlockingCollection<object>());
            msfsLink.Connect(IntPtr.Zero, SimObjectRouterMode.Disabled);
            var sentByConnect = msfsLink.simConnect.Sent.Count;
            SetEach(msfsLink);
            Assert.Equal(sentByConnect, msfsLink.simConnect.Sent.Count);

            msfsLink.MsfsReceiveMessage();
            Assert.True(msfsLink.Connected);

            // A bare SIMCONNECT_RECV is taken as the quit: Connected goes false, and the count
            // after it becomes the baseline.
            msfsLink.FromSim(new SIMCONNECT_RECV());
            Assert.False(msfsLink.Connected);
            var sentBeforeQuit = msfsLink.simConnect.Sent.Count;
            SetEach(msfsLink);
            Assert.Equal(sentBeforeQuit, msfsLink.simConnect.Sent.Count);

            // The ten second timer calls Connect the same way.
            msfsLink.Connect(IntPtr.Zero, SimObjectRouterMode.Disabled);
            msfsLink.MsfsReceiveMessage();
            Assert.True(msfsLink.Connected);
        }
    }
}
