using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Drawing.Design;
using System.Text;
using System.Timers;

namespace Mivatix.Gps
{
    /// <summary>
    /// Talks to the modem over one serial port; a 100 ms timer polls for replies and sends periodic
    /// requests, and replies are matched by a three-byte identifier that follows the value.
    /// </summary>
    public class Satel
    {
        /// <summary>
        /// Each value packs three consecutive received bytes big-endian, first byte in bits 16-23,
        /// and Parse compares against it directly.
        /// </summary>
        private enum SL_Identifier:int
        {
            Freq = 0x4D487A,
            FStr = 0x64426D
        }

        /// <summary>
        /// Field strength bounds in dBm; nothing in this class clamps parsed values to them.
        /// </summary>
        public const int MINIMUM_FIELD_STRENGTH = -118;
        public const int MAXIMUM_FIELD_STRENGTH = -49;

        private readonly ASCIIEncoding encoder;
        private readonly SerialPort serialPort;
        private readonly Timer serialPortTimer;

        /// <summary>
        /// Unparsed bytes carried between timer ticks; Connect sets it to an empty array, so Parse
        /// throws on null if called before Connect.
        /// </summary>
        public Byte[] rxBuffer;
        private string fieldStrength;
        private string frequency;
        public int cntUnknownId;
        public int cntFStrId;
        public int cntFreqId;
        private int cntPolling;

        private bool autoPollFieldStrength;
        private bool autoPollFrequency;
        private bool isM3TR1;

        /// <summary>
        /// Constructor for the Satel class
        /// </summary>
        public Satel()
        {
            encoder = new ASCIIEncoding();
            serialPort = new SerialPort();
            // Tick period of 100 ms; field strength is then requested every tick and frequency
            // every fifth tick, about every 500 ms.
            serialPortTimer = new Timer(100);
            serialPortTimer.Elapsed += this.serialPortTimer_Elapsed;
        }

        public event DataReceiveHandler DataReceived;

        /// <summary>
        /// Called when a timer on the serial port has elapsed. 
        /// If new incoming data is available, this is parsed to retreive the freq en field strength ID's.
        /// In case enabled, this function sends a request command to the satel periodically
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serialPortTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Ticks can still arrive after Disconnect has closed the port, so a closed port is
            // skipped here.
            if (serialPort == null) return;
            if (!serialPort.IsOpen) return;

            // Kept in 0..99 so it never overflows; 100 is a multiple of 5, so the every-fifth-tick
            // cadence for frequency has no gap at wraparound.
            cntPolling = (cntPolling + 1) % 100;
            if (AutoPollFieldStrength) RequestFieldStrength();
            if (AutoPollFrequency && cntPolling % 5 == 0) RequestFrequency();
            // Only bytes already buffered are read, so a reply split across ticks is completed
            // from rxBuffer on a later tick.
            int bytesReceived = serialPort.BytesToRead;
            if (bytesReceived == 0) return;
            byte[] readBuffer = new byte[bytesReceived];
            serialPort.Read(readBuffer, 0, bytesReceived);
            // Parse or subscriber errors are only logged, so the timer keeps running on the next
            // tick.
            try
            {
                Parse(readBuffer);
                if (DataReceived != null) DataReceived();
            }
            catch (Exception ee)
            {
                System.Diagnostics.Debug.WriteLine(string.Format("Satel error: {0}", ee.Message));
            }
        }

        /// <summary>
        /// Parses the serial buffer for incoming messages, in search for the freq and field strength
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int Parse(Byte[] data)
        {
            // Appends data to the leftover bytes, extracts every recognised reply ending before
            // its identifier, stores its text and keeps the rest for the next call.
            SL_Identifier frameId;

            // Concatenate the new data with data leftovers from old messages.
            var newArray = new Byte[rxBuffer.Length + data.Length];
            Array.Copy(rxBuffer, newArray, rxBuffer.Length);
            Array.Copy(data, 0, newArray, rxBuffer.Length, data.Length);
            rxBuffer = newArray;

            // Each pass reads three bytes at rxIdx, so the bound is checked before it.
            int rxIdx = 0;
            while (rxIdx < rxBuffer.Length - 2)
            {
                // Get the header information at next position (the first loop is only usefull when the answer is delayed compared to the request)
                frameId = (SL_Identifier)((rxBuffer[rxIdx] & 0xff) << 16 | (rxBuffer[rxIdx + 1] & 0xff) << 8 | rxBuffer[rxIdx + 2]);

                // Only identifiers in SL_Identifier are handled; any other position just advances
                // the index.
                if (Enum.IsDefined(frameId.GetType(), frameId))
                {
                    try
                    {
                        // Get the position and size of the answer message in the received buffer
                        int messageStart = 0, lenMsg = 0;
                        switch (frameId)
                        {
                            case SL_Identifier.FStr:
                                // Field strength text sits before its identifier; a '-' four bytes
                                // back selects a 7-byte message, otherwise 8 bytes from five back.
                                if (rxBuffer[rxIdx - 4] == '-')
                                {
                                    messageStart = rxIdx - 4;
                                    lenMsg = 7;
                                }
                                else
                                {
                                    messageStart = rxIdx - 5;
                                    lenMsg = 8;
                                }
                                break;
                            case SL_Identifier.Freq:
                                // Frequency text takes the 10 bytes before the identifier plus the
                                // identifier itself, 13 bytes in all.
                                messageStart = rxIdx - 10;
                                lenMsg = 13;
                                break;
                        }
                        // A reply cut off at the buffer start has no whole text to decode.
                        if (messageStart < 0) throw new IndexOutOfRangeException("Satel reply cut off at the buffer start");

                        // Follow rest of the data in two separate arrays: message and leftover buffer
                        Byte[] msg = new Byte[lenMsg];
                        // Bytes before messageStart are dropped, so any garbage ahead of a
                        // recognised reply is discarded with it.
                        Byte[] newBuffer = new Byte[rxBuffer.Length - messageStart - lenMsg];
                        int idx = 0;
                        foreach (byte b in rxBuffer)
                        {
                            if (idx >= messageStart)
                            {
                                if ((idx >= messageStart) & (idx < messageStart + lenMsg))
                                    msg[idx - messageStart] = b;
                                else
                                    newBuffer[idx - messageStart - lenMsg] = b;
                            }
                            ++idx;
                        }

                        // Decode the received data
                        switch (frameId)
                        {
                            case SL_Identifier.Freq:
                                cntFreqId++;
                                frequency = encoder.GetString(msg);
                                break;
                            case SL_Identifier.FStr:
                                cntFStrId++;
                                FieldStrength = encoder.GetString(msg);
                                break;
                        }

                        rxBuffer = newBuffer;
                        // Restarts the scan at 0 after the increment below, since the buffer has
                        // been replaced.
                        rxIdx = -1;
                    }
                    catch (Exception ee)
                    {
                        // The cut-off reply is skipped and the scan goes on past its identifier.
                        Console.WriteLine(ee.Message);
                    }

                }
                // Counts every scanned position that did not end in a decode, not only unknown
                // frames.
                cntUnknownId++;
                ++rxIdx;
            }

            // Prevent the buffer from becoming too large in memory
            if (rxBuffer.Length > 1000)
            {
                rxBuffer = new Byte[0];
            }

            return 0;
        }

        public String FieldStrength { get { return fieldStrength; } private set { fieldStrength = value; } }

        /// <summary>
        /// Reading returns the last parsed reply; writing sends the value to the unit and does not
        /// update the stored text.
        /// </summary>
        public String Frequency
        {
            get { return frequency; }
            set
            {
                if (serialPort.IsOpen)
                {
                    // The M3TR1 model gets an extra "SL&C=" with the same value first, and 100 ms
                    // before the "SL&F=" command.
                    if (IsSatelM3TR1)
                    {
                        serialPort.Write("SL&C=" + value);
                        System.Threading.Thread.Sleep(100);
                    }
                    serialPort.Write("SL&F=" + value);
                }
            }
        }

        /// <summary>
        /// The enum's numeric value is sent as the setting; nothing is written while the port is
        /// closed.
        /// </summary>
        public SatelProtocol Protocol { set { if (serialPort.IsOpen) { serialPort.Write("SL@S=" + (Int32)value); } } }

        public SatelChannelSpacing ChannelSpacing { set { if (serialPort.IsOpen) { serialPort.Write("SL&W=" + (Int32)value); } } }


        public void RequestFieldStrength()
        {
            if (serialPort.IsOpen)
            {
                // The reply is not awaited here; it is picked up by the timer's Parse.
                serialPort.Write("SL@R?");
            }
        }

        public void RequestFrequency()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Write("SL&F?");
            }
        }

        /// <summary>
        /// Generic funtion to send commands to the satel unit 
        /// </summary>
        /// <param name="message"></param>
        public void Request(string message)
        {
            if (serialPort.IsOpen)
            {
                serialPort.Write(message);
            }
        }

        /// <summary>
        /// Start programming of the satel unit.
        /// </summary>
        public void Program()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Write("SL**>");
            }
        }

        /// <summary>
        /// Connects with the satel unit
        /// </summary>
        /// <param name="Port"></param>
        /// <param name="baudrate"></param>
        public void Connect(string Port, int baudrate)
        {
            // Settings apply only when not open; calling Connect again while open keeps the old
            // port and baud rate.
            if (!serialPort.IsOpen)
            {
                serialPort.PortName = Port;
                serialPort.BaudRate = baudrate;
                serialPort.Parity = Parity.None;
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;

                try
                {
                    // Clears leftovers from an earlier session before reading starts.
                    rxBuffer = new Byte[0];
                    serialPort.Open();
                    serialPortTimer.Start();
                }
                catch (Exception e)
                {
                    // Rewraps the failure with only its message; the original exception and stack
                    // trace are not kept.
                    throw new Exception(string.Format("Satel error: {0}", e.Message));
                }
            }
        }

        /// <summary>
        /// Disconnect from the satell unit
        /// </summary>
        public void Disconnect()
        {
            if (serialPort.IsOpen)
            {
                // The timer is stopped before closing so no new tick starts reading the port as it
                // closes.
                serialPortTimer.Stop();
                serialPort.Close();
            }
        }

        /// <summary>
        /// Informs currently connected
        /// </summary>
        public bool IsOpen { get { return serialPort.IsOpen; } }

        public bool AutoPollFieldStrength { get { return autoPollFieldStrength; } set { autoPollFieldStrength = value; } }

        public bool AutoPollFrequency { get { return autoPollFrequency; } set { autoPollFrequency = value; } }

        public bool IsSatelM3TR1 { get { return isM3TR1; } set { isM3TR1 = value; } }


    }
}
