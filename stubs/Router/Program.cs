// Stand-in for the user object router and the sim object router, which can't be had here. For
// each of them NetMQ's own proxy forwards what arrives on the publish port to the subscribers of
// the subscribe port, on this machine's loopback, until Enter.
using NetMQ;
using NetMQ.Sockets;

foreach (var (publishPort, subscribePort) in new[] { (10761, 10760), (10771, 10770) })
{
    new Thread(() =>
    {
        using var fromPublishers = new XSubscriberSocket("@tcp://127.0.0.1:" + publishPort);
        using var toSubscribers = new XPublisherSocket("@tcp://127.0.0.1:" + subscribePort);
        new Proxy(fromPublishers, toSubscribers).Start();
    }) { IsBackground = true }.Start();
}

Console.WriteLine("Routers on 127.0.0.1: user objects 10761 to 10760, sim objects 10771 to 10770. Enter stops them.");
Console.ReadLine();
