/*
 * Declares the callback types: the internal hand-off of each parsed RFMessage from the serial, UDP
 * and Socket.IO links, gateway LAN connection changes, and messages tagged with their source,
 * router status and UDP notices.
 */
using PrilaDex;
using PrilaDex.Devices;
using PrilaDex.Connections;
using PrilaDex.NorriTecCommPacketConfig;
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;

namespace PrilaDex
{
    internal delegate void InternalReceivedDelegate(RFMessage msg);
    public delegate void GatewayLanConnectionDelegate(bool connection, string ipAddress);
    public delegate void ReceivedDelegate(NorriTecComm src, RFMessage msg);
    public delegate void RouterStatusEventHandler(UInt16 nodeId, RouterStatus status);
    public delegate void UDPConnectionDelegate(string msg);
}
