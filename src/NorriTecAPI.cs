/*
 * Static front end that opens serial dongle, serial gateway and LAN gateway links, learns their
 * controllers and routers from replies, sends LED and sound commands, and polls router status on a
 * timer. Each connect registers ReceivedMessage on the link and sends a configure request. The
 * reply fills controllerList and sets the link's group id, which control commands and scans match
 * against routerGroupIdList. Status and scan replies build routerGroupIdList, routerInfoList,
 * routerStatusList and each controller's scan list. Control commands repeat on timers and pause
 * scanning for a while. Settings live in one LiteDB record that is read on demand.
 */
using LiteDB;
using PrilaDex.NorriTecCommPacketConfig;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Net;
using Timer = System.Timers.Timer;

namespace PrilaDex
{
    /// <summary>
    /// All members are static, so one set of tables serves every caller in the process, and the
    /// tables are reached from caller threads, timer callbacks and receive callbacks alike.
    /// </summary>
    public static class NorriTecAPI
    {
        // internal list
        private readonly static List<NorriTecComm> commList = new List<NorriTecComm>();
        /// <summary>
        /// Keys are "U:" plus the port name for dongles, and "G:" plus the port name or IP address
        /// for gateways. Values are USBDongleInfo or GatewayInfo, and each use checks the exact
        /// type before casting. Connect methods store a placeholder that the configure reply later
        /// replaces, so a key holds one or the other depending on whether that reply has arrived.
        /// </summary>
        private readonly static Dictionary<string, object> controllerList = new Dictionary<string, object>();
        /// <summary>
        /// Last known LED and sound state per router node id, merged by UpdateRouterStatus and read
        /// by GetStatusRouter.
        /// </summary>
        private readonly static Dictionary<ushort, RouterStatus> routerStatusList = new Dictionary<ushort, RouterStatus>();
        /// <summary>
        /// Last known configuration per node id. Fields that a reply leaves at zero, empty or
        /// UNKNOWN keep their stored value (see UpdateRouterInfo).
        /// </summary>
        private readonly static Dictionary<ushort, RouterInfo> routerInfoList = new Dictionary<ushort, RouterInfo>();
        /// <summary>
        /// Node id to group id for every known router, filled by status and scan replies or by
        /// AddRouterListManually. Control commands use it to pick the link for each node, and the
        /// non-GROUP scan cycles through its keys.
        /// </summary>
        private readonly static Dictionary<ushort, ushort> routerGroupIdList = new Dictionary<ushort, ushort>();
        /// <summary>
        /// MAC address to IP address, taken from GWLAN_Get_MACfind replies; a repeated MAC replaces
        /// its IP. FindMacGateways returns this very dictionary.
        /// </summary>
        private readonly static Dictionary<string, string> macIpList = new Dictionary<string, string>();
        /// <summary>
        /// While true, ReceivedMessage drops Reply_Router_Status_Path and
        /// Router_Get_Status_Path_Scan replies. IgnoreGetRouterStatusTemporary sets it, and its
        /// timer clears it.
        /// </summary>
        private static bool routerStatusIgnore = false;
        /// <summary>
        /// Created unconnected. It is opened lazily by ConnectUDPComm, and the LAN connect path
        /// uses it to ask gateways for their configuration.
        /// </summary>
        private static NorriTecComm udpComm = new NorriTecComm(null);
        /// <summary>
        /// Mobile alarm settings last given to SetInfoMobile; null until then.
        /// </summary>
        private static MobileInfo? mobileInfo = null;

        /// <summary>
        /// Serial speed used for both the dongle link and the serial gateway link.
        /// </summary>
        private const int BAUDRATE = 115200;
        /// <summary>
        /// Null while scanning is off. ScanTimerStart and ScanTimerStop dispose the old timer
        /// before replacing or clearing it.
        /// </summary>
        private static Timer scanTimer = null;
        /// <summary>
        /// Single subscriber, raised by UpdateRouterStatus only when a node first appears or one of
        /// its reported fields changes.
        /// </summary>
        private static RouterStatusEventHandler routerStatusEventHandler;

        /// <summary>
        /// Repeat timers and counters for ControlRoutersLED and ControlRoutersSound. Each new
        /// command of a kind replaces the timer of the previous one.
        /// </summary>
        private static Timer sendControlLEDTimer;
        private static Timer sendControlSoundTimer;
        private static int sendControlLEDCount = 0;
        private static int sendControlSoundCount = 0;

        /// <summary>
        /// Position of the next router in the key-sorted routerGroupIdList for the non-GROUP scan.
        /// It is kept between ticks and wraps to 0.
        /// </summary>
        private static int scanIndex = 0;
        /// <summary>
        /// One-shot timers: the first clears routerStatusIgnore and the second restarts scanning.
        /// Each new pause disposes the pending timer, so the latest call decides when the pause
        /// ends.
        /// </summary>
        private static Timer timerIgnoreRouterStatus = null;
        private static Timer timerRestartScan = null;

        /// <summary>
        /// LiteDB file that holds the single settings record. It is a relative name, and every DB*
        /// method opens and closes it.
        /// </summary>
        private static string DBFILE = "routers.db";

        #region USB Dongle
        /// <summary>
        /// Disconnects each link that is not already down, then empties commList and
        /// controllerList. Router tables, udpComm and the scan, repeat and pause timers are left
        /// untouched.
        /// </summary>
        public static void DisconnectAndClearAllConnection()
        {
            foreach (NorriTecComm comm in commList)
            {
                if (comm == null)
                    continue;
                if (comm.ConnectionStatus != ConnType.DISCONNECTED)
                    comm.Disconnect();
            }
            commList.Clear();
            controllerList.Clear();

        }

        /// <summary>
        /// Opens or reopens a serial dongle link. A link already using the same address, of any
        /// kind, is disconnected and reconnected as a dongle instead of being duplicated. On
        /// success a blank USBDongleInfo is stored under "U:" plus the port until the
        /// Dongle_Get_Configure reply replaces it, and scanning restarts. Returns false if Connect
        /// fails; in the reconnect case the comm has then already been taken out of commList.
        /// </summary>
        public static bool ConnectUSBDongle(string portName)
        {
            //set default TTL time
            DBGetTTL();

            // Only ConnectAddress is compared, so a gateway link on the same port name also
            // matches.
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName));
            if (comm == null)
            {
                NorriTecComm commNew = new NorriTecComm(null);
                if (commNew.Connect(ConnType.USB_DONGLE, portName, BAUDRATE))
                {
                    // Registered before DongleGetConfigure is sent so that the reply is handled by
                    // ReceivedMessage.
                    commNew.RegistReceivedDelegate(ReceivedMessage);
                    commList.Add(commNew);

                    // Any older entry for this port is dropped first because Dictionary.Add throws
                    // on a duplicate key.
                    if(controllerList.ContainsKey("U:"+portName))
                    {
                        controllerList.Remove("U:" + portName);
                    }
                    controllerList.Add("U:" + portName, new USBDongleInfo());

                    // ReceivedMessage stores the real settings from the reply and sets the group
                    // id on this comm. Control commands and GROUP scans match on that group id.
                    commNew.DongleGetConfigure();
                    ScanTimerStart();
                    return true;
                }
                return false;
            }
            else
            {
                // The comm is removed before reconnecting and added back only on success, so a
                // failed reconnect leaves the port out of commList. The receive delegate is not
                // registered again on this path.
                commList.Remove(comm);
                comm.Disconnect();
                if (comm.Connect(ConnType.USB_DONGLE, portName, BAUDRATE))
                {
                    // Here the request is sent before the comm is back in commList.
                    // ReceivedMessage handles dongle replies through its comm argument and does
                    // not look the link up in commList.
                    comm.DongleGetConfigure();
                    commList.Add(comm);
                    if (controllerList.ContainsKey("U:" + portName))
                    {
                        controllerList.Remove("U:" + portName);
                    }
                    controllerList.Add("U:" + portName, new USBDongleInfo());

                    ScanTimerStart();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only a link currently in dongle state is closed, but the "U:" entry is removed either
        /// way. Scanning is stopped and restarted only if any link remains, and ScanTimerStart
        /// itself does nothing while the interval is 0.
        /// </summary>
        public static void DisconnectUSBDongle(string portName)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName) && x.ConnectionStatus == ConnType.USB_DONGLE);
            if (comm != null)
            {
                comm.Disconnect();
                commList.Remove(comm);
            }
            if (controllerList.ContainsKey("U:" + portName))
            {
                controllerList.Remove("U:" + portName);
            }
            ScanTimerStop();
            if(commList.Count>0)
                ScanTimerStart();
        }

        /// <summary>
        /// True only when a link with this address exists and is currently in dongle state.
        /// </summary>
        public static bool GetConnectStatusUSBDongle(string portName)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName));
            if (comm != null && comm.ConnectionStatus == ConnType.USB_DONGLE)
                return true;
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool task and re-reads the dongle's settings instead of returning the
        /// cached entry. The cached USBDongleInfo is removed, so the loop waits for a fresh reply
        /// stored by ReceivedMessage. At most two requests go out, one second apart: sendCnt 0 and
        /// 1 send, and sendCnt 2 breaks, so the wait is about two seconds. If there is no link, the
        /// link drops or no reply comes, the result is a USBDongleInfo with an empty portName.
        /// </summary>
        public static Task<USBDongleInfo> GetInfoUSBDongle(string portName)
        {
            Func<USBDongleInfo> getInfo = () =>
            {
                var disconnectedInfo = new USBDongleInfo
                {
                    portName = ""
                };
                int sendCnt = 0;
                NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName));

                if (comm == null)
                {
                    return disconnectedInfo;
                }

                Object val;
                // Because the entry is removed here, a port that never replies ends up with no
                // "U:" entry, and GetConnectedControllerList leaves it out.
                if (controllerList.TryGetValue("U:" + comm.ConnectAddress, out val) && val.GetType().Equals(typeof(USBDongleInfo)))
                {
                    controllerList.Remove("U:" + comm.ConnectAddress);
                }
                while (!controllerList.TryGetValue("U:" + portName, out val) || !val.GetType().Equals(typeof(USBDongleInfo)))
                {
                    // A link that goes down while waiting ends the wait at once.
                    if (comm == null || comm.ConnectionStatus == ConnType.DISCONNECTED)
                    {
                        return disconnectedInfo;
                    }
                    if (sendCnt++ >= 2)
                    {
                        break;
                    }

                    comm.DongleGetConfigure();
                    Thread.Sleep(1000);
                }

                // After a break, val is null when the key is still missing, and an object of
                // another type gives the same empty result.
                if (val != null && val.GetType().Equals(typeof(USBDongleInfo)))
                    return (USBDongleInfo)val;
                else
                    return disconnectedInfo;
            };

            Task<USBDongleInfo> task = new Task<USBDongleInfo>(getInfo);
            task.Start();
            return task;
        }
        #endregion

        #region Gateway Serial
        /// <summary>
        /// Same flow as ConnectUSBDongle, for a gateway on a serial port. The key is "G:" plus the
        /// port name with a placeholder GatewayInfo, and GWUSBGetConfigure(0, 1) is the request
        /// whose GWUSB_Get_Configure reply fills in the settings and the group id.
        /// </summary>
        public static bool ConnectGatewayUSB(string portName)
        {
            //set default TTL time
            DBGetTTL();

            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName));
            if (comm == null)
            {
                NorriTecComm commNew = new NorriTecComm(null);
                if (commNew.Connect(ConnType.GATEWAY_COM, portName, BAUDRATE))
                {
                    commNew.RegistReceivedDelegate(ReceivedMessage);
                    commList.Add(commNew);

                    if (controllerList.ContainsKey("G:" + portName))
                    {
                        controllerList.Remove("G:" + portName);
                    }
                    controllerList.Add("G:" + portName, new GatewayInfo());

                    commNew.GWUSBGetConfigure(0, 1);
                    ScanTimerStart();
                    return true;
                }
                return false;
            }
            else
            {
                commList.Remove(comm);
                comm.Disconnect();
                if (comm.Connect(ConnType.GATEWAY_COM, portName, BAUDRATE))
                {
                    comm.GWUSBGetConfigure(0, 1);
                    commList.Add(comm);
                    if (controllerList.ContainsKey("G:" + portName))
                    {
                        controllerList.Remove("G:" + portName);
                    }
                    controllerList.Add("G:" + portName, new GatewayInfo());

                    ScanTimerStart();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Mirrors DisconnectUSBDongle for serial gateways and closes only a link in GATEWAY_COM
        /// state.
        /// </summary>
        public static void DisconnectGatewayUSB(string portName)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName) && x.ConnectionStatus == ConnType.GATEWAY_COM);
            if (comm != null)
            {
                comm.Disconnect();
                commList.Remove(comm);
            }
            if (controllerList.ContainsKey("G:" + portName))
            {
                controllerList.Remove("G:" + portName);
            }
            ScanTimerStop();
            if (commList.Count > 0)
                ScanTimerStart();
        }

        /// <summary>
        /// As GetConnectStatusUSBDongle, but true only for a link in GATEWAY_COM state.
        /// </summary>
        public static bool GetConnectStatusGatewayUSB(string portName)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName));
            if (comm != null && comm.ConnectionStatus == ConnType.GATEWAY_COM)
                return true;
            return false;
        }

        /// <summary>
        /// Same polling as GetInfoUSBDongle: GWUSBGetConfigure(0, 1) is sent at most twice, one
        /// second apart. If no reply comes, the result is a GatewayInfo with an empty ipAddress.
        /// </summary>
        public static Task<GatewayInfo> GetInfoGatewayUSB(string portName)
        {
            Func<GatewayInfo> getInfo = () =>
            {
                var disconnectedAddress = new GatewayInfo { ipAddress = "" };
                int sendCnt = 0;
                NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(portName));

                if (comm == null)
                {
                    return disconnectedAddress;
                }

                Object val;
                if (controllerList.TryGetValue("G:" + comm.ConnectAddress, out val) && val.GetType().Equals(typeof(GatewayInfo)))
                {
                    controllerList.Remove("G:" + comm.ConnectAddress);
                }
                // The loop ends on any "G:" entry for the port, whatever its type; the type is
                // checked only after the loop.
                while (!controllerList.TryGetValue("G:" + portName, out val))
                {
                    if (comm == null || comm.ConnectionStatus == ConnType.DISCONNECTED)
                    {
                        return disconnectedAddress;
                    }
                    if (sendCnt++ >= 2)
                    {
                        break;
                    }
                    comm.GWUSBGetConfigure(0, 1);
                    Thread.Sleep(1000);
                }

                if (val != null && val.GetType().Equals(typeof(GatewayInfo)))
                    return (GatewayInfo)val;
                else
                    return disconnectedAddress;
            };

            Task<GatewayInfo> task = new Task<GatewayInfo>(getInfo);
            task.Start();
            return task;
        }
        #endregion

        #region Gateway Ethernet
        /// <summary>
        /// Opens or reopens a LAN link to the gateway at this IP and port, with the same
        /// replace-on-reconnect rule as the serial connects. Its settings are not requested over
        /// this link. The UDP comm sends GWUDPGetConfigure(2), and the UDP branch of
        /// ReceivedMessage matches the reply to this link by IP to set its group id and store the
        /// GatewayInfo.
        /// </summary>
        public static bool ConnectGatewayLAN(string ipAddress, int portNumber)
        {
            //set default TTL time
            DBGetTTL();
            // The shared UDP comm is opened first, because the configure request below goes out on
            // it.
            ConnectUDPComm();

            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(ipAddress));
            if (comm == null)
            {
                NorriTecComm commNew = new NorriTecComm(null);
                // The mobile settings go to the gateway each time its link comes up.
                commNew.SetGatewayLanConnectionDelegate((connection, address) => SendMobileInfoToGateway(address));
                if (commNew.Connect(ConnType.GATEWAY_LAN, ipAddress, portNumber))
                {
                    commNew.RegistReceivedDelegate(ReceivedMessage);
                    commList.Add(commNew);

                    if (controllerList.ContainsKey("G:" + ipAddress))
                    {
                        controllerList.Remove("G:" + ipAddress);
                    }
                    // Until the reply arrives the placeholder holds only the IP, so
                    // GetConnectedControllerList reports this gateway with default group, name and
                    // radio values.
                    var gatewayInfo = new GatewayInfo
                    {
                        ipAddress = ipAddress
                    };
                    controllerList.Add("G:" + ipAddress, gatewayInfo);

                    // Sent on the shared UDP comm, not on the new connection.
                    udpComm.GWUDPGetConfigure(2);
                    ScanTimerStart();
                    return true;
                }
                return false;
            }
            else
            {
                // On the reconnect path neither the LAN connection delegate nor ReceivedMessage is
                // registered again.
                commList.Remove(comm);
                comm.Disconnect();
                if (comm.Connect(ConnType.GATEWAY_LAN, ipAddress, portNumber))
                {
                    commList.Add(comm);
                    if (controllerList.ContainsKey("G:" + ipAddress))
                    {
                        controllerList.Remove("G:" + ipAddress);
                    }
                    var gatewayInfo = new GatewayInfo
                    {
                        ipAddress = ipAddress
                    };
                    controllerList.Add("G:" + ipAddress, gatewayInfo);

                    udpComm.GWUDPGetConfigure(2);
                    ScanTimerStart();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Mirrors the other disconnects for links in GATEWAY_LAN state; udpComm stays open.
        /// </summary>
        public static void DisconnectGatewayLAN(string ipAddress)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(ipAddress) && x.ConnectionStatus == ConnType.GATEWAY_LAN);
            if (comm != null)
            {
                comm.Disconnect();
                commList.Remove(comm);
            }
            if (controllerList.ContainsKey("G:" + ipAddress))
            {
                controllerList.Remove("G:" + ipAddress);
            }
            ScanTimerStop();
            if (commList.Count > 0)
                ScanTimerStart();
        }

        public static bool GetConnectStatusGatewayLAN(string ipAddress)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(ipAddress));
            if (comm != null && comm.ConnectionStatus == ConnType.GATEWAY_LAN)
                return true;
            return false;
        }

        /// <summary>
        /// Asks gateways over UDP and waits for a "G:" entry for this IP. Any cached entry is
        /// removed first. GWUDPGetConfigure(1) is then sent up to three times, 700 ms apart:
        /// sendCnt 0, 1 and 2 send, and 3 breaks. ReceivedMessage stores a UDP reply only when a
        /// LAN link to the same IP is in commList. Without such a link the result is a GatewayInfo
        /// with an empty ipAddress.
        /// </summary>
        public static Task<GatewayInfo> GetInfoGatewayLAN(string ipAddress)
        {

            Func<GatewayInfo> getInfo = () =>
            {
                var disconnectedAddress = new GatewayInfo { ipAddress = "" };
                int sendCnt = 0;

                // Opens the UDP comm on first use, so this method also works before any LAN
                // connect.
                ConnectUDPComm();
                Object val;
                if (controllerList.TryGetValue("G:" + ipAddress, out val) && val.GetType().Equals(typeof(GatewayInfo)))
                {
                    controllerList.Remove("G:" + ipAddress);
                }
                while (!controllerList.TryGetValue("G:" + ipAddress, out val))
                {
                    // If the UDP link could not be opened, the method gives up without sending
                    // anything.
                    if (udpComm == null || udpComm.ConnectionStatus == ConnType.DISCONNECTED)
                    {
                        return disconnectedAddress;
                    }
                    if (sendCnt++ >= 3)
                    {
                        break;
                    }
                    udpComm.GWUDPGetConfigure(1);
                    Thread.Sleep(700);
                }

                if (val != null && val.GetType().Equals(typeof(GatewayInfo)))
                    return (GatewayInfo)val;
                else
                    return disconnectedAddress;
            };

            Task<GatewayInfo> task = new Task<GatewayInfo>(getInfo);
            task.Start();
            return task;
        }

        /// <summary>
        /// Lazy UDP connect, shared by ConnectGatewayLAN, GetInfoGatewayLAN and FindMacGateways.
        /// The receive delegate is registered only when this connect succeeds.
        /// </summary>
        private static void ConnectUDPComm()
        {
            // Only a disconnected comm is connected, so repeated calls do nothing once the link is
            // up. A failed connect is tried again on the next call.
            if (udpComm.ConnectionStatus == ConnType.DISCONNECTED)
            {
                if (udpComm.Connect(ConnType.GATEWAY_UDP, null, 0))
                {
                    udpComm.RegistReceivedDelegate(ReceivedMessage);
                }
            }
        }

        /// <summary>
        /// Sends GWMACFind(1) on the UDP comm up to three times, 700 ms apart, until at least one
        /// GWLAN_Get_MACfind reply has filled macIpList. Once the list holds any entry, later calls
        /// send nothing and return at once with the entries gathered so far. The result is
        /// macIpList itself, which ReceivedMessage keeps changing as replies arrive. The empty
        /// local list is returned only when the UDP link is down.
        /// </summary>
        public static Task<Dictionary<string,string>> FindMacGateways()
        {
            Func<Dictionary<string , string>> find = () =>
            {
                Dictionary<string, string> list = new Dictionary<string, string>();
                int sendCnt = 0;

                ConnectUDPComm();
                while (macIpList.Count==0)
                {
                    if (udpComm == null || udpComm.ConnectionStatus == ConnType.DISCONNECTED)
                    {
                        return list;
                    }
                    if (sendCnt++ >= 3)
                    {
                        break;
                    }
                    // Replies are handled in ReceivedMessage, which adds them to macIpList and so
                    // ends this loop on the next check.
                    udpComm.GWMACFind(1);
                    Thread.Sleep(700);
                }

                return macIpList;
            };

            Task<Dictionary<string, string>> task = new Task<Dictionary<string, string>>(find);
            task.Start();
            return task;
        }
        #endregion

        #region Mobile
        /// <summary>
        /// Builds a MobileInfo from the arguments and hands it on to SetInfoMobile(MobileInfo).
        /// </summary>
        public static void SetInfoMobile(string newMobileId, string newMobilePassword, 
            bool newMobileAlarmEnable, bool mobileAlarmRed, bool mobileAlarmOrange, 
            bool mobileAlarmGreen, bool mobileAlarmBlue, bool mobileAlarmWhite, bool mobileAlarmSound)
        {
            SetInfoMobile(new MobileInfo
            {
                MobileId = newMobileId,
                MobilePassword = newMobilePassword,
                MobileAlarmEnable = newMobileAlarmEnable,
                MobileAlarmRed = mobileAlarmRed,
                MobileAlarmOrange = mobileAlarmOrange,
                MobileAlarmGreen = mobileAlarmGreen,
                MobileAlarmBlue = mobileAlarmBlue,
                MobileAlarmWhite = mobileAlarmWhite,
                MobileAlarmSound = mobileAlarmSound
            });
        }

        /// <summary>
        /// Keeps the info and sends it to every connected LAN gateway.
        /// </summary>
        public static void SetInfoMobile(MobileInfo newMobileInfo)
        {
            // Stored first, so a LAN link that comes up later also receives it through the
            // delegate set in ConnectGatewayLAN.
            mobileInfo = newMobileInfo;
            foreach (NorriTecComm comm in commList.FindAll(x => x.ConnectionStatus == ConnType.GATEWAY_LAN))
                SendMobileInfoToGateway(comm.ConnectAddress);
        }

        /// <summary>
        /// Returns the info last set, or an empty MobileInfo before any was set.
        /// </summary>
        public static MobileInfo GetInfoMobile()
        {
            return mobileInfo.GetValueOrDefault();
        }

        /// <summary>
        /// Sends the kept info to the LAN gateway with this address. Nothing is sent before
        /// SetInfoMobile, nor to a gateway whose link is not up.
        /// </summary>
        private static void SendMobileInfoToGateway(string ipAddress)
        {
            NorriTecComm comm = commList.Find(x => x.ConnectAddress.Equals(ipAddress) && x.ConnectionStatus == ConnType.GATEWAY_LAN);
            if (comm == null || mobileInfo == null)
                return;
            MobileInfo info = mobileInfo.Value;
            comm.SetMobileAlarm(info.MobileAlarmEnable, info.MobileId, info.MobilePassword, info.MobileAlarmRed,
                info.MobileAlarmOrange, info.MobileAlarmGreen, info.MobileAlarmBlue, info.MobileAlarmWhite, info.MobileAlarmSound);
        }
        #endregion

        #region RouterControl
        /// <summary>
        /// Groups the requested nodes by the group id recorded in routerGroupIdList, then sends one
        /// LedControl for each link whose group matches, carrying that group's nodes. Example:
        /// nodes [10, 11, 20], with 10 and 11 in group 1 and 20 in group 2, give {1: [10, 11], 2:
        /// [20]}, so a group-1 link gets one command for 10 and 11. Nodes missing from
        /// routerGroupIdList are skipped, and two links with the same group both send. Returns true
        /// if any command went out.
        /// </summary>
        private static bool _controlRouterLED(UInt16[] nodeIds, LEDState red, LEDState orange, LEDState green,
            LEDState blue, LEDState white)
        {
            // Scanning stops now and restarts 10 s after the latest pause.
            IgnoreScanTemporary(10000);
            bool sentAtleastOnce = false;
            Dictionary<ushort, List<UInt16>> groups = new Dictionary<UInt16, List<UInt16>>();
            foreach(UInt16 nid in nodeIds)
            {
                UInt16 gid;
                if (routerGroupIdList.TryGetValue(nid, out gid))
                {
                    List<UInt16> nids;
                    if (groups.TryGetValue(gid, out nids))
                    {
                        nids.Add(nid);
                        // The list is removed and stored again under the same key, because
                        // Dictionary.Add throws if the key is still present.
                        groups.Remove(gid);
                    }
                    else
                    {
                        nids = new List<UInt16>();
                        nids.Add(nid);
                    }
                    groups.Add(gid, nids);
                }
            }
            // Each link is checked against every group in the request, so a link can send for at
            // most one group: the one equal to its own group id.
            foreach (NorriTecComm c in commList)
            {
                foreach (ushort gid in groups.Keys)
                {
                    List<ushort> nids;
                    if (groups.TryGetValue(gid, out nids))
                    {
                        if (c.GetCommGroupId() == gid)
                        {
                            // Restarts the 10 s window on each send. Within the window status-path
                            // scan replies are dropped and scanning is paused; see
                            // IgnoreGetRouterStatusTemporary.
                            IgnoreGetRouterStatusTemporary(10000);
                            c.LedControl(false, 0,nids.ToArray(), red, orange, green, blue, white, 1);
                            sentAtleastOnce = true;
                        }
                    }
                }
            }
            return sentAtleastOnce;
        }

        /// <summary>
        /// Sends once right away, then repeats every 300 ms until GetSendNumber sends have gone out
        /// in total. With a send number of 3 it sends at 0, 300 and 600 ms, and the tick at 900 ms
        /// stops and disposes the timer. With 1 or 0 only the first send happens, and the first
        /// tick stops the timer. The returned value reflects only the first send.
        /// </summary>
        public static bool ControlRoutersLED(UInt16[] nodeIds, LEDState red, LEDState orange, LEDState green,
            LEDState blue, LEDState white)
        {
            // The counter and timer are static and shared. A second call while repeats are still
            // running stops them, so only the newest command is repeated.
            if (sendControlLEDTimer != null)
                sendControlLEDTimer.Stop();
            sendControlLEDCount = 0;
            // Read from the settings file on every call, so a SetSendNumber change applies to the
            // next command.
            int times = GetSendNumber();

            bool success = _controlRouterLED(nodeIds, red, orange, green, blue, white);
            sendControlLEDCount++;

            sendControlLEDTimer = new Timer();
            sendControlLEDTimer.Interval = 300;

            // The handler captures this call's nodeIds and LED values. The counter is the shared
            // static one, which each new call resets.
            sendControlLEDTimer.Elapsed += (o, e) =>
            {
                if (sendControlLEDCount >= times)
                {
                    sendControlLEDTimer.Stop();
                    sendControlLEDTimer.Dispose();
                    sendControlLEDTimer.Close();
                }
                else
                {
                    _controlRouterLED(nodeIds, red, orange, green, blue, white);
                    sendControlLEDCount++;
                }
            };

            sendControlLEDTimer.Start();
            return success;
        }

        /// <summary>
        /// Same grouping and sending as _controlRouterLED, but with SoundControl.
        /// </summary>
        private static bool _controlRoutersSound(UInt16[] nodeIds, ushort soundNumber)
        {
            IgnoreScanTemporary(10000);
            bool sentAtleastOnce = false;
            Dictionary<ushort, List<UInt16>> groups = new Dictionary<UInt16, List<UInt16>>();
            foreach (UInt16 nid in nodeIds)
            {
                UInt16 gid;
                if (routerGroupIdList.TryGetValue(nid, out gid))
                {
                    List<UInt16> nids;
                    if (groups.TryGetValue(gid, out nids))
                    {
                        nids.Add(nid);
                        groups.Remove(gid);
                    }
                    else
                    {
                        nids = new List<UInt16>();
                        nids.Add(nid);
                    }
                    groups.Add(gid, nids);
                }
            }
            foreach (NorriTecComm c in commList)
            {
                foreach (ushort gid in groups.Keys)
                {
                    List<ushort> nids;
                    if (groups.TryGetValue(gid, out nids))
                    {
                        if (c.GetCommGroupId() == gid)
                        {
                            IgnoreGetRouterStatusTemporary(10000);
                            // The sound number is narrowed to a byte, so a value above 255 wraps:
                            // 300 is sent as 44.
                            c.SoundControl(nids.ToArray(), (byte)soundNumber, 0, 1);
                            sentAtleastOnce = true;
                        }
                    }
                }
            }
            return sentAtleastOnce;
        }

        /// <summary>
        /// Same repeat scheme as ControlRoutersLED, with its own timer and counter, so LED and
        /// sound repeats run side by side without stopping each other.
        /// </summary>
        public static bool ControlRoutersSound(UInt16[] nodeIds, ushort soundNumber)
        {
            if (sendControlSoundTimer != null)
                sendControlSoundTimer.Stop();
            sendControlSoundCount = 0;
            int times = GetSendNumber();

            bool success = _controlRoutersSound(nodeIds, soundNumber);
            sendControlSoundCount++;

            sendControlSoundTimer = new Timer();
            sendControlSoundTimer.Interval = 300;

            sendControlSoundTimer.Elapsed += (o, e) =>
            {
                if (sendControlSoundCount >= times)
                {
                    sendControlSoundTimer.Stop();
                    sendControlSoundTimer.Dispose();
                    sendControlSoundTimer.Close();
                }
                else
                {
                    _controlRoutersSound(nodeIds, soundNumber);
                    sendControlSoundCount++;
                }

            };
            sendControlSoundTimer.Start();
            return success;
        }

        /// <summary>
        /// An unknown node gives a new RouterStatus, which is not added to the table.
        /// </summary>
        public static RouterStatus GetStatusRouter(UInt16 nodeId)
        {
            RouterStatus state;
            if (routerStatusList.TryGetValue(nodeId, out state))
            {
                return state;
            }
            else
            {
                return new RouterStatus();
            }

        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while replies keep changing the map.
        /// </summary>
        public static Dictionary<UInt16, UInt16> GetAllRouterList()
        {
            Dictionary<UInt16, UInt16> dictCopy = new Dictionary<UInt16, UInt16>(routerGroupIdList);
            return dictCopy;
        }

        /// <summary>
        /// Returns 0 for an unknown node; AddRouterListManually never stores group 0.
        /// </summary>
        public static UInt16 GetGroupIdFromRouterList(UInt16 nodeId)
        {
            UInt16 output;
            if (routerGroupIdList.TryGetValue(nodeId, out output))
                return output;
            else
                return 0;
        }

        /// <summary>
        /// Removes the node from the scan lists, the status table and the group map. The
        /// routerInfoList entry stays, so GetInfoRouter still returns the old data. Returns false
        /// if the node was not in the group map. The node's next status or scan reply adds it back.
        /// </summary>
        public static bool DeleteRouterList(UInt16 nodeId)
        {
            RemoveScanNode(nodeId);
            if(routerStatusList.ContainsKey(nodeId)) routerStatusList.Remove(nodeId);
            return routerGroupIdList.Remove(nodeId);
        }

        /// <summary>
        /// Rejects a node or group id of 0, and rejects a node that is already known whatever its
        /// group. On success the node joins the scan list of each controller in that group. The 1 s
        /// scan pause happens even when a duplicate is refused.
        /// </summary>
        public static bool AddRouterListManually(UInt16 nodeId, UInt16 groupId)
        {
            if (nodeId == 0 || groupId == 0)
                return false;

            IgnoreScanTemporary(1000);
            if (routerGroupIdList.ContainsKey(nodeId))
            {
                return false;
            }
            else
            {
                routerGroupIdList.Add(nodeId, groupId);
                AddScanNode(nodeId, groupId);
                return true;
            }
        }

        /// <summary>
        /// An unknown node gives a new RouterInfo, which is not added to the table.
        /// </summary>
        public static RouterInfo GetInfoRouter(ushort nodeId)
        {
            RouterInfo tempInfo;
            if(routerInfoList.TryGetValue(nodeId,out tempInfo))
            {
                return tempInfo;
            }
            else
            {
                return new RouterInfo();
            }
        }

        /// <summary>
        /// Sends RouterBeaconStart(65535, 5) on each dongle and gateway link. udpComm is not in
        /// commList, and links in other states are skipped. Scanning pauses for 20 s.
        /// ReceivedMessage adds nodes that answer with Router_Get_Status_Path_Scan to the tables
        /// and sends each one RouterBeaconStop.
        /// </summary>
        public static void SearchRouters()
        {
            IgnoreScanTemporary(20000);
            foreach (NorriTecComm comm in commList)
            {
                if (comm == null)
                    continue;
                switch (comm.ConnectionStatus)
                {
                    case ConnType.USB_DONGLE:
                    case ConnType.GATEWAY_COM:
                    case ConnType.GATEWAY_LAN:
                        comm.RouterBeaconStart(65535, 5);
                        break;
                }
            }
        }
        #endregion

        #region API Settings
        /// <summary>
        /// The method is stored first, then the timer is rebuilt so that it uses the matching tick
        /// handler. The rebuild still does nothing while the interval is 0. Returns the result of
        /// the database write.
        /// </summary>
        public static bool SetScanMethod(ScanMethod method)
        {
            bool ret = DBInsertOrUpdateScanMethod(method);
            ScanTimerStop();
            ScanTimerStart();
            return ret;
        }
        public static ScanMethod GetScanMethod()
        {
            return DBGetScanMethod();
        }

        /// <summary>
        /// An interval of 0 turns scanning off. Every later restart rereads the interval and also
        /// finds 0, so scanning stays off until a non-zero interval is set.
        /// </summary>
        public static bool SetScanInterval(UInt32 second)
        {
            var ret = DBInsertOrUpdateScanInterval(second) ;
            ScanTimerStop();
            if (second != 0)
                ScanTimerStart();
            return ret;
        }
        public static UInt32 GetScanInterval()
        {
            return DBGetScanInterval();
        }

        /// <summary>
        /// The static packet TTL changes at once, before the write, so the new TTL stays in use for
        /// this process even if the write fails.
        /// </summary>
        public static bool SetTTL(UInt16 ttl)
        {
            return DBInsertOrUpdateTTL(ttl);
        }
        public static UInt16 GetTTL()
        {
            return DBGetTTL();
        }

        /// <summary>
        /// Used by the next ControlRoutersLED or ControlRoutersSound call; a repeat already running
        /// keeps the count it read.
        /// </summary>
        public static bool SetSendNumber(UInt16 num)
        {
            return DBInsertOrUpdateSendNumber(num);
        }
        public static UInt16 GetSendNumber()
        {
            return DBGetSendNumber();
        }

        /// <summary>
        /// Replaces any earlier handler. Passing null stops events, because UpdateRouterStatus
        /// calls the handler with ?.Invoke.
        /// </summary>
        public static void SetRouterStatusEventHandler(RouterStatusEventHandler handler)
        {
            routerStatusEventHandler = handler;
        }

        /// <summary>
        /// Builds a snapshot from a copy of controllerList. Returns null, not an empty list, when
        /// no controller is registered. Entries whose value type doesn't match their key prefix are
        /// left out.
        /// </summary>
        public static List<ControllerInfo> GetConnectedControllerList()
        {
            Dictionary<String, Object> temp = new Dictionary<string, object>(controllerList);
            List<ControllerInfo> controllerInfoList = new List<ControllerInfo>();
            if (temp.Keys.Count == 0)
                return null;

            foreach (String key in temp.Keys)
            {
                Object val;
                if (temp.TryGetValue(key, out val) && val != null)
                {
                    String address = key.Split(':')[1];
                    if (key.Contains("G:") && val.GetType().Equals(typeof(GatewayInfo)))
                    {
                        var tempInfo = (GatewayInfo)val;
                        var eachInfo = new ControllerInfo
                        {
                            address = address,
                            groupId = tempInfo.GroupId,
                            name = tempInfo.Name,
                            panId = tempInfo.PandId,
                            channel = tempInfo.Channel,
                            txPower = tempInfo.TxPower,
                            scanNode = tempInfo.scanNode
                        };
                        controllerInfoList.Add(eachInfo);
                    }
                    else if (key.Contains("U:") && val.GetType().Equals(typeof(USBDongleInfo)))
                    {
                        var tempInfo = (USBDongleInfo)val;
                        var eachInfo = new ControllerInfo
                        {
                            address = address,
                            groupId = tempInfo.GroupId,
                            name = tempInfo.Name,
                            panId = tempInfo.PandId,
                            channel = tempInfo.Channel,
                            txPower = tempInfo.TxPower,
                            scanNode = tempInfo.scanNode
                        };
                        controllerInfoList.Add(eachInfo);
                    }
                }
            }
            return controllerInfoList;
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Merges a reply into the stored status. LED fields equal to UNKNOWN and a sound number of
        /// 255 count as not reported and keep the stored value. Example: stored Red A and Green B,
        /// and a reply with Red UNKNOWN and Green C, give stored Red A and Green C and raise the
        /// event. The handler receives the reply as given, UNKNOWN fields included, not the merged
        /// state. A first report for a node is stored as it is and raised.
        /// </summary>
        private static void UpdateRouterStatus(ushort nodeId, RouterStatus status)
        {
            RouterStatus tempState;
            if (routerStatusList.TryGetValue(nodeId, out tempState))
            {
                // If every reported field already matches what is stored, nothing is written and
                // no event is raised.
                if ((status.Red == LEDState.UNKNOWN || status.Red == tempState.Red) &&
                    (status.Orange == LEDState.UNKNOWN || status.Orange == tempState.Orange) &&
                    (status.Green == LEDState.UNKNOWN || status.Green == tempState.Green) &&
                    (status.Blue == LEDState.UNKNOWN || status.Blue == tempState.Blue) &&
                    (status.White == LEDState.UNKNOWN || status.White == tempState.White) &&
                    (status.SoundNumber == 255 || status.SoundNumber == tempState.SoundNumber)
                   )
                {
                    //Do nothing
                }
                else
                {
                    // Starts from the stored value, so fields not merged below are kept.
                    var eachStatus = tempState;
                    eachStatus.Red = (status.Red != LEDState.UNKNOWN) ? status.Red : tempState.Red;
                    eachStatus.Orange = (status.Orange != LEDState.UNKNOWN) ? status.Orange : tempState.Orange;
                    eachStatus.Green = (status.Green != LEDState.UNKNOWN) ? status.Green : tempState.Green;
                    eachStatus.Blue = (status.Blue != LEDState.UNKNOWN) ? status.Blue : tempState.Blue;
                    eachStatus.White = (status.White != LEDState.UNKNOWN) ? status.White : tempState.White;
                    eachStatus.SoundNumber = (status.SoundNumber != 255) ? status.SoundNumber : tempState.SoundNumber;

                    // Removed and added again, because Add throws on an existing key.
                    routerStatusList.Remove(nodeId);
                    routerStatusList.Add(nodeId, eachStatus);
                    routerStatusEventHandler?.Invoke(nodeId, status);
                }
            }
            else
            {
                routerStatusList.Add(nodeId, status);
                routerStatusEventHandler?.Invoke(nodeId, status);
            }

        }

        /// <summary>
        /// Merges a reply into routerInfoList. Each field keeps its stored value when the reply
        /// gives a zero node id, group, pan, channel or layer count, an empty name, a TxPower of
        /// -1, or UNKNOWN for sound type or source. The node is then entered again in
        /// routerGroupIdList and the scan lists under the reply's group.
        /// </summary>
        private static void UpdateRouterInfo(ushort nodeId, RouterInfo newInfo)
        {
            RouterInfo tempInfo;
            if (routerInfoList.TryGetValue(nodeId, out tempInfo))
            {
                RouterInfo eachInfo = new RouterInfo();
                eachInfo.nodeId = (newInfo.NodeId == 0) ? tempInfo.NodeId : newInfo.NodeId;
                eachInfo.groupId = (newInfo.GroupId == 0) ? tempInfo.GroupId : newInfo.GroupId;
                eachInfo.name = (newInfo.Name == null || newInfo.Name == "") ? tempInfo.Name : newInfo.Name;
                eachInfo.panId = (newInfo.PanId == 0) ? tempInfo.PanId : newInfo.PanId;
                eachInfo.channel = (newInfo.Channel == 0) ? tempInfo.Channel : newInfo.Channel;
                eachInfo.txPower = (newInfo.TxPower == -1) ? tempInfo.TxPower : newInfo.TxPower;
                eachInfo.soundType = (newInfo.SoundType == SoundType.UNKNOWN) ? tempInfo.SoundType : newInfo.SoundType;
                eachInfo.soundSource = (newInfo.SoundSource == SoundSource.UNKNOWN) ? tempInfo.SoundSource : newInfo.SoundSource;
                eachInfo.lampLayerCount = (newInfo.LampLayerCount==0) ? tempInfo.LampLayerCount : newInfo.LampLayerCount;

                routerInfoList.Remove(nodeId);
                routerInfoList.Add(nodeId, eachInfo);
            }
            else
            {
                if (newInfo != null)
                    routerInfoList.Add(nodeId, newInfo);
            }

            // The node is removed and added again so that it leaves its old group's scan list
            // before joining the new one.
            if (routerGroupIdList.ContainsKey(nodeId))
            {
                routerGroupIdList.Remove(nodeId);
                RemoveScanNode(nodeId);
            }
            routerGroupIdList.Add(nodeId, newInfo.GroupId);
            AddScanNode(nodeId, newInfo.GroupId);

        }

        #region Scan
        /// <summary>
        /// Rebuilds the scan timer from the stored interval and method; an interval of 0 leaves
        /// scanning off. The tick handler is chosen once here, so a change of method needs this
        /// restart, which SetScanMethod does.
        /// </summary>
        private static void ScanTimerStart()
        {
            if (scanTimer != null)
            {
                scanTimer.Stop();
                scanTimer.Dispose();
                scanTimer = null;
            }

            UInt32 second = DBGetScanInterval();
            if (second == 0)
                return;
            scanTimer = new Timer();
            // The interval is stored in seconds and converted to milliseconds: 5 gives 5000 ms.
            scanTimer.Interval = second * 1000;
            //GroupId sort is the way to do
            if (DBGetScanMethod() == ScanMethod.GROUP)
            {
                // GROUP method: on each tick every link asks for the node that its group's
                // controller currently names, so links in different groups are polled in the same
                // tick.
                scanTimer.Elapsed += (o, ee) =>
                {

                    foreach (NorriTecComm c in commList)
                    {
                        UInt16 gid = c.GetCommGroupId();
                        // A result of 0 means the group has no controller or no current scan node,
                        // and the link sends nothing on this tick.
                        UInt16 nid = GetCurrentNodeId(gid);
                        if (nid != 0)
                        {
                            c.RouterGetStatusIncludingPathNodeId(nid, 0, 1); //name, status, network path to reach router
                            System.Diagnostics.Debug.WriteLine(string.Format("scan request N{0}-G{1}", nid, gid));
                        }
                    }
                };
            }
            else
            {
                // Other methods: each tick polls one router across all groups, in node-id order.
                // Example: the map {2:1, 5:1, 9:2} sorts to 2, 5, 9. Successive ticks ask 2, 5 and
                // 9, then scanIndex wraps to 0 and the round starts again at 2.
                scanTimer.Elapsed += (o, ee) =>
                {
                    KeyValuePair<UInt16, UInt16>[] sortedDict = routerGroupIdList.OrderBy(x => x.Key).ToArray();
                    int count = sortedDict.Length;
                    if (routerGroupIdList.Count <= 0)
                        return;

                    // Routers may have been deleted since the last tick, so an index past the end
                    // starts again at the first router.
                    if (scanIndex >= count)
                        scanIndex = 0;

                    if (scanIndex == 0)
                    {
                        sortedDict = routerGroupIdList.OrderBy(x => x.Key).ToArray();
                        count = sortedDict.Length;
                    }

                    var router = sortedDict.ElementAt(scanIndex);

                    // Uses the last link in commList whose group matches. A router whose group has
                    // no link is skipped but still advances the index.
                    NorriTecComm c = commList.FindLast(x => x.GetCommGroupId() == router.Value);
                    if (c != null)
                    {
                        c.RouterGetStatusIncludingPathNodeId(router.Key, 0, 1); //name, status, network path to reach router
                    }

                    System.Diagnostics.Debug.WriteLine(string.Format("scan request N{0}-G{1}", router.Key, router.Value));
                    // The modulo wraps after the last router: index 2 of 3 becomes 3 % 3 = 0.
                    scanIndex++;
                    scanIndex = scanIndex % count;
                };
            }
            scanTimer.Start();

        }

        private static void ScanTimerStop()
        {
            if (scanTimer != null)
            {
                scanTimer.Stop();
                scanTimer.Dispose();
                scanTimer = null;
            }
        }
        #endregion

        #region IgnoreMethod
        /// <summary>
        /// Drops status-path scan replies and pauses scanning for millisec. A new call replaces the
        /// pending timer, so the window ends millisec after the latest call: 10 s calls at t = 0
        /// and t = 4 s end it at t = 14 s.
        /// </summary>
        private static void IgnoreGetRouterStatusTemporary(int millisec)
        {
            routerStatusIgnore = true;
            if (timerIgnoreRouterStatus != null)
            {
                timerIgnoreRouterStatus.Stop();
                timerIgnoreRouterStatus.Dispose();
                timerIgnoreRouterStatus = null;
            }
            timerIgnoreRouterStatus = new Timer();
            timerIgnoreRouterStatus.Interval = millisec;
            timerIgnoreRouterStatus.Elapsed += (o, e) =>
            {
                routerStatusIgnore = false;
                timerIgnoreRouterStatus.Stop();
                timerIgnoreRouterStatus.Dispose();
                timerIgnoreRouterStatus = null;
            };
            timerIgnoreRouterStatus.Start();
            IgnoreScanTemporary(millisec);
        }

        /// <summary>
        /// Stops scanning now and restarts it through ScanTimerStart after millisec. Only the
        /// latest pause counts: a 10 s pause at t = 0 followed by a 5 s pause at t = 4 s restarts
        /// scanning at t = 9 s. ScanTimerStart rereads the interval, so the restart does nothing if
        /// scanning was turned off in the meantime.
        /// </summary>
        private static void IgnoreScanTemporary(int millisec)
        {
            ScanTimerStop();
            if (timerRestartScan != null)
            {
                timerRestartScan.Stop();
                timerRestartScan.Dispose();
                timerRestartScan = null;
            }
            timerRestartScan = new Timer();
            timerRestartScan.Interval = millisec;
            timerRestartScan.Elapsed += (o, e) =>
            {
                ScanTimerStart();
                if (timerRestartScan != null)
                {
                    timerRestartScan.Stop();
                    timerRestartScan.Dispose();
                    timerRestartScan = null;
                }
            };
            timerRestartScan.Start();
        }
        #endregion

        #region DB
        /// <summary>
        /// Reads the interval from the first record of "apiConfig". When the collection is empty, a
        /// default NorriTecAPIConfig is inserted and its value returned, so each getter also
        /// creates the record on first use.
        /// </summary>
        private static UInt32 DBGetScanInterval()
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    return configArray[0].ScanDurationSec;
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    // Inserted so that later writes find a record to update and every reader sees
                    // the same defaults.
                    configs.Insert(newConfig);
                    return newConfig.ScanDurationSec;
                }
            }
        }

        /// <summary>
        /// Writes into the first record if there is one, otherwise inserts a default record with
        /// this field set. Returns the result of Update, or whether Insert returned an id.
        /// </summary>
        private static bool DBInsertOrUpdateScanInterval(UInt32 sec)
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    configArray[0].ScanDurationSec = sec;
                    return configs.Update(configArray[0]);
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    newConfig.ScanDurationSec = sec;
                    return (configs.Insert(newConfig)!=null);
                }
            }
        }

        private static ScanMethod DBGetScanMethod()
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    return configArray[0].ScanMethod;
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    configs.Insert(newConfig);
                    return newConfig.ScanMethod;
                }
            }
        }

        private static bool DBInsertOrUpdateScanMethod(ScanMethod method)
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    configArray[0].ScanMethod = method;
                    return configs.Update(configArray[0]);
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    newConfig.ScanMethod = method;
                    return (configs.Insert(newConfig)!=null);
                }
            }
        }

        /// <summary>
        /// Besides returning the TTL, copies it into the two static TTL fields of
        /// NorriTecCommPacketConfig. Every connect method calls this first, so those fields hold
        /// the stored TTL before a link is opened.
        /// </summary>
        private static UInt16 DBGetTTL()
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL = configArray[0].TTL;
                    NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL = configArray[0].TTL;
                    return configArray[0].TTL;
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    configs.Insert(newConfig);
                    NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL = newConfig.TTL;
                    NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL = newConfig.TTL;
                    return newConfig.TTL;
                }
            }
        }

        /// <summary>
        /// The static fields are set before the database is opened.
        /// </summary>
        private static bool DBInsertOrUpdateTTL(UInt16 ttl)
        {
            NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCCtTTL = ttl;
            NorriTecCommPacketConfig.NorriTecCommPacketConfig.QCPCRtTTL = ttl;
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    configArray[0].TTL = ttl;
                    return configs.Update(configArray[0]);
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    newConfig.TTL = ttl;
                    return (configs.Insert(newConfig)!=null);
                }
            }
        }

        /// <summary>
        /// Read on every control command; a missing record is created with the default send number.
        /// </summary>
        private static UInt16 DBGetSendNumber()
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    return configArray[0].SendNumber;
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    configs.Insert(newConfig);
                    return newConfig.SendNumber;
                }
            }
        }

        private static bool DBInsertOrUpdateSendNumber(UInt16 num)
        {
            using (var db = new LiteDatabase(DBFILE))
            {
                var configs = db.GetCollection<NorriTecAPIConfig>("apiConfig");
                var configArray = configs.FindAll().ToArray();
                if (configArray.Length != 0)
                {
                    //exist config
                    configArray[0].SendNumber = num;
                    return configs.Update(configArray[0]);
                }
                else
                {
                    //new config
                    var newConfig = new NorriTecAPIConfig();
                    newConfig.SendNumber = num;
                    return (configs.Insert(newConfig)!=null);
                }
            }
        }

        #endregion
        /// <summary>
        /// Adds the node to the scan list of each controller whose group id equals groupId,
        /// creating the list when it is missing. The changed entry is stored back under its key
        /// only when ScanNode.AddScanNode reports a change.
        /// </summary>
        private static void AddScanNode(ushort nodeId, ushort groupId)
        {
            for (int i = 0, length = controllerList.Count; i < length; i++)
            {
                if (controllerList.Count <= i)
                    return;
                // The loop walks by index and checks Count on each pass, so the index stays inside
                // the dictionary while entries are stored back.
                String key = controllerList.Keys.ElementAt(i);
                Object val;
                if (controllerList.TryGetValue(key, out val) && val != null)
                {
                    if (key.Contains("G:") && val.GetType().Equals(typeof(GatewayInfo)))
                    {
                        var tempGwInfo = (GatewayInfo)val;
                        if (tempGwInfo.groupId == groupId)
                        {
                            if (tempGwInfo.scanNode == null)
                                tempGwInfo.scanNode = new ScanNode();
                            if (tempGwInfo.scanNode.AddScanNode(nodeId))
                            {
                                if (controllerList.ContainsKey(key))
                                    controllerList.Remove(key);
                                if (!controllerList.ContainsKey(key))
                                    controllerList.Add(key, tempGwInfo);
                            }
                        }
                    }
                    else if (key.Contains("U:") && val.GetType().Equals(typeof(USBDongleInfo)))
                    {
                        var tempInfo = (USBDongleInfo)val;
                        if (tempInfo.groupId == groupId)
                        {
                            if (tempInfo.scanNode == null)
                                tempInfo.scanNode = new ScanNode();
                            if (tempInfo.scanNode.AddScanNode(nodeId))
                            {
                                if (controllerList.ContainsKey(key))
                                    controllerList.Remove(key);
                                if (!controllerList.ContainsKey(key))
                                    controllerList.Add(key, tempInfo);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Lists every known router of the group on the scan list of each controller in that group.
        /// A configure reply gives its controller a new entry, which starts without a scan list.
        /// </summary>
        private static void AddScanNodesOfGroup(ushort groupId)
        {
            // Example: with the map {2:1, 5:1, 9:2}, group 1 adds nodes 2 and 5.
            foreach (KeyValuePair<UInt16, UInt16> router in routerGroupIdList.Where(x => x.Value == groupId).ToArray())
                AddScanNode(router.Key, groupId);
        }
        /// <summary>
        /// Removes the node from every controller's scan list whatever its group, creating an empty
        /// list first where there is none. An entry is stored back only when RemoveScanNode reports
        /// a change.
        /// </summary>
        private static void RemoveScanNode(ushort nodeId)
        {
            for(int i = 0, length = controllerList.Count; i < length; i ++) { 
                if (controllerList.Count <= i)
                    return;
                String key = controllerList.Keys.ElementAt(i);
                Object val;
                if (controllerList.TryGetValue(key, out val) && val != null)
                {
                    if (key.Contains("G:") && val.GetType().Equals(typeof(GatewayInfo)))
                    {
                        var tempGwInfo = (GatewayInfo)val;
                        if (tempGwInfo.scanNode == null)
                            tempGwInfo.scanNode = new ScanNode();
                        if (tempGwInfo.scanNode.RemoveScanNode(nodeId))
                        {
                            if (controllerList.ContainsKey(key))
                                controllerList.Remove(key);
                            if (!controllerList.ContainsKey(key))
                                controllerList.Add(key, tempGwInfo);
                        }
                    }
                    else if (key.Contains("U:") && val.GetType().Equals(typeof(USBDongleInfo)))
                    {
                        var tempInfo = (USBDongleInfo)val;
                        if (tempInfo.scanNode == null)
                            tempInfo.scanNode = new ScanNode();
                        if (tempInfo.scanNode.RemoveScanNode(nodeId))
                        {
                            if (controllerList.ContainsKey(key))
                                controllerList.Remove(key);
                            if (!controllerList.ContainsKey(key))
                                controllerList.Add(key, tempInfo);
                        }
                    }
                }
            }
        }
        private static void ClearScanNode(ushort groupId)
        {
            for (int i = 0, length = controllerList.Count; i < length; i++) { 
                if (controllerList.Count <= i)
                    return;
                String key = controllerList.Keys.ElementAt(i);
                Object val;
                if (controllerList.TryGetValue(key, out val) && val != null)
                {
                    if (key.Contains("G:") && val.GetType().Equals(typeof(GatewayInfo)))
                    {
                        var tempInfo = (GatewayInfo)val;
                        if (tempInfo.groupId == groupId)
                        {
                            if (tempInfo.scanNode.ClearScanNodelist())
                            {
                                if (controllerList.ContainsKey(key))
                                    controllerList.Remove(key);
                                if (!controllerList.ContainsKey(key))
                                    controllerList.Add(key, tempInfo);
                            }
                        }
                    }
                    else if (key.Contains("U:") && val.GetType().Equals(typeof(USBDongleInfo)))
                    {
                        var tempInfo = (USBDongleInfo)val;
                        if (tempInfo.groupId == groupId)
                        {
                            if (tempInfo.scanNode.ClearScanNodelist())
                            {
                                if (controllerList.ContainsKey(key))
                                    controllerList.Remove(key);
                                if (!controllerList.ContainsKey(key))
                                    controllerList.Add(key, tempInfo);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the current scan node of the first controller found for the group, or 0 when no
        /// controller matches. A controller without a scan list gets an empty one and returns 0,
        /// which makes the GROUP scan tick skip its link.
        /// </summary>
        private static UInt16 GetCurrentNodeId(ushort groupId)
        {
            for (int i = 0, length = controllerList.Count; i < length; i++)
            {
                if (controllerList.Count <= i)
                {
                    break;
                }
                String key = controllerList.Keys.ElementAt(i);
                Object val;
                if (controllerList.TryGetValue(key, out val) && val != null)
                {
                    if (key.Contains("G:") && val.GetType().Equals(typeof(GatewayInfo)))
                    {
                        var tempInfo = (GatewayInfo)val;
                        if (tempInfo.groupId == groupId)
                        {
                            if (tempInfo.scanNode == null)
                            {
                                tempInfo.scanNode = new ScanNode();
                                if (controllerList.ContainsKey(key))
                                    controllerList.Remove(key);
                                if (!controllerList.ContainsKey(key))
                                    controllerList.Add(key, tempInfo);
                                return 0;
                            }
                            else
                                return tempInfo.scanNode.GetCurrentScanNodeId();
                        }
                    }
                    else if (key.Contains("U:") && val.GetType().Equals(typeof(USBDongleInfo)))
                    {
                        var tempInfo = (USBDongleInfo)val;
                        if (tempInfo.groupId == groupId)
                        {
                            if (tempInfo.scanNode == null)
                            {
                                tempInfo.scanNode = new ScanNode();
                                if (controllerList.ContainsKey(key))
                                    controllerList.Remove(key);
                                if (!controllerList.ContainsKey(key))
                                    controllerList.Add(key, tempInfo);
                                return 0;
                            }
                            else
                                return tempInfo.scanNode.GetCurrentScanNodeId();
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Handles every reply from every link, udpComm included; comm tells which link the reply
        /// came on. Messages whose reply kind is neither reply_set nor reply_udp are only logged.
        /// All others update controllerList, macIpList or the router tables according to the
        /// command.
        /// </summary>
        private static void ReceivedMessage(NorriTecComm comm, RFMessage rfMessage)
        {
            System.Diagnostics.Debug.WriteLine(rfMessage.ToString());

            if (rfMessage.reply != RFMessage.Reply.reply_set && rfMessage.reply != RFMessage.Reply.reply_udp)
            {
                //do nothing
                System.Diagnostics.Debug.WriteLine("NO REPLY.. so IGNORE!");
            }

            else
            {
                USBDongleInfo usbDongle = new USBDongleInfo();
                GatewayInfo gateway = new GatewayInfo();
                RouterStatus routerStatus = new RouterStatus();
                RouterInfo routerInfo = new RouterInfo();

                switch (rfMessage.Cmd)
                {
                    // Dongle reply: the entry is rebuilt from the reply, which drops any earlier
                    // scan list until AddScanNodesOfGroup refills it from routerGroupIdList.
                    case RFMessage.Command.Dongle_Get_Configure:
                    case RFMessage.Command.Dongle_Set_Configure:
                        {
                            usbDongle.name = rfMessage.usbDongle.Name;
                            usbDongle.groupId = rfMessage.usbDongle.GroupId;
                            usbDongle.panId = rfMessage.usbDongle.PandId;
                            usbDongle.channel = rfMessage.usbDongle.Channel;
                            usbDongle.txPower = rfMessage.usbDongle.Txpower;
                            usbDongle.dongleId = rfMessage.usbDongle.DongleId;
                            usbDongle.portName = comm.ConnectAddress;

                            if (controllerList.ContainsKey("U:" + comm.ConnectAddress))
                            {
                                controllerList.Remove("U:" + comm.ConnectAddress);
                            }
                            controllerList.Add("U:" + comm.ConnectAddress, usbDongle);
                            AddScanNodesOfGroup(usbDongle.groupId);
                            // From here on, control commands and GROUP scans use this link for its
                            // group.
                            comm.SetCommGroupId(rfMessage.usbDongle.GroupId);
                            break;
                        }
                    case RFMessage.Command.GWUSB_Get_Configure:
                    case RFMessage.Command.GWUSB_Set_Configure:
                        {
                            gateway.name = rfMessage.gateway.Name;
                            gateway.groupId = rfMessage.gateway.GroupId;
                            gateway.ipAddress = rfMessage.gateway.IPAddress;
                            gateway.subnetMask = rfMessage.gateway.SubnetMask;
                            gateway.defaultGatewayAddress = rfMessage.gateway.GatewayIp;
                            gateway.macAddress = rfMessage.gateway.MacAddress;
                            gateway.tcpPortNumber = rfMessage.gateway.TCPPort;
                            gateway.masterIp = rfMessage.gateway.MasterIp;
                            gateway.isMaster = rfMessage.gateway.IsMaster;
                            gateway.channel = rfMessage.gateway.Channel;
                            gateway.panId = rfMessage.gateway.PandId;
                            gateway.txPower = rfMessage.gateway.Txpower;
                            gateway.companyId = rfMessage.gateway.CompanyId;
                            // On a serial or LAN link the reply is stored under that link's own
                            // address. On the UDP comm the reply is matched by its IP to a
                            // connected LAN link, whose group id and TargetGroupId are set, and
                            // its entry is stored under the reply's IP. A UDP reply for an IP with
                            // no LAN link is dropped.
                            if (comm.ConnectionStatus != ConnType.GATEWAY_UDP)
                            {
                                if (controllerList.ContainsKey("G:" + comm.ConnectAddress))
                                {
                                    controllerList.Remove("G:" + comm.ConnectAddress);
                                }
                                controllerList.Add("G:" + comm.ConnectAddress, gateway);
                                AddScanNodesOfGroup(gateway.groupId);
                                comm.SetCommGroupId(gateway.GroupId);
                            }
                            else
                            {
                                var connectedCommLan = commList.Find(x => x.ConnectAddress.Equals(gateway.ipAddress)
                                                             && x.ConnectionStatus == ConnType.GATEWAY_LAN);
                                if (connectedCommLan != null)
                                {
                                    // The LAN comm moves to the end of commList, and the non-GROUP
                                    // scan uses FindLast, so this link is chosen over an earlier
                                    // link with the same group.
                                    commList.Remove(connectedCommLan);
                                    connectedCommLan.SetCommGroupId(gateway.GroupId);
                                    connectedCommLan.TargetGroupId = gateway.GroupId;
                                    commList.Add(connectedCommLan);
                                    if (controllerList.ContainsKey("G:" + gateway.IpAddress))
                                    {
                                        controllerList.Remove("G:" + gateway.IpAddress);
                                    }
                                    controllerList.Add("G:" + gateway.IpAddress, gateway);
                                    AddScanNodesOfGroup(gateway.groupId);
                                }
                            }
                            break;
                        }
                    case RFMessage.Command.GWLAN_Get_MACfind:
                        {
                            // A repeated MAC is removed first so that its IP can be replaced.
                            if (rfMessage.gateway.MacAddress != null && macIpList.Keys.Contains(rfMessage.gateway.MacAddress))
                            {
                                macIpList.Remove(rfMessage.gateway.MacAddress);
                            }
                            macIpList.Add(rfMessage.gateway.MacAddress, rfMessage.gateway.IPAddress);
                            break;
                        }

                    // Router configure replies merge into routerInfoList and enter the node again
                    // in the group map and the scan lists.
                    case RFMessage.Command.Router_Set_Configure:
                    case RFMessage.Command.Router_Get_Configure:
                        routerInfo = new RouterInfo()
                        {
                            nodeId = rfMessage.router.NodeId,
                            groupId = rfMessage.router.GroupId,
                            name = rfMessage.router.Name,
                            panId = rfMessage.router.PandId,
                            channel = rfMessage.router.Channel,
                            txPower = rfMessage.router.TxPower,
                            soundType =  rfMessage.router.SoundType,
                            soundSource = rfMessage.router.SoundSource,
                            lampLayerCount = (ushort)rfMessage.router.LampLayerCount
                        };
                        UpdateRouterInfo(routerInfo.NodeId, routerInfo);
                        break;

                    case RFMessage.Command.Router_Status:
                    case RFMessage.Command.Router_Control:
                    case RFMessage.Command.Router_Status_Push:
                        {
                            // A pushed status pauses scanning for 5 s. This replaces any pause in
                            // progress, including a longer one.
                            if (rfMessage.Cmd == RFMessage.Command.Router_Status_Push)
                                IgnoreScanTemporary(5000);
                            routerStatus.Red = rfMessage.router.LedRed;
                            routerStatus.Orange = rfMessage.router.LedOrange;
                            routerStatus.Green = rfMessage.router.LedGreen;
                            routerStatus.Blue = rfMessage.router.LedBlue;
                            routerStatus.White = rfMessage.router.LedWhite;
                            routerStatus.SoundNumber = rfMessage.router.PlayingSoundNumber;

                            // The node and group come from the message's source fields, not from
                            // the router part. Only id and group are passed on, so
                            // UpdateRouterInfo keeps the rest of any stored info.
                            UpdateRouterStatus(rfMessage.SourceNodeID, routerStatus);
                            routerInfo = new RouterInfo()
                            {
                                nodeId = rfMessage.SourceNodeID,
                                groupId = rfMessage.SourceGroupID,
                            };
                            UpdateRouterInfo(routerInfo.NodeId, routerInfo);

                        }
                        break;
                    case RFMessage.Command.Reply_Router_Status_Path:
                    case RFMessage.Command.Router_Get_Status_Path_Scan:
                        {
                            // Dropped while a control command's window is open (see
                            // IgnoreGetRouterStatusTemporary).
                            if (routerStatusIgnore)
                                return;

                            routerInfo = new RouterInfo()
                            {
                                nodeId = rfMessage.router.NodeId,
                                groupId = rfMessage.router.GroupId,
                                name = rfMessage.router.Name,
                                panId = rfMessage.router.PandId,
                                channel = rfMessage.router.Channel,
                                txPower = rfMessage.router.TxPower,
                                soundType = rfMessage.router.SoundType,
                                soundSource = rfMessage.router.SoundSource,
                                lampLayerCount = (ushort)rfMessage.router.LampLayerCount,
                            };
                            UpdateRouterInfo(routerInfo.nodeId, routerInfo);

                            routerStatus.Red = rfMessage.router.LedRed;
                            routerStatus.Orange = rfMessage.router.LedOrange;
                            routerStatus.Green = rfMessage.router.LedGreen;
                            routerStatus.Blue = rfMessage.router.LedBlue;
                            routerStatus.White = rfMessage.router.LedWhite;
                            routerStatus.SoundNumber = rfMessage.router.PlayingSoundNumber;

                            UpdateRouterStatus(routerInfo.nodeId, routerStatus);

                            if (routerGroupIdList.ContainsKey(routerInfo.nodeId))
                            {
                                routerGroupIdList.Remove(routerInfo.nodeId);
                                RemoveScanNode(routerInfo.nodeId);
                            }
                            routerGroupIdList.Add(routerInfo.nodeId, routerInfo.groupId);
                            AddScanNode(routerInfo.nodeId, routerInfo.groupId);

                            // Only the scan-reply form stops the beacon, and the stop goes to the
                            // replying source node.
                            if (rfMessage.Cmd == RFMessage.Command.Router_Get_Status_Path_Scan)
                            {
                                comm.RouterBeaconStop(rfMessage.SourceNodeID, 3);
                            }
                        }
                        break;

                }
            }
        }

        #endregion

    }
}
