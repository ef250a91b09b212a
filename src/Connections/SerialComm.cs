/*
 * Carries RF packets over a serial port as text lines. Send writes a packet as one line of hex
 * digits. The DataReceived handler reads lines, parses each into an RFMessage and passes it to the
 * one registered delegate. Connect must succeed before Send does anything, and Close releases the
 * port so that Connect can open a new one.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;

namespace PrilaDex.Connections
{
    class SerialComm
    {
        SerialPort sPort;
        /// <summary>
        /// Only one handler is held: registering replaces the previous one, and
        /// ClearReceivedDelegate stops delivery.
        /// </summary>
        InternalReceivedDelegate receivedDelegate;
        byte[] recvBuff = new byte[1024];

        public SerialComm()
        {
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
        /// The settings are fixed at 8 data bits, no parity and one stop bit. When a port object
        /// already exists, it is reused without applying the new name or baud rate, and its open
        /// state is returned. Any exception closes and drops the port and yields false.
        /// </summary>
        public bool Connect(string portName, int baudRate)
        {
            try
            {
                if (sPort == null)
                {
                    sPort = new SerialPort();
                    sPort.DataReceived += new SerialDataReceivedEventHandler(sPort_DataReceived);
                    sPort.PortName = portName;
                    sPort.BaudRate = baudRate;
                    sPort.DataBits = 8;
                    sPort.Parity = Parity.None;
                    sPort.StopBits = StopBits.One;
                    sPort.Open();
                }

                if (sPort.IsOpen)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[SerialComm Connect]" + ex);
                Close();
                return false;
            }
        }

        /// <summary>
        /// Leaves sPort null in every case, so the next Connect builds a fresh port.
        /// </summary>
        public void Close()
        {
            if (sPort != null && sPort.IsOpen)
            {
                sPort.Close();
            }

            if (sPort != null)
            {
                sPort.Dispose();
            }

            sPort = null;
        }

        public bool IsOpen()
        {
            if (sPort == null)
                return false;
            return sPort.IsOpen;
        }

        /// <summary>
        /// Does nothing when the port is not open, and write errors are swallowed, so the caller
        /// gets no sign of failure. The packet goes out as uppercase hex with no separators
        /// followed by the port's NewLine: 0x02, 0xAB is sent as "02AB".
        /// </summary>
        public void Send(byte[] packet)
        {
            if (sPort == null || !sPort.IsOpen)
                return;

            try
            {
                Debug.WriteLine("Sent message to " + sPort.PortName + " : " + RFMessage.ByteToHexString(packet));

                string str = BitConverter.ToString(packet).Replace("-", "");

                sPort.WriteLine(str);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread; a ReadLine or parse failure is swallowed, so that
        /// line is lost. One event may stand for several lines, so every line already received
        /// is read.
        /// </summary>
        private void sPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                do
                {
                    string str = sPort.ReadLine();
                    Debug.WriteLine("Recv message to " + sPort.PortName + " : " + str);
                    RFMessage msg = RFMessage.Parse(str);

                    receivedDelegate?.Invoke(msg);
                } while (sPort.BytesToRead > 0);
            }
            catch
            {
            }
        }
    }
}
