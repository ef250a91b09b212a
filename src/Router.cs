/*
 * Defines the connection kinds and LED states used for devices. Router is a plain property holder
 * for one router's identity, radio settings, LED and sound state. It also carries a fixed table of
 * sound names indexed by set and song. Router has no behavior of its own; its users read and write
 * everything in it.
 */
using System;
using System.Runtime.CompilerServices;

namespace PrilaDex
{
    /// <summary>
    /// The values are explicit, so the numbers stay stable. HTTPComm marks gateways read over HTTP
    /// as GATEWAY_LAN.
    /// </summary>
    public enum ConnType
    {
        DISCONNECTED = 0,
        USB_DONGLE = 1,
        GATEWAY_COM = 2,
        GATEWAY_LAN = 3,
        ROUTER_FOR_SETTING = 4,  // not use gateway send
        GATEWAY_UDP = 5,
        ROUTER_FOR_FLASH_UPLOAD = 6,
        ROUTER_ACTIVATION = 7,  // not use gateway send
        ROUTER_DEACTIVATION = 8, // not use gateway send
    }

    public enum LEDState
    {
        /// <summary>
        /// UNKNOWN is -1 and the rest count up from it: OFF is 0, ON is 1 and BLINK is 2.
        /// </summary>
        UNKNOWN = -1,
        OFF,
        ON,
        BLINK
    }
}

namespace PrilaDex.Devices
{
    public class Router
    {

        public ConnType ConnectionType { set; get; }
        public UInt16 GroupId { set; get; }
        public string Name { set; get; }
        public UInt16 NodeId { set; get; }
        public UInt16 OldNodeId { set; get; }
        public UInt16 PandId { set; get; }
        public Byte ControlPriorityNum { set; get; }
        public Byte Channel { set; get; }
        public Byte TTL { set; get; }
        public SoundType SoundType { set; get; }
        public SoundSource SoundSource { set; get; }
        public int LampLayerCount { set; get; }
        public int AliveCount { set; get; }
        public LEDState LedRed { set; get; }
        public LEDState LedOrange { set; get; }
        public LEDState LedGreen { set; get; }
        public LEDState LedBlue { set; get; }
        public LEDState LedWhite { set; get; }
        public bool ConfigStatus { set; get; }   // false : default setting true : customer setting
        public int TxPower { set; get; }

        public byte PlayingSoundNumber { set; get; }
        public string version { set; get; }   // 버전정보

        public ushort[] forwarder { set; get; }


        public bool ControlLedInit { set; get; }
        public LEDState ControlLedRed { set; get; }
        public LEDState ControlLedOrange { set; get; }
        public LEDState ControlLedGreen { set; get; }
        public LEDState ControlLedBlue { set; get; }
        public LEDState ControlLedWhite { set; get; }
        public long ControlStartTime { set; get; }
        public byte ControlPlayingSoundNumber { set; get; }

        public Router()
        {
        }

        /// <summary>
        /// Five sets of five names, indexed [set, song] from zero. The comments SET1 to SET5 mark
        /// rows 0 to 4, so SoundSongs[2, 1] is "for Elise". An index outside 0..4 on either
        /// dimension throws.
        /// </summary>
        public static string[,] SoundSongs = new string[,]{
            // SET1
            {   "Fire A-WANG",
                "Emergency",
                "Ambulance",
                "PI-PI-PI",
                "PI_continue"
            },
	        // SET2
	        {   "Fire A_WANG",
                "Abandon Alarm",
                "PI-PI-PI",
                "PI_continue",
                "General Alarm"
            },
	        // SET3
	        {   "Sweet Home",
                "for Elise",
                "Cukoos Waltaz",
                "Piano Sonata",
                "Turkish March"
            },
	        // SET4
	        {   "Beep_intermittent",
                "Door Chime",
                "Phone Ring",
                "PI-PI-PI",
                "Tripping Bead"
            },
	        // SET5
	        {   "PI -- -- -- -- ",
                "PI -- - -- - --",
                "PI -- - - -- - ",
                "PI - - - - - - ",
                "PI ------------"
            }
	};
    }
}
