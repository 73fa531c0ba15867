using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using NetMQ;
using NetMQ.Sockets;
using PSX.NET.MSFS.Client.ExtensionMethods;
using Xunit;

// The routers' ports are bound once for the whole run, so the tests take their turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PSX.NET.MSFS.Client.Tests
{
    /// <summary>
    /// Both routers' ports, bound by the tests on this machine, and the client's classes joined as
    /// MainWindow joins them.
    /// </summary>
    internal static class Harness
    {
        public static readonly PublisherSocket UserObjectRouterSub = new PublisherSocket("@tcp://127.0.0.1:10760");
        public static readonly SubscriberSocket UserObjectRouterPub = Subscriber("@tcp://127.0.0.1:10761");
        public static readonly PublisherSocket SimObjectRouterSub = new PublisherSocket("@tcp://127.0.0.1:10770");
        public static readonly SubscriberSocket SimObjectRouterPub = Subscriber("@tcp://127.0.0.1:10771");

        private static SubscriberSocket Subscriber(string address)
        {
            var socket = new SubscriberSocket(address);
            socket.Subscribe("");
            return socket;
        }

        public static Settings Settings(SimObjectRouterMode mode)
        {
            var settings = new Settings();
            settings.SetDefaults();
            settings.SimObjectRouterMode = mode;
            return settings;
        }

        /// <summary>
        /// Connects the sim link and pumps the sim's open message, as MainWindow's window hook does.
        /// </summary>
        public static MsfsLink OpenMsfsLink(BlockingCollection<object> queue, SimObjectRouterMode mode)
        {
            var msfsLink = new MsfsLink(queue);
            msfsLink.Connect(IntPtr.Zero, mode);
            msfsLink.MsfsReceiveMessage();
            return msfsLink;
        }

        /// <summary>
        /// Hands the sim's message to the link as the window hook would.
        /// </summary>
        public static void FromSim(this MsfsLink msfsLink, SIMCONNECT_RECV message)
        {
            msfsLink.simConnect.QueueMessage(message);
            msfsLink.MsfsReceiveMessage();
        }

        public static SIMCONNECT_RECV_SIMOBJECT_DATA ObjectData(uint objectId, DataDefinitions definition, object data)
        {
            return new SIMCONNECT_RECV_SIMOBJECT_DATA { dwObjectID = objectId, dwDefineID = (uint)definition, dwData = new[] { data } };
        }

        /// <summary>
        /// The data of each call to the sim of that name that names the id, oldest first.
        /// </summary>
        public static List<object> Sent(this MsfsLink msfsLink, string name, Enum id)
        {
            return msfsLink.simConnect.Sent.Where(call => call.Name == name && call.Ids.Contains(id)).Select(call => call.Data).ToList();
        }

        public static List<uint> Transmitted(this MsfsLink msfsLink, Events clientEvent)
        {
            return msfsLink.Sent(nameof(SimConnect.TransmitClientEvent), clientEvent).Cast<uint>().ToList();
        }

        public static T LastSet<T>(this MsfsLink msfsLink, DataDefinitions definition)
        {
            return (T)msfsLink.Sent(nameof(SimConnect.SetDataOnSimObject), definition).Last();
        }

        /// <summary>
        /// Sends the model until the condition holds, since a subscriber joins late.
        /// </summary>
        public static void SendUntil<T>(PublisherSocket router, T model, Func<bool> arrived)
        {
            Assert.True(WaitUntil(() =>
            {
                if (arrived()) return true;
                router.Serialise<T>(model);
                return false;
            }), typeof(T).Name + " did not have its effect");
        }

        public static bool WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// The first model of type T that matches, read off a router's publish port within the
        /// time given; default where none comes.
        /// </summary>
        public static T Receive<T>(SubscriberSocket router, Func<T, bool> match, double seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (router.TryReceiveFrameString(TimeSpan.FromMilliseconds(100), out var topic))
                {
                    if (topic != typeof(T).Name)
                    {
                        router.SkipFrame();
                        continue;
                    }
                    var model = router.Deserialise<T>();
                    if (match(model)) return model;
                }
            }
            return default;
        }
    }
}
