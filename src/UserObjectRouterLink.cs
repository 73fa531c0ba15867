/*
 * Connects this client to the user object router. A subscriber loop turns incoming flight, time,
 * radio, lighting and other models into calls on the sim link. Meanwhile, a quarter-second timer
 * samples the sim's ground altitude and queues it for a publisher loop to send back. Start builds
 * the queue, the cancellation source and both long-running tasks before the timer, so the timer
 * never adds to a queue that does not yet exist. Connected reflects only how recently the
 * subscriber saw any message.
 */
using System.Collections.Concurrent;
using System;
using NetMQ;
using NetMQ.Sockets;
using PSX.NET.MSFS.Shared;
using PSX.NET.MSFS.Client.ExtensionMethods;
using System.Threading;
using System.Threading.Tasks;

namespace PSX.NET.MSFS.Client
{
    internal class UserObjectRouterLink
    {
        private readonly MsfsLink msfsLink;
        private String machineName = Environment.MachineName;
        /// <summary>
        /// Holds the latest sample read from the sim link and is written only by the timer
        /// callback.
        /// </summary>
        private Double msfsGroundAlt;
        private System.Timers.Timer groundAltTimer;
        private DateTimeOffset lastMessageReceivedUtc = DateTimeOffset.MinValue;
        private CancellationTokenSource cancelTokenSource;
        private BlockingCollection<Object> userObjectRouterPubQueue;
        private Task taskUserObjectRouterSub;
        private Task taskUserObjectRouterPub;

        public bool Connected
        {
            get
            {
                // Same three-second rule as the sim object link: a message at t = 10 s keeps this
                // true until just before t = 13 s. MinValue keeps it false before any message
                // arrives.
                return lastMessageReceivedUtc.AddSeconds(3) > DateTimeOffset.UtcNow;
            }
        }

        public UserObjectRouterLink(MsfsLink msfsLink)
        {
            this.msfsLink = msfsLink;
        }

        public void Start(
            Settings settings)
        {
            // As with the sim object router, the subscribe port is one below the publish port.
            string userObjectRouterSubAddress = "tcp://" + settings.UserObjectRouterIP + ":10760";
            string userObjectRouterPubAddress = "tcp://" + settings.UserObjectRouterIP + ":10761";

            cancelTokenSource = new CancellationTokenSource();
            // A fresh queue is created on each Start. It is private to this class and filled only
            // by the ground timer.
            userObjectRouterPubQueue = new BlockingCollection<object>();

            // LongRunning gives each blocking loop a dedicated thread.
            taskUserObjectRouterPub = new Task(() =>
            {
                TaskUserObjectRouterPub(cancelTokenSource.Token, userObjectRouterPubQueue, userObjectRouterPubAddress);
            }, TaskCreationOptions.LongRunning);
            taskUserObjectRouterPub.Start();

            taskUserObjectRouterSub = new Task(() =>
            {
                TaskUserObjectRouterSub(cancelTokenSource.Token, userObjectRouterSubAddress);
            }, TaskCreationOptions.LongRunning);
            taskUserObjectRouterSub.Start();

            groundAltTimer = new System.Timers.Timer();
            groundAltTimer.Elapsed += GroundTimer_Event;
            // 250 ms gives four samples a second while the sim is connected.
            groundAltTimer.Interval = 250;
            groundAltTimer.Enabled = true;
        }

        private void GroundTimer_Event(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Nothing is queued while the sim link is disconnected, so the router gets no ground
            // data during that time.
            if (!msfsLink.Connected)
            {
                return;
            }

            msfsGroundAlt = msfsLink.dataFromMSFS.groundAltitudeMeters;

            // NaN and exactly zero are both treated as no reading: 152.4 m is queued, while 0 is
            // skipped.
            if (!Double.IsNaN(msfsGroundAlt) && msfsGroundAlt != 0)
            {
                // Each sample carries the machine name and a UTC timestamp taken when it is
                // queued.
                userObjectRouterPubQueue.Add(
                    new GroundModel(msfsGroundAlt, machineName, DateTime.UtcNow));
            }
        }

        private void TaskUserObjectRouterPub(
            CancellationToken cancelToken,
            BlockingCollection<object> inputQueue,
            string pubAddress)
        {
            using (var publisherSocket = new PublisherSocket())
            {
                // Once 100 messages are waiting, the publisher socket drops new ones rather than
                // blocking.
                publisherSocket.Options.SendHighWatermark = 100;
                publisherSocket.Connect(pubAddress);

                while (!cancelToken.IsCancellationRequested)
                {
                    // Blocks until an item arrives, and cancellation ends the wait with
                    // OperationCanceledException.
                    if(inputQueue.TryTake(out var item, -1, cancelToken))
                    {
                        // Dispatch is on the runtime type's simple name, and other types are
                        // dropped without sending.
                        var typeName = item.GetType().Name;
                        
                        switch(typeName)
                        {
                            case "GroundModel":
                                publisherSocket.Serialise<GroundModel>(item);
                                break;
                            case "WeatherModel":
                                publisherSocket.Serialise<WeatherModel>(item);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        private void TaskUserObjectRouterSub(
            CancellationToken cancelToken,
            string subAddress)
        {
            using (var subscriberSocket = new SubscriberSocket())
            {
                // Holds up to 1000 queued incoming messages, ten times the limit used by this
                // class's publisher.
                subscriberSocket.Options.ReceiveHighWatermark = 1000;
                subscriberSocket.Connect(subAddress);
                subscriberSocket.Subscribe("");

                while (!cancelToken.IsCancellationRequested)
                {
                    // The topic frame is read outside the try, and the timestamp is set before the
                    // type is known. As a result, any message counts toward Connected, even one
                    // not handled below.
                    var typeName = subscriberSocket.ReceiveFrameString();
                    lastMessageReceivedUtc = DateTimeOffset.UtcNow;

                    // An exception from deserialising or from a sim link setter is swallowed, and
                    // the loop waits for the next message.
                    try
                    {
                        // Each known topic is followed by a body frame. That frame is deserialised
                        // into the matching model and passed straight to the sim link on this
                        // thread.
                        switch (typeName)
                        {
                            case "FlightModel":
                                var flight = subscriberSocket.Deserialise<FlightModel>();
                                msfsLink.SetFlightModel(flight);
                                break;
                            case "TimeModel":
                                var time = subscriberSocket.Deserialise<TimeModel>();
                                msfsLink.SetTime(time);
                                break;
                            case "TransponderModel":
                                var squawk = subscriberSocket.Deserialise<TransponderModel>();
                                msfsLink.SetTransponder(squawk);
                                break;
                            case "RadioModel":
                                var radio = subscriberSocket.Deserialise<RadioModel>();
                                msfsLink.SetRadios(radio);
                                break;
                            case "BatteryModel":
                                var battery = subscriberSocket.Deserialise<BatteryModel>();
                                msfsLink.SetBattery(battery);
                                break;
                            case "ParkingBrakeModel":
                                var parkingBrake = subscriberSocket.Deserialise<ParkingBrakeModel>();
                                msfsLink.SetParkingBrake(parkingBrake);
                                break;
                            case "LightingModel":
                                var lighting = subscriberSocket.Deserialise<LightingModel>();
                                msfsLink.SetLighting(lighting);
                                break;
                            case "GearModel":
                                var gear = subscriberSocket.Deserialise<GearModel>();
                                msfsLink.SetGear(gear);
                                break;
                            case "FlapModel":
                                var flap = subscriberSocket.Deserialise<FlapModel>();
                                msfsLink.SetFlap(flap);
                                break;
                            case "SimControlModel":
                                var simControl = subscriberSocket.Deserialise<SimControlModel>();
                                msfsLink.SetSimControl(simControl);
                                break;
                            default:
                                break;
                        }
                    }
                    catch {}
                }
            }
        }
    }
}
