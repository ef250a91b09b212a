/*
 * Runs one session against a USB dongle on the serial port given as the sole argument, blocking on
 * each step. It prints the dongle's info, searches for routers and lists them, sets lamps and then
 * sound on every found router, prints each router's status and disconnects. Status events go to
 * the handler registered at the start. The exit codes are 2 for wrong usage, 1 when the dongle
 * cannot be opened and 0 otherwise.
 */
using System;
using System.Threading;
using PrilaDex;

// Does what a caller of the library does: a USB dongle on the port given as the argument, a
// router search, lamps and sound, the status events, and the disconnect.
class Program
{
    static int Main(string[] args)
    {
        // Exactly one argument, the serial port path, is accepted; anything else prints the usage
        // line and exits with 2.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example PORT   (e.g. /tmp/prila-dongle)");
            return 2;
        }
        string port = args[0];
        // Registered before connecting, so status changes caused by the later control steps are
        // printed as they arrive.
        NorriTecAPI.SetRouterStatusEventHandler((nodeId, status) =>
            Console.WriteLine("event: router {0} red {1} orange {2} green {3} blue {4} white {5} sound {6}",
                nodeId, status.Red, status.Orange, status.Green, status.Blue, status.White, status.SoundNumber));

        if (!NorriTecAPI.ConnectUSBDongle(port))
        {
            Console.Error.WriteLine("cannot open the USB dongle on " + port);
            return 1;
        }
        // Result blocks until the dongle's info query completes.
        USBDongleInfo dongle = NorriTecAPI.GetInfoUSBDongle(port).Result;
        Console.WriteLine("dongle: name {0}, group {1}, pan id {2}, channel {3}", dongle.Name, dongle.GroupId, dongle.PandId, dongle.Channel);

        // Search replies arrive over time, so the three-second sleep below gives them time to fill
        // the router list before it is read.
        NorriTecAPI.SearchRouters();
        Thread.Sleep(3000);
        var routers = NorriTecAPI.GetAllRouterList();
        foreach (var router in routers)
            Console.WriteLine("router {0} in group {1}: {2}", router.Key, router.Value, NorriTecAPI.GetInfoRouter(router.Key).Name);

        // The router list maps node id to group id; the keys are copied into an array because the
        // control calls take ushort[].
        ushort[] nodeIds = new ushort[routers.Count];
        routers.Keys.CopyTo(nodeIds, 0);
        // Lamp states go red, orange, green, blue, white, so here red is on and green blinks.
        NorriTecAPI.ControlRoutersLED(nodeIds, LEDState.ON, LEDState.OFF, LEDState.BLINK, LEDState.OFF, LEDState.OFF);
        // The pause lets the lamp control finish its repeats, since a control sent while another
        // still repeats replaces it.
        Thread.Sleep(1500);
        NorriTecAPI.ControlRoutersSound(nodeIds, 2);
        Thread.Sleep(1500);

        foreach (ushort nodeId in nodeIds)
        {
            RouterStatus status = NorriTecAPI.GetStatusRouter(nodeId);
            Console.WriteLine("status: router {0} red {1} orange {2} green {3} blue {4} white {5} sound {6}",
                nodeId, status.Red, status.Orange, status.Green, status.Blue, status.White, status.SoundNumber);
        }

        NorriTecAPI.DisconnectUSBDongle(port);
        // Prints True once the port no longer reports a connection.
        Console.WriteLine("disconnected: " + !NorriTecAPI.GetConnectStatusUSBDongle(port));
        return 0;
    }
}
