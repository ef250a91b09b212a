/*
 * Wraps one link to a radio network, over a serial port, a socket-based LAN gateway link or the
 * shared UDPComm instance, and turns device commands into packets sent over that link. Connect
 * chooses and opens the transport for a ConnType and records the result in ConnectionStatus. Each
 * command method lays out a payload byte array, wraps it with RFMessage.Generate, GenerateSelected
 * or FlashGenerate, and passes the packet to the private Send. Send picks the transport from
 * ConnectionStatus and repeats the packet on a 500 ms timer. Received messages travel from the
 * transport through internalReceivedDelegate to the caller's handler. Connect must precede any
 * command, and Disconnect must succeed before another Connect.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Timers;

using PrilaDex.Devices;
using PrilaDex.Connections;

namespace PrilaDex
{
    public class NorriTecComm
    {
        /// <summary>
        /// Changed only by Connect and Disconnect: the connected type after a successful Connect,
        /// DISCONNECTED after a failed one or a completed Disconnect. Send, Disconnect,
        /// SetGatewayMaster and SetMobileAlarm choose their transport from this field, and Connect
        /// throws unless it equals DISCONNECTED.
        /// </summary>
        public ConnType     ConnectionStatus;
        /// <summary>
        /// Holds the address given to the last successful Connect. It is set to "" when a Connect
        /// fails or a Disconnect completes. For GATEWAY_UDP it keeps the argument even though the
        /// UDP connect does not use it.
        /// </summary>
        public string       ConnectAddress;
        /// <summary>
        /// Holds the baud rate or port given to the last successful Connect, and -1 after a failed
        /// Connect or a completed Disconnect.
        /// </summary>
        public int          BaudrateOrLanPortNumber;

        /// <summary>
        /// Created on the first Connect with a serial-type ConnType and then reused by all four
        /// serial types (USB_DONGLE, GATEWAY_COM, ROUTER_FOR_SETTING, ROUTER_FOR_FLASH_UPLOAD). It
        /// stays null until such a Connect has run.
        /// </summary>
        private SerialComm                  serialComm;
        /// <summary>
        /// Created on the first GATEWAY_LAN Connect and reused afterwards, so it is null until
        /// then.
        /// </summary>
        private socketIOComm                socketIOComm;

        /// <summary>
        /// The caller's handler. The constructor and RegistReceivedDelegate set it,
        /// ClearReceivedDelegate sets it to null, and internalReceivedDelegate reads it on every
        /// message.
        /// </summary>
        private ReceivedDelegate            receivedDelegate = null;
        /// <summary>
        /// Read on each gatewayLanConnectionDelegate call, so a handler set after Connect still
        /// receives later LAN connection events.
        /// </summary>
        private GatewayLanConnectionDelegate   connectionDelegate = null;

        /// <summary>
        /// Set by every Connect call before the transport is opened, including calls that then
        /// fail. RegistReceivedDelegate, ClearReceivedDelegate and IsOpen route by this field
        /// instead of ConnectionStatus, so after a failed Connect they refer to the type that was
        /// attempted.
        /// </summary>
        private ConnType                    connectionType;

        /// <summary>
        /// Only stored and returned through SetCommGroupId and GetCommGroupId. None of the packet
        /// builders in this class read it.
        /// </summary>
        private ushort  CommGroupId = 0xffff;
        
        /// <summary>
        /// Passed as the first argument of every socketIOComm.Send call in Send, so it applies only
        /// to GATEWAY_LAN traffic. The constructor sets it to 0.
        /// </summary>
        public int TargetGroupId
        {
            get; set;
        }

        /// <summary>
        /// DateTimeOffset.Now ticks (100 ns units) recorded by RouterGetStatusIncludingPathNodeId.
        /// SelectedLedControl and SoundControl(ushort[], Router) hold their packet until one second
        /// after this moment. While it is 0, the difference they compute is far above one second,
        /// so they send at once.
        /// </summary>
        private long Scanticks = 0;

        /// <summary>
        /// Only stores the handler. A transport receives internalReceivedDelegate only through
        /// RegistReceivedDelegate, so that call is what links the handler to incoming messages on
        /// the current connection type.
        /// </summary>
        public NorriTecComm(ReceivedDelegate handler)
        {
            receivedDelegate = handler;
            TargetGroupId = 0;
        }

        /// <summary>
        /// Handed to the transports in place of the caller's handler. It adds this instance as the
        /// sender and drops the message when no handler is set.
        /// </summary>
        private void internalReceivedDelegate(RFMessage msg)
        {
            if (receivedDelegate != null)
                receivedDelegate(this, msg);
        }

        /// <summary>
        /// Registers internalReceivedDelegate with the transport chosen by connectionType, then
        /// stores the new handler. The serial and LAN branches call into fields created by Connect,
        /// so a Connect of a matching type has to come first.
        /// </summary>
        public void RegistReceivedDelegate(ReceivedDelegate handler)
        {
            switch (connectionType)
            {
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                case ConnType.ROUTER_FOR_SETTING:
                case ConnType.ROUTER_FOR_FLASH_UPLOAD:
                    serialComm.RegistReceivedDelegate(internalReceivedDelegate);
                    break;
                case ConnType.GATEWAY_LAN:
                    socketIOComm.RegistReceivedDelegate(internalReceivedDelegate);
                    break;
                case ConnType.GATEWAY_UDP:
                    UDPComm.Instance.RegistReceivedDelegate(internalReceivedDelegate);
                    break;
                // For any other type nothing is registered with a transport, and the handler is
                // only stored.
                default:
                    break;
            }
            receivedDelegate = handler;
        }

        /// <summary>
        /// Unregisters from the transport chosen by connectionType, then drops the handler. This
        /// leaves internalReceivedDelegate with nothing to forward to even if a transport still
        /// holds it.
        /// </summary>
        public void ClearReceivedDelegate()
        {
            switch (connectionType)
            {
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                case ConnType.ROUTER_FOR_SETTING:
                case ConnType.ROUTER_FOR_FLASH_UPLOAD:
                    serialComm.ClearReceivedDelegate();
                    break;
                case ConnType.GATEWAY_LAN:
                    socketIOComm.ClearReceivedDelegate();
                    break;
                case ConnType.GATEWAY_UDP:
                    UDPComm.Instance.ClearReceivedDelegate();
                    break;
                default:
                    break;
            }
            receivedDelegate = null;
        }

        /// <summary>
        /// Asks the transport chosen by connectionType, not ConnectionStatus. It returns false for
        /// any type outside the switch.
        /// </summary>
        public bool IsOpen()
        {
            bool isOpen = false;
            switch (connectionType)
            {
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                case ConnType.ROUTER_FOR_SETTING:
                case ConnType.ROUTER_FOR_FLASH_UPLOAD:
                    isOpen = serialComm.IsOpen();
                    break;
                case ConnType.GATEWAY_LAN:
                    isOpen = socketIOComm.IsOpen();
                    break;
                case ConnType.GATEWAY_UDP:
                    isOpen = UDPComm.Instance.IsOpen();
                    break;
                default:
                    break;
            }

            return isOpen;
        }

        /// <summary>
        /// Stores the handler that gatewayLanConnectionDelegate forwards to. It can be set before
        /// or after Connect.
        /// </summary>
        public void SetGatewayLanConnectionDelegate(GatewayLanConnectionDelegate handler)
        {
            connectionDelegate = handler;
        }

        /// <summary>
        /// Passed to socketIOComm during a GATEWAY_LAN Connect as its connection callback. It
        /// writes the event to the debug output, then forwards the state and IP address to the
        /// handler stored by SetGatewayLanConnectionDelegate, if one is set.
        /// </summary>
        public void gatewayLanConnectionDelegate(bool connection, string ipAddress)
        {
            Debug.WriteLine(ipAddress + " connection : " + connection.ToString());
            if (connectionDelegate != null)
                connectionDelegate(connection, ipAddress);
        }
        /// <summary>
        /// The connection type is stored only after the disconnected check, so a call that throws
        /// here leaves the current link as it was.
        /// </summary>
        public bool Connect(ConnType type, string address, int baudrateOrLanPortNumber)
        {
            // Stays false for any type the switch does not handle, so such a call ends in the
            // DISCONNECTED branch below.
            bool connected = false;

            if (ConnectionStatus != ConnType.DISCONNECTED)
                throw new Exception("[ERROR] You have to disconnect the current connection first");

            connectionType = type;

            switch (type)
            {
                // The four serial cases share one SerialComm instance and differ only in the
                // ConnType recorded afterwards. Each passes the address and the baud-rate argument
                // through unchanged.
                case ConnType.USB_DONGLE:
                    if (serialComm == null) serialComm = new SerialComm();
                    connected = serialComm.Connect(address, baudrateOrLanPortNumber);
                    break;
                case ConnType.GATEWAY_COM:
                    if (serialComm == null) serialComm = new SerialComm();
                    connected = serialComm.Connect(address, baudrateOrLanPortNumber);
                    break;
				case ConnType.ROUTER_FOR_SETTING:
					if (serialComm == null) serialComm = new SerialComm();
                    connected = serialComm.Connect(address, baudrateOrLanPortNumber);
                    break;
                case ConnType.ROUTER_FOR_FLASH_UPLOAD:
                    if (serialComm == null) serialComm = new SerialComm();
                    connected = serialComm.Connect(address, baudrateOrLanPortNumber);
                    break;
                case ConnType.GATEWAY_LAN:
                    if (socketIOComm == null) socketIOComm = new socketIOComm();
                    connected = socketIOComm.Connect(address, baudrateOrLanPortNumber);

                    // Registered after Connect returns, whatever its result, so the socket object
                    // gets the callback on failed attempts too.
                    socketIOComm.SetConnectionDelegate(gatewayLanConnectionDelegate);
                    break;
                case ConnType.GATEWAY_UDP:
                    // The UDP transport is a shared singleton whose Connect takes no arguments, so
                    // address and port play no part in opening it.
                    connected = UDPComm.Instance.Connect();
                    break;
                default:
                    break;
            }

            // ConnectionStatus changes only here and in Disconnect. A successful connect records
            // the type and arguments; a failed one resets all three fields so that the next
            // Connect passes the disconnected check.
            if (connected)
            {
                ConnectionStatus = type;
                ConnectAddress = address;
                BaudrateOrLanPortNumber = baudrateOrLanPortNumber;
            }
            else
            {
                ConnectionStatus = ConnType.DISCONNECTED;
                ConnectAddress = "";
                BaudrateOrLanPortNumber = -1;
            }
            Debug.WriteLine("connected = " + connected.ToString());
            return connected;
        }

        /// <summary>
        /// Switches on ConnectionStatus, so it closes only a link that Connect reported as open.
        /// Calling it while already disconnected does nothing.
        /// </summary>
        public void Disconnect()
        {
            switch (ConnectionStatus)
            {
                case ConnType.DISCONNECTED:
                    break;
                // The fields are reset only if IsOpen reports the port closed after Close. If the
                // port still reports open, ConnectionStatus keeps its value and a later Connect
                // throws.
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                    serialComm.Close();
                    if (!serialComm.IsOpen())
                    {
                        ConnectionStatus = ConnType.DISCONNECTED;
                        ConnectAddress = "";
                        BaudrateOrLanPortNumber = -1;
                    }
                    break;
				case ConnType.ROUTER_FOR_SETTING:
					serialComm.Close();
                    if (!serialComm.IsOpen())
                    {
                        ConnectionStatus = ConnType.DISCONNECTED;
                        ConnectAddress = "";
                        BaudrateOrLanPortNumber = -1;
                    }
                    break;
                case ConnType.ROUTER_FOR_FLASH_UPLOAD:
                    serialComm.Close();
                    if (!serialComm.IsOpen())
                    {
                        ConnectionStatus = ConnType.DISCONNECTED;
                        ConnectAddress = "";
                        BaudrateOrLanPortNumber = -1;
                    }
                    break;
                // Same rule for the LAN socket: the status is cleared only once the socket no
                // longer reports open.
                case ConnType.GATEWAY_LAN:
                    socketIOComm.Close();
                    if (!socketIOComm.IsOpen())
                    {
                        ConnectionStatus = ConnType.DISCONNECTED;
                        ConnectAddress = "";
                        BaudrateOrLanPortNumber = -1;
                    }
                    break;
                // The UDP case resets the fields without checking whether the close took effect.
                case ConnType.GATEWAY_UDP:
                    UDPComm.Instance.UDPClose();

                    ConnectionStatus = ConnType.DISCONNECTED;
                    ConnectAddress = "";
                    BaudrateOrLanPortNumber = -1;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes the shared UDPComm singleton without touching any instance's ConnectionStatus. An
        /// instance connected over GATEWAY_UDP still reports that type afterwards and keeps passing
        /// its IsOpen check to the singleton.
        /// </summary>
        public static void DisconnectUDP()
        {
            UDPComm.Instance.UDPClose();

        }
        /// <summary>
        /// Stores a value that GetCommGroupId returns; no packet sent from this class includes it.
        /// </summary>
        public void SetCommGroupId(ushort groupId)
        {
            CommGroupId = groupId;
        }

        public ushort GetCommGroupId()
        {
            return CommGroupId;
        }

        /// <summary>
        /// Builds the 3-byte Router_Control payload: byte 0 is a mask of lamps set ON, byte 1 a
        /// mask of lamps set BLINK, byte 2 is 0xff. The bits are red 0x10, orange 0x08, green 0x04,
        /// blue 0x02, white 0x01. For example, red ON and green BLINK give {0x10, 0x04, 0xff}. A
        /// lamp in any other state clears its bit in both masks.
        /// </summary>
        public void LedControl(bool reply, byte replydelay, ushort[] nodeIds, LEDState red, LEDState orange, LEDState green, LEDState blue, LEDState white, int times)
        {
            byte[] data = { 0, 0, 0xff };

            data[0] = (byte)((red == LEDState.ON ? 0x10 : 0)
                    | (orange == LEDState.ON ? 0x08 : 0)
                    | (green == LEDState.ON ? 0x04 : 0)
                    | (blue == LEDState.ON ? 0x02 : 0)
                    | (white == LEDState.ON ? 0x01 : 0));

            data[1] = (byte)((red == LEDState.BLINK ? 0x10 : 0)
                       | (orange == LEDState.BLINK ? 0x08 : 0)
                       | (green == LEDState.BLINK ? 0x04 : 0)
                       | (blue == LEDState.BLINK ? 0x02 : 0)
                       | (white == LEDState.BLINK ? 0x01 : 0));

            // Either branch sends a node-addressed packet (group flag false) with reply_netflood.
            // Send repeats it times times.
            if (reply)
                Send( RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                         false, nodeIds, 
                                         RFMessage.Command.Router_Control, 
                                         RFMessage.Reply.reply_netflood,
                                         replydelay, 
                                         data), 
                                         times);
            else
                Send( RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                         false, nodeIds, 
                                         RFMessage.Command.Router_Control,
                                         RFMessage.Reply.reply_netflood,
                                         replydelay,
                                         data), 
                                         times);
        }

        /// <summary>
        /// Sends the router's current lamp states to a selection of nodes. If a path-scan request
        /// went out less than one second ago, the send is postponed until that second has passed.
        /// Both paths call RFMessage.RouterScanIgnore just before building the packet and send it
        /// once, with reply_not and 3 in the reply-delay position.
        /// </summary>
        public void SelectedLedControl(ushort[] nodeIds, int SelectedNodeIdCount, Router router)
        {
            // Ticks are 100 ns, so 10,000,000 ticks is one second. The lower bound also sends at
            // once when the difference is zero or negative, for example after the clock moved
            // backwards.
            long timeval = DateTimeOffset.Now.Ticks - Scanticks;

            if (timeval < 10000000 && timeval > 0)
            {
                System.Timers.Timer timerWait = new System.Timers.Timer();
                // Waits out the rest of the one-second window in milliseconds. For example, a scan
                // sent 0.3 s ago gives timeval 3,000,000, and 1000 - 300 = 700 ms.
                timerWait.Interval = (1000 - timeval / 10000);
                // Runs on a timer thread. The router's lamp states and priority are read here,
                // when the timer fires, so changes made to the Router during the wait are the ones
                // sent.
                timerWait.Elapsed += ((sender, e) =>
                {
                    RFMessage.RouterScanIgnore();
                    // The 4-byte selected-node payload: ON mask, BLINK mask, 0xff, then the
                    // router's ControlPriorityNum. The masks use the same bit order as LedControl.
                    byte[] data = { 0, 0, 0xff, router.ControlPriorityNum };
                    data[0] = (byte)((router.LedRed == LEDState.ON ? 0x10 : 0)
                        | (router.LedOrange == LEDState.ON ? 0x08 : 0)
                        | (router.LedGreen == LEDState.ON ? 0x04 : 0)
                        | (router.LedBlue == LEDState.ON ? 0x02 : 0)
                        | (router.LedWhite == LEDState.ON ? 0x01 : 0));
                    data[1] = (byte)((router.LedRed == LEDState.BLINK ? 0x10 : 0)
                               | (router.LedOrange == LEDState.BLINK ? 0x08 : 0)
                               | (router.LedGreen == LEDState.BLINK ? 0x04 : 0)
                               | (router.LedBlue == LEDState.BLINK ? 0x02 : 0)
                               | (router.LedWhite == LEDState.BLINK ? 0x01 : 0));
                    Send(RFMessage.GenerateSelected(RFMessage.StartBit.GconV1StartBit, 
                                                    false, nodeIds, 
                                                    SelectedNodeIdCount, 
                                                    RFMessage.Command.Router_Control, 
                                                    RFMessage.Reply.reply_not,
                                                    3,
                                                    data), 
                                                    1);
                    // The timer is stopped and disposed inside its own handler so that it fires
                    // only once instead of repeating at the same interval.
                    timerWait.Stop();
                    timerWait.Dispose();
                    timerWait.Close();
                });
                timerWait.Start();
            }
            else
            {
                // The immediate path builds the same payload from the router's current state.
                RFMessage.RouterScanIgnore();
                byte[] data = { 0, 0, 0xff, router.ControlPriorityNum };
                data[0] = (byte)((router.LedRed == LEDState.ON ? 0x10 : 0)
                    | (router.LedOrange == LEDState.ON ? 0x08 : 0)
                    | (router.LedGreen == LEDState.ON ? 0x04 : 0)
                    | (router.LedBlue == LEDState.ON ? 0x02 : 0)
                    | (router.LedWhite == LEDState.ON ? 0x01 : 0));
                data[1] = (byte)((router.LedRed == LEDState.BLINK ? 0x10 : 0)
                           | (router.LedOrange == LEDState.BLINK ? 0x08 : 0)
                           | (router.LedGreen == LEDState.BLINK ? 0x04 : 0)
                           | (router.LedBlue == LEDState.BLINK ? 0x02 : 0)
                           | (router.LedWhite == LEDState.BLINK ? 0x01 : 0));
                Send(RFMessage.GenerateSelected(RFMessage.StartBit.GconV1StartBit, 
                                                false, nodeIds, 
                                                SelectedNodeIdCount, 
                                                RFMessage.Command.Router_Control, 
                                                RFMessage.Reply.reply_not,
                                                3,
                                                data), 1);
            }
        }

        /// <summary>
        /// Group-addressed lamp command sent with reply_mesh. Byte 0 here sets a lamp's bit for any
        /// state whose enum value is not zero, so whether BLINK also sets the byte-0 bit depends on
        /// BLINK's underlying value. Byte 1 is the BLINK mask as in LedControl.
        /// </summary>
        public void LedControlGroup(ushort[] groupIds, byte replydelay, LEDState red, LEDState orange, LEDState green, LEDState blue, LEDState white, int times)
        {
            byte[] data = { 0, 0, 0xff };

            data[0] = (byte)( (red == 0 ? 0 : 0x10)
                            | (orange == 0 ? 0 : 0x08)
                            | (green == 0 ? 0 : 0x04)
                            | (blue == 0 ? 0 : 0x02)
                            | (white == 0 ? 0 : 0x01));

            data[1] = (byte)( (red == LEDState.BLINK ? 0x10 : 0)
                            | (orange == LEDState.BLINK ? 0x08 : 0)
                            | (green == LEDState.BLINK ? 0x04 : 0)
                            | (blue == LEDState.BLINK ? 0x02 : 0)
                            | (white == LEDState.BLINK ? 0x01 : 0));

            Send( RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                     true, groupIds, 
                                     RFMessage.Command.Router_Control,
                                     RFMessage.Reply.reply_mesh, 
                                     replydelay, 
                                     data), 
                                     times);
        }

        // Sound Control Area
        public void SoundControl(ushort[] nodeIds, byte soundNumber, byte replydelay, int times)
        {
            // Sound payload: two 0xff bytes, then the sound number in byte 2. It is sent
            // node-addressed with reply_mesh and repeated times times by Send.
            byte[] data = { 0xff, 0xff, 0x00 };

            data[2] = soundNumber;

            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, 
                                    false, nodeIds, 
                                    RFMessage.Command.Router_Control,
                                    RFMessage.Reply.reply_mesh, 
                                    replydelay, 
                                    data), 
                                    times);
        }

        /// <summary>
        /// Sends the router's PlayingSoundNumber to the given nodes once, with reply_not and reply
        /// delay 0. It uses the same one-second hold after a path-scan request as
        /// SelectedLedControl.
        /// </summary>
        public void SoundControl(ushort[] nodeIds, Router router)
        {
            long timeval = DateTimeOffset.Now.Ticks - Scanticks;

            if(timeval < 10000000 && timeval > 0)
            {
                System.Timers.Timer timerWait = new System.Timers.Timer();
                timerWait.Interval = (1000 - timeval / 10000);
                // Unlike SelectedLedControl, the payload is built before the timer starts, so the
                // delayed packet carries the sound number the router had at call time.
                byte[] dataDelay = { 0xff, 0xff, 0x00 };
                dataDelay[2] =  router.PlayingSoundNumber;
                timerWait.Elapsed += ((sender, e) =>
                {
                    // RouterScanIgnore is called when the timer fires, right before the send, not
                    // when the call is made.
                    RFMessage.RouterScanIgnore();
                    Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                            false, nodeIds, 
                                            RFMessage.Command.Router_Control, 
                                            RFMessage.Reply.reply_not, 
                                            0,
                                            dataDelay), 
                                            1);
                    timerWait.Stop();
                    timerWait.Dispose();
                    timerWait.Close();
                });
                timerWait.Start();
            }
            else
            {
                RFMessage.RouterScanIgnore();
                // Without a recent scan, the same three bytes are sent at once.
                byte[] data = { 0xff, 0xff, router.PlayingSoundNumber };
                Send( RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                         false, nodeIds, 
                                         RFMessage.Command.Router_Control, 
                                         RFMessage.Reply.reply_not, 
                                         0,
                                         data), 
                                         1);
            }
        }

        /// <summary>
        /// Same three-byte sound payload as the node overload, but with the group flag set, so the
        /// ids are group ids.
        /// </summary>
        public void SoundControlGroup(ushort[] groupIds, byte soundNumber, byte replydelay, int times)
        {
            byte[] data = { 0xff, 0xff, 0x00 };

            data[2] = soundNumber;

            Send( RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
            true, groupIds, 
                                    RFMessage.Command.Router_Control, 
                                    RFMessage.Reply.reply_mesh, 
                                    replydelay, 
                                    data),
                                    times);
        }

        /// <summary>
        /// A Router_Status request with no payload, addressed to nodes, with reply_mesh.
        /// </summary>
        public void RouterGetStatus(ushort[] nodeids, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, nodeids,
                                    RFMessage.Command.Router_Status,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// Same status request, but with the group flag set so the ids address groups.
        /// </summary>
        public void RouterGetStatusGroup(ushort[] groupIds, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    true, groupIds,
                                    RFMessage.Command.Router_Status,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// Requests status including path (Router_Get_Status_Path_Scan) from the listed nodes.
        /// </summary>
        public void RouterGetStatusIncludingPath(ushort[] nodeIds, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, 
                                    false, nodeIds, 
                                    RFMessage.Command.Router_Get_Status_Path_Scan,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// The path-scan status request addressed to groups.
        /// </summary>
        public void RouterGetStatusIncludingPathGroup(ushort[] groupIds, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    true, groupIds, 
                                    RFMessage.Command.Router_Get_Status_Path_Scan,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// Also stamps Scanticks, which makes SelectedLedControl and SoundControl(ushort[], Router)
        /// hold their sends for the next second. It uses the Reply_Router_Status_Path command with
        /// a payload of three 0xff bytes and a single node id.
        /// </summary>
        public void RouterGetStatusIncludingPathNodeId( ushort RouterNodeId, byte replydelay, int times)
        {

            Debug.WriteLine("RouterNodeId = " + RouterNodeId);
            Scanticks = DateTimeOffset.Now.Ticks;
            byte[] data = new byte[3] { 0xff, 0xff, 0xff };
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, RouterNodeId,
                                    RFMessage.Command.Reply_Router_Status_Path,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    data),
                                    times);
        }

        /// <summary>
        /// Sends the path-scan request to node id 65535 with reply_netflood, not reply_mesh. It
        /// does not update Scanticks.
        /// </summary>
        public void RouterGetStatusIncludeongPathGroupScan(byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, 65535,
                                    RFMessage.Command.Router_Get_Status_Path_Scan,
                                    RFMessage.Reply.reply_netflood,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// Passes one id with the group flag set, so RouterId is used as a group address.
        /// </summary>
        public void RouterGetStatusIncludingPathRouter(ushort RouterId, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, 
                                    true, RouterId, 
                                    RFMessage.Command.Router_Get_Status_Path_Scan,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// A beacon start for one node: command Reply_Router_beacon with reply_beacon_start, reply
        /// delay 0 and a single-byte payload.
        /// </summary>
        public void RouterBeaconStart(ushort RouterId, int times)
        {
            byte[] data = new byte[1] { 10}; // operation Time == 10sec;  


            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, RouterId, 
                                    RFMessage.Command.Reply_Router_beacon,
                                    RFMessage.Reply.reply_beacon_start,
                                    0,
                                    data), 
                                    times);
        }

        /// <summary>
        /// The payload is the same leading byte as RouterBeaconStart followed by each id in
        /// big-endian order, so its length is 2n + 1. For example, {0x0102, 0x00FF} gives {10,
        /// 0x01, 0x02, 0x00, 0xFF}, and an empty array gives just {10}. The packet goes to node id
        /// 65535.
        /// </summary>
        public void RouterBeaconStartWithBlackList(ushort[] blackListRouters, int times)
        {
            byte[] data = new byte[blackListRouters.Length * 2 + 1]; // operation Time == 10sec;  + blackListRouters
            int Index = 0;
            data[Index++] = 10;

            for(int i = 0; i < blackListRouters.Length; i++)
            {
                // The high byte is written before the low byte, the same order used for node,
                // group and pan ids elsewhere in this class.
                data[Index++] = (byte)((blackListRouters[i] >> 8) & 0xff);
                data[Index++] = (byte)(blackListRouters[i] & 0xff);
            }

            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, 65535, 
                                    RFMessage.Command.Reply_Router_beacon,
                                    RFMessage.Reply.reply_beacon_start,
                                    0, 
                                    data), 
                                    times);
        }

        /// <summary>
        /// Beacon stop for one node, with no payload and a caller-chosen repeat count.
        /// </summary>
        public void RouterBeaconStop(ushort RouterId, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, RouterId,
                                    RFMessage.Command.Reply_Router_beacon,
                                    RFMessage.Reply.reply_beacon_end,
                                    0, 
                                    null),
                                    times);
        }

        /// <summary>
        /// The array overload sends the stop to several nodes and always repeats it three times.
        /// </summary>
        public void RouterBeaconStop(ushort[] nodeIds)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, 
                                    nodeIds, 
                                    RFMessage.Command.Reply_Router_beacon,
                                    RFMessage.Reply.reply_beacon_end,
                                    0, 
                                    null),
                                    3);
        }

        /// <summary>
        /// The single-id overload without a count sends once.
        /// </summary>
        public void RouterBeaconStop(ushort RouterId)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, RouterId,
                                    RFMessage.Command.Reply_Router_beacon,
                                    RFMessage.Reply.reply_beacon_end,
                                    0, 
                                    null),
                                    1);
        }

        /// <summary>
        /// Lays out a 22-byte configuration: new node id (0-1), new group id (2-3), sound type (4),
        /// sound source (5), lamp layer count (6), name (7-16), channel (17), pan id (18-19), tx
        /// power (20) and TTL (21). The packet goes to currentNodeId, not to toBeNodeId.
        /// </summary>
        public void RouterSetConfigure(ushort currentNodeId, ushort toBeNodeId, ushort toBeGroupId, SoundType soundType, SoundSource soundSource, byte lampLayerCount, byte[] RouterName, byte channel, ushort panId, int txpower, byte routerTTL, byte replydelay, int times)
        {
            byte[] data = new byte[22];

            // Two-byte values are stored high byte first. For example, 0x1234 becomes 0x12, 0x34.
            data[0] = (byte)(toBeNodeId >> 8);
            data[1] = (byte)(toBeNodeId & 0xff);
            data[2] = (byte)(toBeGroupId >> 8);
            data[3] = (byte)(toBeGroupId & 0xff);
            data[4] = (byte)soundType;
            data[5] = (byte)soundSource;
            data[6] = lampLayerCount;

            // The name slot covers bytes 7 through 16. A name over 10 bytes returns without
            // sending anything, as in the other overload.
            if (RouterName.Length > 10)
                return;
            // A name shorter than ten bytes leaves the rest of its slot zero, because a new array
            // starts filled with zeros.
            for (int i = 0; i < RouterName.Length; i++)
            {
                data[7 + i] = RouterName[i];
            }

            data[17] = channel;
            data[18] = (byte)(panId >> 8);
            data[19] = (byte)(panId & 0xff);
            // Only the low 8 bits of the int are kept. Under C#'s default unchecked casting, 300
            // becomes 44.
            data[20] = (byte)(txpower);
            data[21] = routerTTL;


            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false,
                                    new ushort[1] { currentNodeId },
                                    RFMessage.Command.Router_Set_Configure,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay, 
                                    data),
                                    times);
        }

        /// <summary>
        /// Builds a 32-byte configuration from a Router object: node id (0-1), group id (2-3),
        /// sound type (4), source (5), layer count (6), name (7-26), channel (27), pan id (28-29),
        /// tx power (30), TTL (31). It is sent to TargetNodeId with reply delay 0 and three
        /// repeats.
        /// </summary>
        public void RouterSetConfigure(ushort TargetNodeId, Router router)
        {
            int index = 0;

            byte[] data = new byte[32];

            data[index]     = (byte)(router.NodeId >> 8);
            data[index + 1] = (byte)(router.NodeId & 0xff);
            index += 2;

            data[index]     = (byte)(router.GroupId >> 8);
            data[index + 1] = (byte)(router.GroupId & 0xff);
            index += 2;

            data[index] = (byte)router.SoundType;
            index++;

            data[index] = (byte)router.SoundSource;
            index++;

            data[index] = (byte)(router.LampLayerCount);
            index++;


            // Encoding.Default depends on the runtime and system, so the 20-byte limit applies to
            // the encoded bytes, not to characters. A name over 20 bytes returns with nothing
            // sent.
            byte[] nameByte = Encoding.Default.GetBytes(router.Name);

            if (nameByte.Length > 20)
                return;
            for (int i = 0; i < nameByte.Length; i++)

                data[index + i] = nameByte[i];

            // The index moves past the full 20-byte name slot whatever the name's length, which
            // keeps the later fields at fixed offsets.
            index += 20;

            data[index] = router.Channel;
            index++;

            data[index]     = (byte)(router.PandId >> 8);
            data[index + 1] = (byte)(router.PandId & 0xff);

            index += 2;

            data[index] = (byte)(router.TxPower);
            index++;

            data[index] = router.TTL;
            index++;


            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false,
                                    new ushort[1] { TargetNodeId },
                                    RFMessage.Command.Router_Set_Configure,
                                    RFMessage.Reply.reply_mesh,
                                    0,
                                    data),
                                    3);
        }

        /// <summary>
        /// Configuration request sent with RouterStartBit and reply_serial, unlike the Net variants
        /// below, which use GconV1StartBit and reply_mesh.
        /// </summary>
        public void RouterGetConfigure(ushort[] nodeIds, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.RouterStartBit, 
                                    false, nodeIds,
                                    RFMessage.Command.Router_Get_Configure,
                                    RFMessage.Reply.reply_serial,
                                    replydelay, 
                                    null),
                                    times);
        }

        /// <summary>
        /// Same request with reply delay 0, sent once.
        /// </summary>
        public void RouterGetConfigure(ushort[] nodeIds)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.RouterStartBit,
                                    false, nodeIds,
                                    RFMessage.Command.Router_Get_Configure,
                                    RFMessage.Reply.reply_serial,
                                    0, 
                                    null), 
                                    1);
        }

        /// <summary>
        /// The mesh variant of the configuration request, using GconV1StartBit and reply_mesh.
        /// </summary>
        public void RouterGetConfigureNet(ushort[] nodeIds, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, nodeIds,
                                    RFMessage.Command.Router_Get_Configure,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay,
                                    null), 
                                    times);
        }

        /// <summary>
        /// Mesh configuration request with reply delay 0, sent once.
        /// </summary>
        public void RouterGetConfigureNet(ushort[] nodeIds)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit, 
                                    false, nodeIds,
                                    RFMessage.Command.Router_Get_Configure,
                                    RFMessage.Reply.reply_mesh, 
                                    0, 
                                    null), 
                                    1);
        }

        /// <summary>
        /// Group-addressed configuration request over RouterStartBit with reply_serial.
        /// </summary>
        public void RouterGetConfigureGroup(ushort[] groupIds, byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.RouterStartBit, 
                                    true, groupIds,
                                    RFMessage.Command.Router_Get_Configure,
                                    RFMessage.Reply.reply_serial,
                                    replydelay, 
                                    null),
                                    times);
        }

        /// <summary>
        /// new ushort[1] is a single id of 0. The request uses the dongle start bit and
        /// reply_serial.
        /// </summary>
        public void DongleGetConfigure(byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.USBDongleSartBit,
                                    false, 
                                    new ushort[1],
                                    RFMessage.Command.Dongle_Get_Configure,
                                    RFMessage.Reply.reply_serial,
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// Same dongle request with reply delay 0, sent once.
        /// </summary>
        public void DongleGetConfigure()
        {
            Send(RFMessage.Generate(RFMessage.StartBit.USBDongleSartBit,
                                    false, new ushort[1],
                                    RFMessage.Command.Dongle_Get_Configure,
                                    RFMessage.Reply.reply_serial,
                                    0,
                                    null),
                                    1);
        }

        /// <summary>
        /// The mesh variant of the dongle configuration request, using GconV1StartBit and
        /// reply_mesh.
        /// </summary>
        public void DongleGetConfigureNet(byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GconV1StartBit,
                                    false, 
                                    new ushort[1],
                                    RFMessage.Command.Dongle_Get_Configure,
                                    RFMessage.Reply.reply_mesh,
                                    replydelay,
                                    null),
                                    times);
        }


        // Gateway Receiver


        public void GWMACFind(int times)
        {
            // The reply delay is fixed at 1 here. The packet uses the gateway start bit, id 0 and
            // reply_udp.
            byte replyDelay = 1;
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit,
                                    false, new ushort[1],
                                    RFMessage.Command.GWLAN_Get_MACfind,
                                    RFMessage.Reply.reply_udp, 
                                    replyDelay,
                                    null), 
                                    times);
        }

        /// <summary>
        /// Gateway configuration request with id 0 and reply_serial.
        /// </summary>
        public void GWUSBGetConfigure(byte replydelay, int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit, 
                                    false, new ushort[1] { 0 },
                                    RFMessage.Command.GWUSB_Get_Configure,
                                    RFMessage.Reply.reply_serial, 
                                    replydelay, 
                                    null), 
                                    times);
        }

        /// <summary>
        /// Sends the same GWUSB_Get_Configure command as GWUSBGetConfigure, but with reply_udp and
        /// reply delay 0.
        /// </summary>
        public void GWUDPGetConfigure(int times)
        {
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit, 
                                    false, new ushort[1] { 0 },
                                    RFMessage.Command.GWUSB_Get_Configure,
                                    RFMessage.Reply.reply_udp, 
                                    0, 
                                    null), 
                                    times);
        }
        /// <summary>
        /// Builds the same 50-byte payload and sends the same GWUSB_Set_Configure command with
        /// reply_serial as the string-based GWUSBSetConfigure; only the debug label differs. It
        /// returns false without sending if the name encodes to more than 10 bytes or the group id
        /// is 0xffff, and otherwise returns true once the packet is handed to Send.
        /// </summary>
        public bool GWUDPSetConfigure(string Name, ushort groupIds,
                                        byte[] IPaddress, byte[] SubnetMask, byte[] Gateway, byte[] MACAddress,
                                        int PortNumber, byte[] MobileID,
                                        byte MasterSlave,
                                        byte replydelay,
                                        int times)
        {
            int Index = 0;
            byte[] data = new byte[50];
            byte[] NameBytes = ASCIIEncoding.Default.GetBytes(Name);

            if (NameBytes.Length > 10) return false;
            // A ushort is at most 0xffff, so this rejects exactly the value 0xffff.
            if (!(groupIds < 0xffff)) return false; // 2 BYTE 숫자 범위 초과

            for (int i = 0; i < data.Length; i++)
                data[i] = 0;

            for (int i = 0; i < NameBytes.Length; i++)
                data[i] = NameBytes[i];

            data[10] = (byte)(groupIds >> 8);
            data[11] = (byte)groupIds;


            // Layout from here: IP at 12-15, subnet mask at 16-19, gateway at 20-23, MAC at 24-29,
            // port at 30-32, mobile id at 33-44 and the master/slave byte at 45; bytes 46-49 stay
            // zero. Each array is copied with its own length, so none may be longer than its slot.
            Index += 12;
            Debug.WriteLine("");
            Debug.Write("ipaddress packet : ");
            for (int i = 0; i < IPaddress.Length; i++)
            {
                data[Index + i] = IPaddress[i];
                Debug.Write(data[Index + i]);
            }
            Debug.WriteLine("");
            Index += 4;

            for (int i = 0; i < SubnetMask.Length; i++)
                data[Index + i] = SubnetMask[i];
            Index += 4;

            for (int i = 0; i < Gateway.Length; i++)
                data[Index + i] = Gateway[i];

            Index += 4;

            for (int i = 0; i < MACAddress.Length; i++)
                data[Index + i] = MACAddress[i];

            Index += 6;

            // The port is written as three big-endian bytes holding its low 24 bits. For example,
            // 8080 = 0x001F90 gives 0x00, 0x1F, 0x90.
            data[Index++] = (byte)((PortNumber & 0xff0000) >> 16);
            data[Index++] = (byte)((PortNumber & 0x00ff00) >> 8);
            data[Index++] = (byte)((PortNumber & 0x0000ff));
            for (int i = 0; i < MobileID.Length; i++)
                data[Index + i] = MobileID[i];

            Index += 12;
            // Index is 45 here, so the master/slave byte is the last field written.
            data[Index] = MasterSlave;


            Debug.Write("GWUSBSetConfigure data = ");
            for (int i = 0; i < data.Length; i++)
                Debug.Write(data[i] + " ");

            Debug.WriteLine("");
            // The packet uses the gateway start bit and id 0, and Send repeats it times times.
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit,
                                  false, new ushort[1] { 0 },
                                    RFMessage.Command.GWUSB_Set_Configure, 
                                    RFMessage.Reply.reply_serial,
                                    replydelay,
                                    data),
                                    times);
            
            return true;
        }

        /// <summary>
        /// Builds the same 80-byte layout as GWUSBSetConfigure(Gateway) and sends it once with
        /// reply delay 0. The name is checked before the group id, and the company id only at the
        /// end. Any failed check returns false with nothing sent.
        /// </summary>
        public bool GWUDPSetConfigure(Gateway gateway)
        {
            int Index = 0;
            byte[] data = new byte[80];

            byte[] NameBytes = ASCIIEncoding.Default.GetBytes(gateway.Name);
            if (NameBytes.Length > 20) return false;

            for (int i = 0; i < NameBytes.Length; i++)
                data[Index + i] = NameBytes[i];

            Index += 20;

            // Runs after the name has been copied; a group id of 0xffff still returns false before
            // anything is sent.
            if (!(gateway.GroupId < 0xffff)) return false; // 2 BYTE 숫자 범위 초과

            data[Index] = (byte)(gateway.GroupId >> 8);
            data[Index + 1] = (byte)gateway.GroupId;
            Index += 2;

            for (int i = 0; i < 4; i++)
                data[Index + i] = gateway.IPAddressByte[i];
            Index += 4;

            for (int i = 0; i < 4; i++)
                data[Index + i] = gateway.SubnetMaskByte[i];
            Index += 4;

            for (int i = 0; i < 4; i++)
                data[Index + i] = gateway.GatewayIpByte[i];
            Index += 4;

            for (int i = 0; i < 6; i++)
                data[Index + i] = gateway.MacAddressByte[i];
            Index += 6;

            // Three-byte big-endian port at offsets 40-42, computed as in the string overload.
            data[Index] = (byte)((gateway.TCPPort & 0xff0000) >> 16);
            data[Index + 1] = (byte)((gateway.TCPPort & 0xff00) >> 8);
            data[Index + 2] = (byte)(gateway.TCPPort & 0xff);

            Index += 3;

            // Exactly 12 bytes are copied from MasterIpAddressByte into 43-54, so that array must
            // have at least 12 entries. The IP, mask, gateway and MAC copies above likewise read
            // exactly 4, 4, 4 and 6 entries.
            for (int i = 0; i < 12; i++)
                data[Index + i] = gateway.MasterIpAddressByte[i];

            Index += 12;
            data[Index] = 0;
            // Byte 55 is 1 for a master and 0 otherwise, followed by channel (56), pan id (57-58)
            // and tx power (59).
            if (gateway.IsMaster) data[Index] = 1;

            Index++;

            data[Index] = gateway.Channel;
            Index++;

            data[Index] = (byte)(gateway.PandId >> 8);
            data[Index + 1] = (byte)gateway.PandId;
            Index += 2;

            data[Index] = (byte)gateway.Txpower;
            Index++;

            byte[] CompanyIdBytes = ASCIIEncoding.Default.GetBytes(gateway.CompanyId);
            // The company id is checked only after all other fields are filled. An id over 20
            // encoded bytes returns false with nothing sent.
            if (CompanyIdBytes.Length > 20) return false;

            for (int i = 0; i < CompanyIdBytes.Length; i++)
                data[Index + i] = CompanyIdBytes[i];

            Index += 20;

            // The company id fills 60-79, which completes the 80 bytes. The packet is sent once.
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit,
                                    false, new ushort[1] { 0 },
                                    RFMessage.Command.GWUSB_Set_Configure,
                                    RFMessage.Reply.reply_serial,
                                    0,
                                    data),
                                    1);
            return true;
        }

        /// <summary>
        /// The single payload byte is SoundType * 5 + SoundNumber + 1, computed as an int and then
        /// cast to byte. For example, type 2 and number 3 give 14, and type 0 and number 0 give 1.
        /// A result over 255 keeps only its low byte.
        /// </summary>
        public void RouterFlashPosition(byte SoundType, byte SoundNumber, int times)
        {
            byte[] data = new byte[1];
            data[0] = (byte)((SoundType * 5 + SoundNumber) + 1);

            Send(RFMessage.FlashGenerate(RFMessage.FlashUploadCommand.FlashPositionRequire,
                                         data),
                                         times);
        }

        /// <summary>
        /// Passes the caller's bytes to FlashGenerate unchanged, as FlashData packets repeated
        /// times times.
        /// </summary>
        public void RouterFlashDataSend(byte[] data, int times)
        {
            Send(RFMessage.FlashGenerate(RFMessage.FlashUploadCommand.FlashData,
                                         data), 
                                         times);
        }

        /// <summary>
        /// Builds the 50-byte gateway configuration from separate values and returns false, with
        /// nothing sent, for a name over 10 encoded bytes or a group id of 0xffff. Byte layout:
        /// name 0-9, group id 10-11, then the network fields starting at 12.
        /// </summary>
        public bool GWUSBSetConfigure(string Name, ushort groupIds, 
                                        byte[] IPaddress, byte[] SubnetMask, byte[] Gateway, byte[] MACAddress, 
                                        int PortNumber,  byte[] MobileID,
                                        byte MasterSlave, 
                                        byte replydelay,
                                        int times)
        {
            int Index = 0;
            byte[] data = new byte[50];
            byte[] NameBytes = ASCIIEncoding.Default.GetBytes(Name);

            if (NameBytes.Length > 10) return false;
            if (!(groupIds < 0xffff)) return false; // 2 BYTE 숫자

            for (int i = 0; i < data.Length; i++)
                data[i] = 0;

            for (int i = 0; i < NameBytes.Length; i++)
                data[i] = NameBytes[i];

            data[10] = (byte)(groupIds >> 8);
            data[11] = (byte)groupIds;


            // The network fields start right after the group id. Each array is copied with its own
            // length, so IPaddress, SubnetMask and Gateway must each fit 4 bytes, MACAddress 6
            // bytes and MobileID 12 bytes.
            Index += 12;
            Debug.WriteLine("");
            Debug.Write("ipaddress packet : ");
            for (int i = 0; i < IPaddress.Length; i++)
            {
                data[Index + i] = IPaddress[i];
                Debug.Write(data[Index + i]);
            }
            Debug.WriteLine("");
            Index += 4;

            for (int i = 0; i < SubnetMask.Length; i++)
                data[Index + i] = SubnetMask[i];
            Index += 4;

            for (int i = 0; i < Gateway.Length; i++)
                data[Index + i] = Gateway[i];

            Index += 4;

            for (int i = 0; i < MACAddress.Length; i++)
                data[Index + i] = MACAddress[i];

            Index += 6;

            // Three-byte big-endian port; Index advances to 33, where the mobile id begins.
            data[Index++] = (byte)((PortNumber & 0xff0000) >> 16);
            data[Index++] = (byte)((PortNumber & 0x00ff00) >> 8);
            data[Index++] = (byte)((PortNumber & 0x0000ff));
            for (int i = 0; i < MobileID.Length; i++)
                data[Index + i] = MobileID[i];

            Index += 12;
            // Offset 45 holds the master/slave byte, and 46-49 remain zero.
            data[Index] = MasterSlave;


            Debug.Write("GWUSBSetConfigure packet = ");
            for (int i = 0; i < data.Length; i++)
                Debug.Write(data[i] + " ");

            Debug.WriteLine("");
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit,
                                    false, new ushort[1] { 0 },
                                    RFMessage.Command.GWUSB_Set_Configure, 
                                    RFMessage.Reply.reply_serial,
                                    replydelay,
                                    data),
                                    times);
            return true;
        }

        /// <summary>
        /// Builds an 80-byte gateway configuration from a Gateway object: name (0-19), group id
        /// (20-21), IP (22-25), mask (26-29), gateway IP (30-33), MAC (34-39), port (40-42), master
        /// IP (43-54), master flag (55), channel (56), pan id (57-58), tx power (59) and company id
        /// (60-79). Any failed length or range check returns false with nothing sent.
        /// </summary>
        public bool GWUSBSetConfigure(Gateway gateway)
        {
            int Index = 0;
            byte[] data = new byte[80];

            byte[] NameBytes = ASCIIEncoding.Default.GetBytes(gateway.Name);
            if (NameBytes.Length > 20) return false;

            for (int i = 0; i < NameBytes.Length; i++)
                data[Index + i] = NameBytes[i];

            Index += 20;

            // The group id is checked only after the name has been copied, but a failure still
            // returns before anything is sent.
            if (!(gateway.GroupId < 0xffff)) return false; // 2 BYTE 숫자 범위 초과

            data[Index] = (byte)(gateway.GroupId >> 8);
            data[Index + 1] = (byte)gateway.GroupId;
            Index += 2;

            for (int i = 0; i < 4; i++)
                data[Index + i] = gateway.IPAddressByte[i];
            Index += 4;

            for (int i = 0; i < 4; i++)
                data[Index + i] = gateway.SubnetMaskByte[i];
            Index += 4;

            for (int i = 0; i < 4; i++)
                data[Index + i] = gateway.GatewayIpByte[i];
            Index += 4;

            for (int i = 0; i < 6; i++)
                data[Index + i] = gateway.MacAddressByte[i];
            Index += 6;

            data[Index] = (byte)((gateway.TCPPort & 0xff0000) >> 16);
            data[Index + 1] = (byte)((gateway.TCPPort & 0xff00) >> 8);
            data[Index + 2] = (byte)(gateway.TCPPort & 0xff);

            Index += 3;

            for (int i = 0; i < 12; i++)
                data[Index + i] = gateway.MasterIpAddressByte[i];

            Index += 12;
            data[Index] = 0;
            if (gateway.IsMaster) data[Index] = 1;

            Index++;

            data[Index] = gateway.Channel;
            Index++;

            data[Index] = (byte)(gateway.PandId >> 8);
            data[Index + 1] = (byte)gateway.PandId;
            Index += 2;

            data[Index] = (byte)gateway.Txpower;
            Index++;

            // The company id is encoded and checked last. An id over 20 bytes returns false after
            // all other fields are filled, and nothing is sent.
            byte[] CompanyIdBytes = ASCIIEncoding.Default.GetBytes(gateway.CompanyId);
            if (CompanyIdBytes.Length > 20) return false;

            for (int i = 0; i < CompanyIdBytes.Length; i++)
                data[Index + i] = CompanyIdBytes[i];

            Index += 20;

            // Sent once with reply delay 0, over whichever transport ConnectionStatus selects.
            Send(RFMessage.Generate(RFMessage.StartBit.GatewayStartBit,
                                    false, new ushort[1] { 0 },
                                     RFMessage.Command.GWUSB_Set_Configure,
                                     RFMessage.Reply.reply_serial,
                                     0,
                                     data),
                                     1);
            return true;
        }

        /// <summary>
        /// Payload is name (0-19), group id (20-21), channel (22), pan id (23-24), tx power (25).
        /// </summary>
        public bool DongleSetConfigure(string name, ushort newGroupId, ushort panId, byte channel, int txpower, byte replydelay, int times)
        {
            int Index = 0;
            byte[] data = new byte[26];
            byte[] NameBytes = ASCIIEncoding.Default.GetBytes(name);

            if (NameBytes.Length > 20) return false;
            // Rejects only 0xffff, the largest ushort. A name over 20 encoded bytes is rejected
            // before it.
            if (!(newGroupId < 0xffff)) return false; // 2 BYTE 숫자

            for (int i = 0; i < data.Length; i++)
                data[Index + i] = 0;

            for (int i = 0; i < NameBytes.Length; i++)
                data[Index + i] = NameBytes[i];

            Index += 20;
            data[Index++] = (byte)(newGroupId >> 8);
            data[Index++] = (byte)newGroupId;
           
            data[Index++] = channel;
            data[Index++] = (byte)(panId >> 8);
            data[Index++] = (byte)panId;
            // The tx power byte is the int's low 8 bits. After this write Index is 26, the length
            // of the array.
            data[Index++] = (byte)txpower;

            Send(RFMessage.Generate(RFMessage.StartBit.USBDongleSartBit,
                                    false, new ushort[1] { 0},
                                    RFMessage.Command.Dongle_Set_Configure, 
                                    RFMessage.Reply.reply_serial,
                                    replydelay, 
                                    data),
                                    times);
            return true;
        }

        /// <summary>
        /// Same 26-byte layout as the other DongleSetConfigure overload, filled from a USBDongle.
        /// It is sent once with reply delay 0 and returns false, with nothing sent, on an oversized
        /// name or a group id of 0xffff.
        /// </summary>
        public bool DongleSetConfigure(USBDongle usbDongle)
        {
            int Index = 0;
            byte[] data = new byte[26];
            byte[] NameBytes = ASCIIEncoding.Default.GetBytes(usbDongle.Name);

            if (NameBytes.Length > 20) return false;
            if (!(usbDongle.GroupId < 0xffff)) return false; // 2 BYTE 숫자 범위 초과

            for (int i = 0; i < data.Length; i++)
                data[Index + i] = 0;

            for (int i = 0; i < NameBytes.Length; i++)
                data[Index + i] = NameBytes[i];

            Index += 20;
            data[Index] = (byte)(usbDongle.GroupId >> 8);
            data[Index + 1] = (byte)(usbDongle.GroupId);
            Index += 2;

            data[Index] = usbDongle.Channel;
            Index++;

            data[Index] = (byte)(usbDongle.PandId >> 8);
            data[Index + 1] = (byte)(usbDongle.PandId);
            Index += 2;

            // Only the low 8 bits of Txpower are sent.
            data[Index] = (byte)(usbDongle.Txpower);
            Index++;


            // The dongle start bit and id 0 match the other DongleSetConfigure overload.
            Send( RFMessage.Generate(RFMessage.StartBit.USBDongleSartBit,
                                    false, new ushort[1] { 0 },
                                    RFMessage.Command.Dongle_Set_Configure, 
                                    RFMessage.Reply.reply_serial,
                                    0,
                                    data), 
                                    1);
            return true;

        }
        /// <summary>
        /// Sends the packet once at once, then on serial and LAN links resends it every 500 ms
        /// until it has gone out times times. For times = 3 the sends fall at about 0, 500 and 1000
        /// ms, and the tick at 1500 ms stops the timer. A times of 0 or 1 still sends once. The
        /// method returns before resends finish, and timer ticks run on thread-pool threads.
        /// </summary>
        private void Send(byte[] packet, int times)
        {
            // The lambdas below capture this local, so each call keeps its own count and timer.
            // Calls made close together interleave their resends.
            int count = 1;

            switch (ConnectionStatus)
            {
                // With no connection, only a console message is written and nothing is sent.
                case ConnType.DISCONNECTED:
                    Console.WriteLine("[ERROR] You have to connect first");
                    break;
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                case ConnType.ROUTER_FOR_SETTING:
                case ConnType.ROUTER_FOR_FLASH_UPLOAD:
                    // The first send happens on the calling thread; count then starts at 1, so the
                    // timer sends only the remaining times - 1 copies.
                    count = 0;
                    serialComm.Send(packet);

                    count++;

                    System.Timers.Timer timer = new System.Timers.Timer();
                    timer.Interval = 500;
                    // Each tick either sends the next copy or, once count reaches times, stops and
                    // disposes the timer. The final tick therefore sends nothing.
                    timer.Elapsed += ((sender, e) =>
                    {
                        if (count >= times)
                        {
                            timer.Stop();
                            timer.Dispose();
                            timer.Close();
                        }
                        else
                        {
                            serialComm.Send(packet);
                            count++;
                        }
                    });

                    timer.Start();
                    break;
                case ConnType.GATEWAY_LAN:
                    // If the socket reports closed, nothing is sent and no timer is started.
                    if (socketIOComm.IsOpen())
                    {
                        count = 0;
                        // The LAN link carries the packet as a hex string from
                        // RFMessage.ByteToHexString, together with TargetGroupId.
                        socketIOComm.Send(TargetGroupId, RFMessage.ByteToHexString(packet));
                        count++;

                        System.Timers.Timer timer0 = new System.Timers.Timer();
                        timer0.Interval = 500;
                        timer0.Elapsed += ((sender, e) =>
                        {
                            if (count >= times)
                            {
                                timer0.Stop();
                                timer0.Dispose();
                                timer0.Close();
                            }
                            else
                            {
                                socketIOComm.Send(TargetGroupId, RFMessage.ByteToHexString(packet));
                                count++;
                            }
                        });

                        timer0.Start();
                    }

                    break;
                case ConnType.GATEWAY_UDP:
                    // UDP sends exactly once and ignores times. Nothing is sent if the singleton
                    // reports closed.
                    if (UDPComm.Instance.IsOpen())
                    {
                        UDPComm.Instance.UDPSend(packet, packet.Length);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Fetches a gateway's configuration through HTTPComm from the given address and port. It
        /// is static and does not depend on this instance's connection.
        /// </summary>
        public static Gateway GetGatewayConfig(string ipAddress, int portNumber)
        {
            return HTTPComm.GetGatewayConfig(ipAddress, portNumber);
        }

        /// <summary>
        /// Sends a gateway configuration through HTTPComm and returns what HTTPComm returns. It is
        /// static and independent of the current connection.
        /// </summary>
        public static Gateway SetGatewayConfig(string ipAddress, int portNumber, Gateway gateway)
        {
            return HTTPComm.SetGatewayConfig(ipAddress, portNumber, gateway);
        }

        /// <summary>
        /// Acts only on an open GATEWAY_LAN link. The serial types and DISCONNECTED write a console
        /// message, while ROUTER_FOR_FLASH_UPLOAD and GATEWAY_UDP fall to the default case and do
        /// nothing.
        /// </summary>
        public void SetGatewayMaster(string MasterIp)
        {
            switch (ConnectionStatus)
            {
                case ConnType.DISCONNECTED:
                    Console.WriteLine("[ERROR] You have to connect first");
                    break;
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                case ConnType.ROUTER_FOR_SETTING:
                    Console.WriteLine("[ERROR] Connection Type MUST be GATEWAY_LAN...");
                    break;
                case ConnType.GATEWAY_LAN:
                    // A LAN link whose socket reports closed is skipped without a message.
                    if (socketIOComm.IsOpen())
                    {
                        socketIOComm.Set_Master(MasterIp);
                    }
                    break;
                default:
                    break;
            } // switch
        }


        /// <summary>
        /// Forwards the alarm settings to the socket transport, under the same connection-type
        /// rules as SetGatewayMaster.
        /// </summary>
        public void SetMobileAlarm(bool value,
                                    string id, string pw,
                                    bool redAlarm, bool yellowAlarm, bool greenAlarm,
                                    bool blueAlarm, bool whiteAlarm, bool soundAlarm)
        {
            switch (ConnectionStatus)
            {
                case ConnType.DISCONNECTED:
                    Console.WriteLine("[ERROR] You have to connect first");
                    break;
                case ConnType.USB_DONGLE:
                case ConnType.GATEWAY_COM:
                case ConnType.ROUTER_FOR_SETTING:
                    Console.WriteLine("[ERROR] Connection Type MUST be GATEWAY_LAN...");
                    break;
                case ConnType.GATEWAY_LAN:
                    // As in SetGatewayMaster, a closed socket makes the call do nothing, with no
                    // message.
                    if (socketIOComm.IsOpen())
                    {
                        socketIOComm.Set_MobileAlarm(value, id, pw, redAlarm, yellowAlarm, greenAlarm, blueAlarm, whiteAlarm, soundAlarm);
                    }
                    break;
                default:
                    break;
            } // switch
        }
    }
}
