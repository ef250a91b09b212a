/*
 * Keeps a Socket.IO link to a gateway and carries RF packets and settings over it. Connect
 * replaces any earlier socket and registers handlers. On connect it emits join and reports true
 * through the connection delegate; on disconnect it reports false and tears the socket down. rf-up
 * events carry a hex Message, which is parsed into an RFMessage for the received delegate. Send,
 * Set_Master and Set_MobileAlarm emit only while a socket exists and the connected flag is set,
 * and return false otherwise.
 */
using Quobject.EngineIoClientDotNet.Client.Transports;
using Quobject.SocketIoClientDotNet.Client;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Linq;

namespace PrilaDex.Connections
{
    class socketIOComm
    {
        Quobject.SocketIoClientDotNet.Client.Socket socket;
        /// <summary>
        /// Set by the connect and disconnect handlers on the library's threads, and read by IsOpen
        /// and the send methods.
        /// </summary>
        bool connected;
        InternalReceivedDelegate receivedDelegate;
        GatewayLanConnectionDelegate connectionDelegate;
        /// <summary>
        /// Reset to 3 on each connect and lowered by one on each disconnect.
        /// </summary>
        byte disconnectTryCnt = 3;

        public socketIOComm()
        {
        }

        public void SetConnectionDelegate(GatewayLanConnectionDelegate handler)
        {
            connectionDelegate = handler;
        }

        public void RegistReceivedDelegate(InternalReceivedDelegate handler)
        {
            receivedDelegate = handler;
        }

        public void ClearReceivedDelegate()
        {
            receivedDelegate = null;
        }

        /// <summary>
        /// Returns true as soon as the handlers are registered. Whether the link actually came up
        /// is reported later through the connection delegate.
        /// </summary>
        public bool Connect(string ipAddress, int portNumber)
        {
            if (socket != null)
            {
                socket.Disconnect();
                socket.Close();
                socket = null;
            }

            Debug.WriteLine("Try to connect : SocketIO " + ipAddress + ":" + portNumber);
            // The link stays on long-polling: the client library drops, holds back or doubles what
            // is emitted while it upgrades the transport to a websocket.
            socket = IO.Socket("http://" + ipAddress + ":" + portNumber.ToString(), new IO.Options { Upgrade = false });

            socket.On(Quobject.SocketIoClientDotNet.Client.Socket.EVENT_CONNECT, () =>
            {
                // The gateway is told that this client is a pc before anything else is sent, and
                // the delegate is called only after that emit.
                socket.Emit("join", JObject.Parse("{'DeviceType':'pc'}"));
                Debug.WriteLine("connected! : SocketIO " + ipAddress + ":" + portNumber);

                disconnectTryCnt = 3;
                connected = true;
                connectionDelegate?.Invoke(connected, ipAddress);
            });

            socket.On(Quobject.SocketIoClientDotNet.Client.Socket.EVENT_ERROR, (error) =>
            {
                Debug.WriteLine("socket(" + ipAddress + ") error: " + error);
            });

            socket.On(Quobject.SocketIoClientDotNet.Client.Socket.EVENT_DISCONNECT, () =>
            {
                Debug.WriteLine("disconnected! : SocketIO " + ipAddress + ":" + portNumber);
                disconnectTryCnt--;

                connected = false;
                connectionDelegate?.Invoke(connected, ipAddress);
                // The socket is closed and cleared after a drop, so IsOpen reports false and
                // Connect must be called again to restore the link.
                socket.Disconnect();
                socket.Close();
                socket = null;
            });

            socket.On("config", (data) => {
                Debug.WriteLine("get config from " + ipAddress + " - " + data);
            });

            socket.On("rf-up", (data) => {
                JObject json = JObject.Parse(data.ToString());

                Debug.WriteLine("rf-up! : " + json.ToString());

                // The rf-up payload must be a JSON object whose Message string is the hex packet
                // that RFMessage.Parse reads.
                RFMessage msg = RFMessage.Parse(json.Value<string>("Message"));

                Debug.WriteLine(msg.ToString());
                receivedDelegate?.Invoke(msg);
            });

            socket.On("mb-up", (data) => {
                JObject json = JObject.Parse(data.ToString());

                Debug.WriteLine("mb-up! : " + json.ToString());

                string message = json.Value<string>("Message");
            });

            return true;
        }

        /// <summary>
        /// Does not reset connected. IsOpen and the send methods check for a null socket first, so
        /// both still treat the link as down.
        /// </summary>
        public void Close()
        {
            if (socket != null)
                socket.Close();
            socket = null;
        }

        public bool IsOpen()
        {
            if (socket == null)
                return false;
            return connected;
        }

        /// <summary>
        /// msg is uppercased and inserted without escaping: groupId 5 and "02ab" give {"GroupId":
        /// 5,"Message": "02AB"}. The text is parsed back into a JObject before the emit, so a msg
        /// containing a quote makes JObject.Parse throw to the caller.
        /// </summary>
        public bool Send(int groupId, string msg)
        {
            if (socket != null && connected)
            {
                string sendJson;
                sendJson = "{";
                sendJson += "\"GroupId\": " + groupId.ToString() + ",";
                sendJson += "\"Message\": \"" + msg.ToUpper() + "\"";
                sendJson += "}";
                JObject json = JObject.Parse(sendJson);
                socket.Emit("rf-down", json);

                Debug.WriteLine("socket send : " + sendJson);

                return true;
            }
            else
            {
                return false;
            }
        }

        public bool Set_Master(string MasterIp)
        {
            if (socket != null && connected)
            {
                string sendJson;
                sendJson = "{";
                sendJson += "\"MasterIp\": \"" + MasterIp.ToUpper() + "\"";
                sendJson += "}";
                JObject json = JObject.Parse(sendJson);
                socket.Emit("set-master", json);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The id and password are escaped with JsonConvert.ToString, and each flag is sent as the
        /// string "True" or "False". yellowAlarm goes out under the key Orange, and soundAlarm
        /// under SoundNumber.
        /// </summary>
        public bool Set_MobileAlarm(bool value, string mbid, string mbpw, bool redAlarm, bool yellowAlarm, bool greenAlarm, bool blueAlarm, bool whiteAlarm, bool soundAlarm)
        {
            if (socket != null && connected)
            {
                string sendJson;
                sendJson = "{";
                sendJson += "\"MobileID\": " + JsonConvert.ToString(mbid) + ",";
                sendJson += "\"Password\": " + JsonConvert.ToString(mbpw) + ",";
                sendJson += "\"Alarm\": \"" + value.ToString() + "\",";
                sendJson += "\"Red\": \"" + redAlarm.ToString() + "\",";
                sendJson += "\"Orange\": \"" + yellowAlarm.ToString() + "\",";
                sendJson += "\"Green\": \"" + greenAlarm.ToString() + "\",";
                sendJson += "\"Blue\": \"" + blueAlarm.ToString() + "\",";
                sendJson += "\"White\": \"" + whiteAlarm.ToString() + "\",";
                sendJson += "\"SoundNumber\": \"" + soundAlarm.ToString() + "\"";
                sendJson += "}";
                JObject json = JObject.Parse(sendJson);
                socket.Emit("set-mobile", json);

                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
