// Stand-in for the MSFS SDK's managed SimConnect library, which can't be had here. It holds only
// the members that the client calls: opening queues the sim's open message, ReceiveMessage hands
// each queued message to its event, and each call that sends to the sim is recorded in Sent.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { INT32, FLOAT32, FLOAT64, STRING256, INITPOSITION }
    public enum SIMCONNECT_PERIOD { ONCE, SIM_FRAME, SECOND }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }
    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }
    public enum SIMCONNECT_CLIENT_DATA_SET_FLAG { DEFAULT }
    public enum SIMCONNECT_CREATE_CLIENT_DATA_FLAG { DEFAULT }
    public enum SIMCONNECT_EVENT_FLAG { DEFAULT, GROUPID_IS_PRIORITY }
    public enum SIMCONNECT_SIMOBJECT_TYPE { USER, AIRCRAFT }

    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    /// <summary>
    /// A message from the sim. A plain one is the sim's quit message.
    /// </summary>
    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwObjectID;
        public uint dwDefineID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA
    {
    }

    public class SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE : SIMCONNECT_RECV
    {
        public uint uEventID;
        public uint dwData;
        public SIMCONNECT_SIMOBJECT_TYPE eObjType;
    }

    /// <summary>
    /// One call that sent something to the sim: its name, its data and its ids in the order given.
    /// </summary>
    public record SimCall(string Name, object Data, params Enum[] Ids);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvEventObjectAddremoveEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data);
        public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvEventObjectAddremoveEventHandler OnRecvEventObjectAddremove;
        public event RecvClientDataEventHandler OnRecvClientData;

        private readonly ConcurrentQueue<SIMCONNECT_RECV> messages = new ConcurrentQueue<SIMCONNECT_RECV>();

        /// <summary>
        /// Every call that sent something to the sim, oldest first.
        /// </summary>
        public ConcurrentQueue<SimCall> Sent { get; } = new ConcurrentQueue<SimCall>();

        public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle eventHandle, uint configIndex)
        {
            QueueMessage(new SIMCONNECT_RECV_OPEN());
        }

        /// <summary>
        /// Queues a message as the sim would send it; ReceiveMessage hands it on.
        /// </summary>
        public void QueueMessage(SIMCONNECT_RECV message)
        {
            messages.Enqueue(message);
        }

        /// <summary>
        /// Closes the connection: messages not yet received are dropped.
        /// </summary>
        public void Dispose()
        {
            messages.Clear();
        }

        public void ReceiveMessage()
        {
            while (messages.TryDequeue(out var message))
            {
                // Client data is a kind of object data, so it is matched first.
                switch (message)
                {
                    case SIMCONNECT_RECV_OPEN open:
                        OnRecvOpen?.Invoke(this, open);
                        break;
                    case SIMCONNECT_RECV_EXCEPTION exception:
                        OnRecvException?.Invoke(this, exception);
                        break;
                    case SIMCONNECT_RECV_CLIENT_DATA clientData:
                        OnRecvClientData?.Invoke(this, clientData);
                        break;
                    case SIMCONNECT_RECV_SIMOBJECT_DATA objectData:
                        OnRecvSimobjectData?.Invoke(this, objectData);
                        break;
                    case SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE addRemove:
                        OnRecvEventObjectAddremove?.Invoke(this, addRemove);
                        break;
                    default:
                        OnRecvQuit?.Invoke(this, message);
                        break;
                }
            }
        }

        public void MapClientDataNameToID(string clientDataName, Enum clientDataId) { }
        public void CreateClientData(Enum clientDataId, uint size, SIMCONNECT_CREATE_CLIENT_DATA_FLAG flags) { }
        public void AddToClientDataDefinition(Enum defineId, uint offset, uint sizeOrType, float epsilon, uint datumId) { }
        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) { }
        public void RegisterDataDefineStruct<T>(Enum defineId) { }
        public void MapClientEventToSimEvent(Enum eventId, string eventName) { }
        public void AddClientEventToNotificationGroup(Enum groupId, Enum eventId, bool maskable) { }
        public void SubscribeToSystemEvent(Enum eventId, string systemEventName) { }

        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
        {
            Sent.Enqueue(new SimCall(nameof(RequestDataOnSimObject), objectId, requestId, defineId));
        }

        public void SetDataOnSimObject(Enum defineId, uint objectId, SIMCONNECT_DATA_SET_FLAG flags, object data)
        {
            Sent.Enqueue(new SimCall(nameof(SetDataOnSimObject), data, defineId));
        }

        public void SetClientData(Enum clientDataId, Enum defineId, SIMCONNECT_CLIENT_DATA_SET_FLAG flags, uint reserved, object data)
        {
            Sent.Enqueue(new SimCall(nameof(SetClientData), data, clientDataId, defineId));
        }

        public void TransmitClientEvent(uint objectId, Enum eventId, uint data, Enum groupId, SIMCONNECT_EVENT_FLAG flags)
        {
            Sent.Enqueue(new SimCall(nameof(TransmitClientEvent), data, eventId, groupId));
        }
    }
}
