/*
 * Runs a SimObjectRouterLink beside an opened MsfsLink against the local router ports, in each
 * mode. In publish mode, sim traffic is traced from the add event, through the string and state
 * data requests, to update and delete models on the router. In subscribe mode, router models are
 * traced into SimObjects and on to the sim's client data. Disabled mode must leave the queue,
 * SimObjects and Connected untouched. Both links get the same queue.
 */
using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using PSX.NET.MSFS.Client.ExtensionMethods;
using PSX.NET.MSFS.Shared;
using Xunit;

namespace PSX.NET.MSFS.Client.Tests
{
    /// <summary>
    /// Traffic crosses the sim object router both ways, as the settings' mode says.
    /// </summary>
    public class SimObjectRouterLinkTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own queue.
        /// </summary>
        private readonly BlockingCollection<object> queue = new BlockingCollection<object>();

        private (MsfsLink, SimObjectRouterLink) Join(SimObjectRouterMode mode)
        {
            var msfsLink = Harness.OpenMsfsLink(queue, mode);
            var simObjectRouterLink = new SimObjectRouterLink(queue, msfsLink);
            // The same mode goes to Connect and to Start's settings, as one settings file would
            // give both.
            simObjectRouterLink.Start(Harness.Settings(mode));
            return (msfsLink, simObjectRouterLink);
        }

        private static SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE AddRemove(Events systemEvent, uint objectId)
        {
            return new SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE { uEventID = (uint)systemEvent, dwData = objectId, eObjType = SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT };
        }

        [Fact]
        public void PublishSendsTheSimsTrafficButNotTheUsersOwnAircraft()
        {
            var (msfsLink, _) = Join(SimObjectRouterMode.Publish);
            // Waiting for a heartbeat first shows the publisher is up before any traffic is
            // traced.
            Assert.NotNull(Harness.Receive<SimObjectControllerPublisherHeartbeatModel>(Harness.SimObjectRouterPub, model => true));

            msfsLink.FromSim(AddRemove(Events.OBJECT_ADDED, 7));
            Assert.Equal(7u, Assert.Single(msfsLink.Sent("RequestDataOnSimObject", DataDefinitions.SIMOBJECT_STRING_DATA)));
            msfsLink.FromSim(Harness.ObjectData(7, DataDefinitions.SIMOBJECT_STRING_DATA, new SimObjectStringData { Title = "Airliner", ATCID = "BAW123" }));
            msfsLink.FromSim(AddRemove(Events.OBJECT_ADDED, 8));
            msfsLink.FromSim(Harness.ObjectData(8, DataDefinitions.SIMOBJECT_STRING_DATA, new SimObjectStringData { Title = "PSX.NET", ATCID = "OWN" }));
            // Object 8 is titled PSX.NET and gets no state request, so only object 7 is followed.
            Assert.Equal(7u, Assert.Single(msfsLink.Sent("RequestDataOnSimObject", DataDefinitions.SIMOBJECT_DATA)));

            var state = new SimObjectData { Latitude = 51.5, Longitude = -0.5, Altitude = 3000, Heading = 270, GroundSpeed = 250, OnGround = 0 };
            // Object 8's data goes first: if it were published, the first update read would carry
            // OWN and the tuple check would fail.
            msfsLink.FromSim(Harness.ObjectData(8, DataDefinitions.SIMOBJECT_DATA, state));
            msfsLink.FromSim(Harness.ObjectData(7, DataDefinitions.SIMOBJECT_DATA, state));
            var update = Harness.Receive<SimObjectAircraftUpdateModel>(Harness.SimObjectRouterPub, model => true);
            Assert.Equal(("BAW123", "Airliner", 51.5, 3000.0, 270.0, 250.0, false),
                (update?.Callsign, update.Title, update.Latitude, update.Altitude, update.Heading, update.GroundSpeed, update.OnGround));

            msfsLink.FromSim(AddRemove(Events.OBJECT_REMOVED, 7));
            // Matched by callsign, which the link kept from object 7's string data, since the
            // remove event carries only the id.
            Assert.NotNull(Harness.Receive<SimObjectDeleteModel>(Harness.SimObjectRouterPub, model => model.Callsign == "BAW123"));
        }

        [Fact]
        public void SubscribeKeepsTheRoutersTrafficByCallsignAndHandsItToTheSim()
        {
            var (msfsLink, simObjectRouterLink) = Join(SimObjectRouterMode.Subscribe);
            var router = Harness.SimObjectRouterSub;
            Harness.SendUntil(router, new SimObjectAircraftUpdateModel { Callsign = "DLH4", Latitude = 50 },
                () => simObjectRouterLink.SimObjects.ContainsKey("DLH4"));
            // Connected turns true once the first update has been received.
            Assert.True(simObjectRouterLink.Connected);

            // The other topic's body frame is read off too, so the update after it comes through.
            router.Serialise<WeatherModel>(new WeatherModel());
            router.Serialise<SimObjectAircraftUpdateModel>(new SimObjectAircraftUpdateModel { Callsign = "AFR7", Latitude = 45 });
            router.Serialise<SimObjectAircraftUpdateModel>(new SimObjectAircraftUpdateModel { Callsign = "DLH4", Latitude = 51 });
            Assert.True(Harness.WaitUntil(() => simObjectRouterLink.SimObjects["DLH4"].Latitude == 51));
            // AFR7 and DLH4 at 51 are the only keys: the second DLH4 replaced the first by
            // callsign instead of adding an entry.
            Assert.Equal(new[] { "AFR7", "DLH4" }, simObjectRouterLink.SimObjects.Keys.Order());
            var updates = msfsLink.Sent("SetClientData", DataDefinitions.SimObjectWasmUpdate).Cast<SimObjectWasmUpdate>();
            Assert.Contains(updates, update => update.AtcID == "AFR7" && update.Latitude == 45);
            Assert.Contains(updates, update => update.AtcID == "DLH4" && update.Latitude == 51);

            router.Serialise<SimObjectDeleteModel>(new SimObjectDeleteModel { Callsign = "DLH4" });
            Assert.True(Harness.WaitUntil(() => !simObjectRouterLink.SimObjects.ContainsKey("DLH4")));
            // Exactly one wasm delete is sent, naming the callsign, though DLH4 was updated more
            // than once.
            var delete = (SimObjectWasmDelete)Assert.Single(msfsLink.Sent("SetClientData", DataDefinitions.SimObjectWasmDelete));
            Assert.Equal("DLH4", delete.AtcID);

            Assert.NotNull(Harness.Receive<SimObjectControllerSubscriberHeartbeatModel>(Harness.SimObjectRouterPub, model => true));
        }

        [Fact]
        public void DisabledStartsNoTaskTimerOrHeartbeat()
        {
            // This one item must still be the only one after 1.5 seconds of router traffic, so in
            // this mode nothing is taken from or added to the queue.
            queue.Add(new SimObjectDeleteModel());
            var (_, simObjectRouterLink) = Join(SimObjectRouterMode.Disabled);

            for (var i = 0; i < 15; i++)
            {
                Harness.SimObjectRouterSub.Serialise<SimObjectAircraftUpdateModel>(new SimObjectAircraftUpdateModel { Callsign = "KLM9" });
                Thread.Sleep(100);
            }
            Assert.Single(queue);
            Assert.Empty(simObjectRouterLink.SimObjects);
            Assert.False(simObjectRouterLink.Connected);
        }
    }
}
