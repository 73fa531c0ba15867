using System.Text.Json;
using NetMQ;

namespace PSX.NET.MSFS.Client.ExtensionMethods
{
    /// <summary>
    /// The routers' wire format: a frame with the model's type name, the topic that subscribers
    /// switch on, then a frame with the model as JSON.
    /// </summary>
    public static class ExtensionMethods
    {
        public static void Serialise<T>(this IOutgoingSocket socket, object item)
        {
            socket.SendMoreFrame(typeof(T).Name).SendFrame(JsonSerializer.Serialize((T)item));
        }

        /// <summary>
        /// Reads the JSON frame that follows a topic frame.
        /// </summary>
        public static T Deserialise<T>(this IReceivingSocket socket)
        {
            return JsonSerializer.Deserialize<T>(socket.ReceiveFrameString());
        }
    }
}
