/*
 * Runs long-lived socket loops for the sim object router. A publisher drains the shared queue,
 * which the sim link and a one-second heartbeat timer both feed. In Subscribe mode only, a
 * subscriber also caches aircraft updates by callsign and forwards updates and deletions to the
 * sim link. Both loops share one cancellation source created in Start, and the subscriber's
 * receive timestamp drives Connected. Nothing runs until Start is called.
 */
using System.Collections.Concurrent;
using System;
using NetMQ.Sockets;
using NetMQ;
using PSX.NET.MSFS.Shared;
using PSX.NET.MSFS.Client.ExtensionMethods;
using System.Threading;
using System.Threading.Tasks;

namespace PSX.NET.MSFS.Client
{
    /// <summary>
    /// Links this client to the sim object router. It publishes in both active modes, subscribes in
    /// subscribe mode, and sends a one second heartbeat.
    /// </summary>
    internal class SimObjectRouterLink
    {
        private readonly BlockingCollection<Object> simObjectRouterPubQueue;
        private System.Timers.Timer heartbeatTimer = new System.Timers.Timer();
        private readonly MsfsLink msfsLink;
        /// <summary>
        /// MinValue keeps Connected false until the first message arrives.
        /// </summary>
        private DateTimeOffset lastMessageReceivedUtc = DateTimeOffset.MinValue;

        private SimObjectRouterMode mode;
        private CancellationTokenSource cancelTokenSource;

        private Task taskSimObjectRouterPub;
        private Task taskSimObjectRouterSub;
        /// <summary>
        /// Incremented only by the subscriber task. It counts every topic frame, including topics
        /// that are discarded.
        /// </summary>
        private int messagesReceivedFromRouter = 0;

        public bool Connected
        {
            get
            {
                // True while the last message is under three seconds old: one received at t = 10 s
                // keeps this true until just before t = 13 s. In Publish mode nothing sets the
                // timestamp, so this stays false.
                return lastMessageReceivedUtc.AddSeconds(3) > DateTimeOffset.UtcNow;
            }
        }

        public int MessagesReceivedFromRouter
        {
            get
            {
                return messagesReceivedFromRouter;
            }
        }

        private readonly ConcurrentDictionary<string, SimObjectAircraftUpdateModel> cachedSimObjectUpdateModels = new ConcurrentDictionary<string, SimObjectAircraftUpdateModel>();
        /// <summary>
        /// Hands out the live dictionary, so readers see entries as the subscriber task adds and
        /// removes them.
        /// </summary>
        public ConcurrentDictionary<string, SimObjectAircraftUpdateModel> SimObjects
        {
            get
            {
                return cachedSimObjectUpdateModels;
            }
        }

        public SimObjectRouterLink(
            BlockingCollection<Object> simObjectRouterPubQueue,
            MsfsLink msfsLink)
        {
            this.simObjectRouterPubQueue = simObjectRouterPubQueue;
            this.msfsLink = msfsLink;
        }

        public void Start(
            Settings settings)
        {
            // Disabled starts no timer or task and leaves mode at its default value.
            if(settings.SimObjectRouterMode == SimObjectRouterMode.Disabled)
            {
                return;
            }

            this.mode = settings.SimObjectRouterMode;

            // The client publishes to port 10771 and subscribes on 10770 at the same router
            // address.
            var simobjectPubAddress = "tcp://" + settings.SimObjectRouterIP + ":10771";
            var simobjectSubAddress = "tcp://" + settings.SimObjectRouterIP + ":10770";
            
            // The timer starts in both active modes, and the publisher below sends its heartbeats
            // in both.
            heartbeatTimer.Elapsed += Heartbeat_Event;
            heartbeatTimer.Interval = 1000;
            heartbeatTimer.Enabled = true;

            cancelTokenSource = new CancellationTokenSource();
            // The lambdas read the cancelTokenSource field when the task runs. LongRunning gives
            // each blocking loop its own thread instead of tying up a pool thread.
            taskSimObjectRouterPub = new Task(() =>
            {
                TaskSimObjectRouterPub(cancelTokenSource.Token, simObjectRouterPubQueue, simobjectPubAddress);
            }, TaskCreationOptions.LongRunning);

            taskSimObjectRouterPub.Start();

            if (settings.SimObjectRouterMode == SimObjectRouterMode.Subscribe)
            {
                taskSimObjectRouterSub = new Task(() =>
                {
                    TaskSimObjectRouterSub(cancelTokenSource.Token, simobjectSubAddress);
                }, TaskCreationOptions.LongRunning);

                taskSimObjectRouterSub.Start();
            }
        }

        private void Heartbeat_Event(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Any other mode adds nothing.
            switch(this.mode)
            {
                case SimObjectRouterMode.Publish:
                    // Heartbeats share the queue with sim link items, so they are sent in order
                    // behind whatever is already waiting.
                    simObjectRouterPubQueue.Add(new SimObjectControllerPublisherHeartbeatModel());
                    break;
                case SimObjectRouterMode.Subscribe:
                    simObjectRouterPubQueue.Add(new SimObjectControllerSubscriberHeartbeatModel());
                    break;
            }
        }

        private void TaskSimObjectRouterSub(CancellationToken cancelToken, string routerSubAddress)
        {
            using (var subscriberSocket = new SubscriberSocket())
            {
                // Subscribing to the empty prefix delivers every topic, and queued incoming
                // messages are limited to 100.
                subscriberSocket.Options.ReceiveHighWatermark = 100;
                subscriberSocket.Connect(routerSubAddress);
                subscriberSocket.Subscribe("");

                while (!cancelToken.IsCancellationRequested)
                {
                    // Blocks until a frame arrives, so cancellation is only noticed after the next
                    // message. Each message is a topic frame followed by one body frame.
                    var topic = subscriberSocket.ReceiveFrameString();
                    this.lastMessageReceivedUtc = DateTimeOffset.UtcNow;
                    this.messagesReceivedFromRouter++;

                    switch (topic)
                    {
                        case "SimObjectAircraftUpdateModel":
                            var simObjectUpdate = subscriberSocket.Deserialise<SimObjectAircraftUpdateModel>();
                            // The cache is updated before the sim link and keyed by callsign, so a
                            // repeated callsign replaces the earlier entry.
                            this.cachedSimObjectUpdateModels[simObjectUpdate.Callsign] = simObjectUpdate;
                            msfsLink.SetSimObjectWasmUpdate(SimObjectWasmUpdate.Convert(simObjectUpdate));
                            break;
                        case "SimObjectDeleteModel":
                            var simObjectDelete = subscriberSocket.Deserialise<SimObjectDeleteModel>();
                            msfsLink.SetSimObjectWasmDelete(new SimObjectWasmDelete { AtcID = simObjectDelete.Callsign });
                            // Removing a callsign that is not cached does nothing.
                            this.cachedSimObjectUpdateModels.Remove(simObjectDelete.Callsign, out _);
                            break;
                        // The body frame is read even for unknown topics, so the next receive
                        // starts on a topic frame.
                        default:
                            // dump it
                            subscriberSocket.ReceiveFrameBytes();
                            break;
                    }
                }
            }
        }

        private void TaskSimObjectRouterPub(CancellationToken cancelToken, BlockingCollection<object> inputQueue, string routerPubAddress)
        {
            using (var publisherSocket = new PublisherSocket())
            {
                // Once 100 messages are waiting, the publisher socket drops new ones rather than
                // blocking this loop.
                publisherSocket.Options.SendHighWatermark = 100;
                publisherSocket.Connect(routerPubAddress);

                while (!cancelToken.IsCancellationRequested)
                {
                    // Waits without a timeout. Cancelling the token ends the wait with
                    // OperationCanceledException instead of returning false.
                    if (inputQueue.TryTake(out var item, -1, cancelToken))
                    {
                        // Dispatch is by the runtime type's simple name, so items of any other
                        // type are taken off the queue and dropped.
                        var typeName = item.GetType().Name;
                        switch (typeName)
                        {
                            case "SimObjectControllerPublisherHeartbeatModel":
                                publisherSocket.Serialise<SimObjectControllerPublisherHeartbeatModel>(item);
                                break;
                            case "SimObjectControllerSubscriberHeartbeatModel":
                                publisherSocket.Serialise<SimObjectControllerSubscriberHeartbeatModel>(item);
                                break;
                            case "SimObjectAircraftUpdateModel":
                                publisherSocket.Serialise<SimObjectAircraftUpdateModel>(item);
                                break;
                            case "SimObjectDeleteModel":
                                publisherSocket.Serialise<SimObjectDeleteModel>(item);
                                break;
                        }
                    }
                }
            }
        }
    }
}
