/*
 * Exchanges RF packets with gateways over UDP through one shared instance. Connect binds a socket
 * on the listening port and starts a background thread. That thread turns each datagram into hex
 * text, parses it into an RFMessage and passes it to the registered delegate. UDPSend sends a
 * packet to the sending port on the directed broadcast address of every active IPv4 interface,
 * each through its own short-lived socket. UDPClose closes the socket, waits for the receive
 * thread and releases both. Connect calls it first, so a repeated Connect starts from a closed
 * socket.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace PrilaDex.Connections
{
    class UDPComm
    {
        /// <summary>
        /// Sends go to port 9050 on the remote side, while the receive socket is bound to 32150 on
        /// every local interface.
        /// </summary>
        private const int udpSendingPort = 9050;
        private const int udpListeningPort = 32150;

        /// <summary>
        /// The constructor is private, so this is the only instance; its socket, thread and
        /// delegate are shared by all users.
        /// </summary>
        public static UDPComm Instance { get; } = new UDPComm();
        public Thread receiveThread;

        Socket server;
        /// <summary>
        /// Holds one handler, which registering replaces. It is invoked on the receive thread.
        /// </summary>
        InternalReceivedDelegate receivedDelegate;

        public void RegistReceivedDelegate(InternalReceivedDelegate handler)
        {
            receivedDelegate = handler;
        }

        public void ClearReceivedDelegate()
        {
            receivedDelegate = null;
        }

        private UDPComm()
        {
        }

        public bool Connect()
        {
            try
            {
                UDPClose();

                // Bound to IPAddress.Any, so datagrams arriving at the listening port on any local
                // interface are received. If the port is already in use, Bind throws and Connect
                // returns false.
                server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                server.Bind(new IPEndPoint(IPAddress.Any, udpListeningPort));

                receiveThread = new Thread(new ThreadStart(StartReceiveFrom));
                // Marked as a background thread, so it does not keep the process alive at exit.
                receiveThread.IsBackground = true;
                receiveThread.Start();

                Debug.WriteLine("Started UDP Receiver Thread!\n");
                return true;
            }
            catch (Exception e)
            {
                Debug.WriteLine("An UDP Exception has occurred!" + e.ToString());
                UDPClose();
                return false;
            }
        }

        /// <summary>
        /// Reports whether the receive thread is still running. The thread stops after the socket
        /// is closed or after any socket error other than an oversized datagram.
        /// </summary>
        public bool IsOpen()
        {
            if (receiveThread == null)
                return false;
            return receiveThread.IsAlive;
        }

        public void StartReceiveFrom()
        {
            try
            {
                IPEndPoint serverEp = new IPEndPoint(IPAddress.Any, 0);
                EndPoint Remote = serverEp;

                while (true)
                {
                    // A fresh 256-byte buffer is used for each datagram. A larger datagram that
                    // raises MessageSize is logged and skipped, and the loop keeps running.
                    byte[] buffer_recv = new byte[256];
                    int length;
                    try
                    {
                        length = server.ReceiveFrom(buffer_recv, ref Remote);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.MessageSize)
                    {
                        Debug.WriteLine("UDP datagram too large, skipped : " + Remote);
                        continue;
                    }
                    {
                        // Only the received length is converted: the bytes 0x02, 0x00 give "0200",
                        // the same hex text form that the serial link receives.
                        string recvstr = BitConverter.ToString(buffer_recv, 0, length).Replace("-", "");
                        RFMessage msg;
                        // A datagram that fails to parse is logged and dropped without ending the
                        // loop, and a null result is dropped as well.
                        try
                        {
                            msg = RFMessage.Parse(recvstr);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("UDP message could not be parsed from " + Remote + " : " + e.Message);
                            continue;
                        }
                        if (msg != null)
                        {
                            receivedDelegate?.Invoke(msg);
                        }
                    }
                }
            }
            catch (SocketException e)
            {
                Debug.WriteLine("A Socket Exception has occurred!" + e.ToString());
            }
            catch (ObjectDisposedException e)
            {
                Debug.WriteLine("UDP socket closed : " + e.Message);
            }
        }

        /// <summary>
        /// Closing the socket ends the thread's blocked ReceiveFrom; the thread is waited for before
        /// the socket is dropped, so it never reads from another one.
        /// </summary>
        public void UDPClose()
        {
            if (server != null)
                server.Close();

            if (receiveThread != null)
            {
                receiveThread.Join();
                receiveThread = null;
            }

            if (server != null)
            {
                server.Dispose();
                server = null;
                Debug.WriteLine("UDPClose");
            }
        }

        /// <summary>
        /// Sends the first length bytes of msg. A failure for one address is logged and the loop
        /// moves on to the next. With no active IPv4 interface nothing is sent and no error is
        /// raised.
        /// </summary>
        public void UDPSend(byte[] msg, int length)
        {
            foreach (IPAddress curAddress in GetDirectedBroadcastAddresses())
            {
                Debug.WriteLine(curAddress);
                IPEndPoint sendEp = new IPEndPoint(curAddress, udpSendingPort);
                EndPoint sender = sendEp;

                try
                {
                    using Socket sendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sendSocket.EnableBroadcast = true;
                    sendSocket.SendTo(msg, length, SocketFlags.None, sender);
                }
                catch (Exception e)
                {
                    Debug.WriteLine("UDPSEND : " + e.Message);
                }
            }
        }

        private IPAddress[] GetDirectedBroadcastAddresses()
        {
            List<IPAddress> ipAddresses = new List<IPAddress>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;   // Skip Loopback addresses
                if (ni.OperationalStatus != OperationalStatus.Up)
                    continue;   // Skip down links

                // Iterate all configured addresses of the NetworkInterface
                UnicastIPAddressInformationCollection addrInfos = ni.GetIPProperties().UnicastAddresses;
                foreach (UnicastIPAddressInformation addrInfo in addrInfos)
                {
                    IPAddress addr = addrInfo.Address;

                    if (addr.AddressFamily != AddressFamily.InterNetwork)
                        continue;   // Not IPv4

                    byte[] addrBytes = addr.GetAddressBytes();
                    byte[] maskBytes = addrInfo.IPv4Mask.GetAddressBytes();
                    // The bytewise OR needs the address and mask byte counts to match; otherwise
                    // the address is skipped.
                    if (addrBytes.Length != maskBytes.Length)
                        continue;

                    byte[] bcastBytes = new byte[addrBytes.Length];
                    for (int i = 0; i < bcastBytes.Length; i++)
                    {
                        bcastBytes[i] = (byte)(addrBytes[i] | (maskBytes[i] ^ 0xff));
                    }

                    ipAddresses.Add(new IPAddress(bcastBytes));
                }  // Next addrInfos
            }  // Next ni
            return ipAddresses.ToArray();
        }

        /// <summary>
        /// Returns the last IPv4 address in the host's DNS entry, or an empty string when there is
        /// none. It does not touch the socket.
        /// </summary>
        public static string Client_IP()
        {
            IPHostEntry host;
            string localIP = "";
            host = Dns.GetHostEntry(Dns.GetHostName());

            for (int i = 0; i < host.AddressList.Length; i++)
            {
                if (host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = host.AddressList[i].ToString();
                }
            }
            return localIP;
        }
    }
}
