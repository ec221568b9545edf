/*
 * Drives a radio modem over a serial port. It opens the port, switches the modem into command mode
 * by sending three 0x2B bytes, and writes short request frames made of SOH, a type byte, optional
 * data and a checksum. Replies are decoded into settings, signal strength, temperature, voltage
 * and counters. A 200 ms timer bound to the caller's form runs the timed phases (command-mode
 * entry, programming, protocol change) and otherwise polls signal strength. Serial input is moved
 * onto the same thread, appended to RxBuffer and parsed, with each reply checked for length and
 * checksum in msgBase, and results leave through events.
 */
using System;
using System.Text;

using System.IO.Ports;
using System.Timers;
using System.ComponentModel;

namespace Mivatix.Gps
{
    /// <summary>
    /// Configuration of ADL transmitter, control of transmitter/receiver, data reception...
    /// </summary>
    public class ADLConfig : IDisposable
    {
        /// <summary>
        /// Message Identification
        /// </summary>
        private const Byte SOH = 0x01;

        /// <summary>
        /// MaxChannel number.
        /// </summary>
        private const Byte MAX_CHANNEL = 31;

        #region Requests timer line

        /// <summary>
        /// Created once in the constructor and left disabled until CommandMode, Program or
        /// RequestTimer turns it on. Reset turns it off, which also halts every timed phase in
        /// requestTimer_Elapsed.
        /// </summary>
        private readonly Timer requestTimer;
        /// <summary>
        /// Tick period in milliseconds. The wait counts in requestTimer_Elapsed are in ticks: a
        /// count of 6 ends on the 8th tick, about 1.6 s, and 25 ends on the 27th, about 5.4 s.
        /// </summary>
        private const double REQ_INTERVAL = 200;

        #endregion

        /// <summary>
        /// ID of last message causing check sum error
        /// </summary>
        public Byte checkSumErrorID = 0x00;

        #region Counters

        /// <summary>
        /// Public struct field, so handlers increment its members in place. Parse copies and
        /// restores the whole struct to undo a count for a frame that has not fully arrived. Code
        /// reading it from outside gets a snapshot copy, not a live view.
        /// </summary>
        public ADLMessageCounter MsgCounter;

        #endregion

        /// <summary>
        /// Tick counter for the wait after the Protocol setter; it only matters while
        /// isChangingProtocol is true.
        /// </summary>
        private int cntChangingProtocol;
        /// <summary>
        /// Running count of replies whose checksum did not match, raised in msgBase; nothing in
        /// this class resets it.
        /// </summary>
        public int cntCheckSumError = 0;
        /// <summary>
        /// Ticks since CommandMode = true sent the 0x2B bytes; that setter resets it to 0.
        /// </summary>
        private int cntCommandMode = 0;
        /// <summary>
        /// Ticks since Program started; Program and the end of the wait reset it.
        /// </summary>
        private int cntProgramming = 0;
        /// <summary>
        /// Set by the Protocol setter. While it is true and no earlier phase is running, the timer
        /// skips RSSI polls and, after its wait, re-enters command mode.
        /// </summary>
        private bool isChangingProtocol = false;
        /// <summary>
        /// Gate for every request method and setter. Only the timer sets it true, at the end of the
        /// entry wait. Connect, Reset and CommandMode on a closed port clear it.
        /// </summary>
        private bool isCommandModeEnabled = false;
        /// <summary>
        /// While true, Request drops every frame, and the timer counts the entry wait instead of
        /// doing anything else.
        /// </summary>
        private bool isGoingIntoCommandMode = false;

        // States
        private bool isProgramming = false;
        /// <summary>
        /// Total of bytes taken from the port. It is never reset, so it spans reconnects.
        /// </summary>
        private int nBytesReceived;
        /// <summary>
        /// Unparsed input: bytes Parse kept from earlier reads (fewer than 3 bytes, the last 3
        /// bytes, or an incomplete frame from its SOH), with new bytes appended after them. It
        /// starts empty, so the Length checks never see null.
        /// </summary>
        private Byte[] RxBuffer = new Byte[0];
        /// <summary>
        /// Set by msgBase when the frame at index has not fully arrived, so Parse keeps it from its
        /// SOH for the next read.
        /// </summary>
        private bool isFrameIncomplete = false;

        // Fields
        private SerialPort serialConn;
        /// <summary>
        /// Last values decoded from get replies, all at their defaults until the matching reply
        /// arrives. Handlers assign its members directly. That compiles only because Settings is a
        /// field: as a property, it would return a struct copy and Settings.x = ... would be
        /// rejected.
        /// </summary>
        private ADLSettings Settings;
        /// <summary>
        /// Raw signed 16-bit value from the latest 0xC6 reply.
        /// </summary>
        private int signalStrength;
        /// <summary>
        /// Decoded from a reply in tenths.
        /// </summary>
        private float temperature;
        /// <summary>
        /// Decoded from a reply in hundredths.
        /// </summary>
        private float voltage;

        /// <summary>
        /// ID of last message causing unknown message error
        /// </summary>
        public Byte unknownMessageID = 0x00;

        /// <summary>
        /// Min/Max signal strength values in dBm 
        /// </summary>
        public const int MINIMUM_FIELD_STRENGTH = -118;
        public const int MAXIMUM_FIELD_STRENGTH = -99;

        /// <summary>
        /// Used to read data received
        /// </summary>
        public event DataReceiveHandler DataReceived;

        /// <summary>
        /// Raised once per get reply that passes the checksum, so RequestAllSettings can raise it
        /// up to twelve times. The frequency reply raises it only when its status byte is 0.
        /// </summary>
        public event SettingsReceiveHandler SettingsReceived;

        /// <summary>
        /// Raised from msgBase after checkSumErrorID and cntCheckSumError are updated. The bad
        /// frame is skipped whatever the handler does.
        /// </summary>
        public event CheckSumErrorHandler CheckSumError;

        /// <summary>
        /// Carries progress and error text. It is raised synchronously in the middle of sends,
        /// timer ticks and parsing.
        /// </summary>
        public event StatusMessageHandler StatusMessageReceived;

        /// <summary>
        /// Raised with true by the timer when the entry wait ends. Reset raises it with false just
        /// before it writes the reset frame, without waiting for any reply.
        /// </summary>
        public event CommandModeChangeHandler CommandModeChanged;

        /// <summary>
        /// form is used as the timer's SynchronizingObject, so Elapsed, and every event raised from
        /// it, runs on the form's thread. Serial replies are handed to the same thread.
        /// </summary>
        public ADLConfig(ISynchronizeInvoke form)
        {           
            // A null form leaves Elapsed on thread-pool threads, and serialConn_DataReceived then
            // parses on the serial port's own thread.
            requestTimer = new Timer { SynchronizingObject = form };
            requestTimer.Elapsed += new ElapsedEventHandler(requestTimer_Elapsed);
            // The timer is not started here; Enabled stays false until command-mode entry, Program
            // or RequestTimer turns it on.
            requestTimer.Interval = REQ_INTERVAL;

            nBytesReceived = 0;
            // Set before any connection so that the first normal tick after command mode is
            // entered polls RSSI.
            AutoRequestRSSI = true; //Default
        }

        #region IDisposable Members

        /// <summary>
        /// Frees the timer and the port without the warm reset that Disconnect sends to leave
        /// command mode. Disconnect must be called first for that frame to go out.
        /// </summary>
        public void Dispose()
        {
            // Either field may still be null if Connect was never called.
            if (requestTimer != null) requestTimer.Dispose();
            if (serialConn != null) serialConn.Dispose();
        }

        #endregion

        #region COM connection

        /// <summary>
        /// Reuses one SerialPort per instance so that the DataReceived handler is attached only
        /// once. On a later call the open port is closed first, with the command-mode exit, because
        /// the port name can't be changed while the port is open. Open failures of the two caught
        /// kinds become status text, not exceptions, and IsConnected then stays false.
        /// </summary>
        public void Connect(string port, int baudrate)
        {
            // Create a new SerialPort object with default settings
            if (serialConn == null)
            {
                serialConn = new SerialPort();
                serialConn.DataReceived += serialConn_DataReceived;
            }
            else
            {
                // Disconnect writes the warm reset only if command mode was enabled and no
                // programming is running.
                Disconnect();
            }
            // A freshly opened port starts outside command mode. CommandMode = true must be set
            // before any request or setter will send.
            isCommandModeEnabled = false;

            serialConn.PortName = port;
            serialConn.BaudRate = baudrate;
            // Eight data bits, no parity, one stop bit, no flow control.
            serialConn.Parity = System.IO.Ports.Parity.None;
            serialConn.DataBits = 8;
            serialConn.StopBits = StopBits.One;
            serialConn.Handshake = Handshake.None;

            // Open the serial port
            try
            {
                serialConn.Open();
                if (StatusMessageReceived != null) StatusMessageReceived("COM opened");
            }
            catch (System.IO.IOException exc)
            {
                // Exception types other than the two caught here pass to the caller.
                if (StatusMessageReceived != null) StatusMessageReceived("ADL connection error: " + exc.Message);
            }
            catch (UnauthorizedAccessException exc)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("ADL connection error: " + exc.Message);
            }
            
        }

        /// <summary>
        /// Does nothing when no port was ever created or the port is already closed.
        /// </summary>
        public void Disconnect()
        {
            if (serialConn == null) return;

            // The reset must be written while the port is still open. If Reset refuses because
            // programming is running, no frame is sent and isCommandModeEnabled stays true until
            // the next Connect clears it.
            if (serialConn.IsOpen == true)
            {
                // EXIT COMMAND MODE
                CommandMode = false;

                //Close the serial port
                serialConn.Close();

                if (StatusMessageReceived != null) StatusMessageReceived("COM closed");
            }
        }

        /// <summary>
        /// Gives the same result as IsConnected: false until Connect has created the port.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (serialConn != null) return serialConn.IsOpen;
                else return false;
            }
        }

        #endregion

        #region Request messages

        /// <summary>
        /// Sends the query only in command mode and silently does nothing otherwise. The 0xC6 reply
        /// updates SignalStrength without raising SettingsReceived, so readers pick it up on
        /// DataReceived.
        /// </summary>
        public void RequestRSSI()
        {
            if (isCommandModeEnabled)
            {
                // The checksum byte is 0xFF minus the type byte: 0xFF − 0x46 = 0xB9.
                Byte[] message = {SOH, 0x46, 0xB9};
                Request(message);
            }
        }

        /// <summary>
        /// Writes twelve get requests back to back without waiting. Parse matches each reply by its
        /// type byte, which is the request type plus 0x80 (0x02 is answered by 0x82). Each reply
        /// raises SettingsReceived on its own, so the settings are complete only after all twelve
        /// have arrived.
        /// </summary>
        public void RequestAllSettings()
        {
            if (isCommandModeEnabled)
            {
                Byte[] message;

                // Each fixed frame already holds its checksum; here 0xFF − 0x02 = 0xFD.
                message = new Byte[] {SOH, 0x02, 0xFD};    //Get Baudrate
                Request(message);

                message = new Byte[] {SOH, 0x04, 0xFB};    //Get Channel
                Request(message);

                message = new Byte[] {SOH, 0x0A, 0xF5};    //Get Forward Error Correction
                Request(message);

                message = new Byte[] {SOH, 0x17, 0xE8};    //Get Parity
                Request(message);

                message = new Byte[] {SOH, 0x2A, 0xD5};    //Get Squelch
                Request(message);

                message = new Byte[] {SOH, 0x2C, 0xD3};    //Get Modulation
                Request(message);

                message = new Byte[] { SOH, 0x55, 0xAA };  //Get Carrier Sense Multiple Access mode
                Request(message);

                message = new Byte[] {SOH, 0x0C, 0xF3};    //Get Scrambling
                Request(message);

                message = new Byte[] {SOH, 0x06, 0xF9};    //Get Link Speed
                Request(message);

                message = new Byte[] {SOH, 0x08, 0xF7};    //Get Protocol
                Request(message);

                message = new Byte[] {SOH, 0x36, 0xC9};    //Get Bandwidth
                Request(message);

                message = new Byte[] {SOH, 0x3C, 0xC3};    //Get Frequency
                Request(message);

                // Reported after all twelve writes. Any of the writes may have been dropped by
                // Request with its own status text, for example while a command-mode entry is in
                // progress.
                if (StatusMessageReceived != null) StatusMessageReceived("Request settings");

            }
            else
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Can't get settings (command mode disabled)");
            }
        }

        /// <summary>
        /// Type 1 sends a warm reset, 2 a hard reset and any other value a cold reset. It refuses
        /// and returns false outside command mode or while programming. True means the frame was
        /// passed to Request, not that the modem confirmed it; the 0x9D reply only reports a
        /// failure.
        /// </summary>
        public bool Reset(Byte type)
        {
            if (isCommandModeEnabled && !isProgramming)
            {
                // Requests has to be disabled because the radio restartes before it can answer.
                requestTimer.Enabled = false;
                if (StatusMessageReceived != null) StatusMessageReceived("Timer disabled");

                // Reset command is send when changing any setting and since after 
                // the reset the radio restartes in receiver mode we set this
                // to false here instead of waiting for if to occur.
                isCommandModeEnabled = false;
                // The flag is cleared before Request, but Request checks only the connection and
                // the entry flag, so this frame still goes out.
                if (CommandModeChanged != null) CommandModeChanged(false);

                Byte[] message;

                // Example: Reset(1) sends {SOH, 0x1D, 0x01, 0xE1}, because 0x1D + 0x01 = 0x1E and
                // 0xFF − 0x1E = 0xE1.
                switch (type)
                {
                    case 1:
                        message = new Byte[] { SOH, 0x1D, 0x01, 0xE1 };
                        if (StatusMessageReceived != null) StatusMessageReceived("Warm reset command send...");
                        break;

                    case 2:
                        message = new Byte[] { SOH, 0x1D, 0x02, 0xE0 };
                        if (StatusMessageReceived != null) StatusMessageReceived("Hard reset command send...");
                        break;

                    // Every value other than 1 and 2, including 0, lands here.
                    default:
                        message = new Byte[] { SOH, 0x1D, 0x00, 0xE2 };
                        if (StatusMessageReceived != null) StatusMessageReceived("Cold reset command send...");
                        break;
                }

                // With the timer stopped, nothing re-enters command mode on its own. CommandMode =
                // true must be set again, and that restarts the timer.
                Request(message);

                return true;
            }
            else
            {
                if (!isCommandModeEnabled && StatusMessageReceived != null) StatusMessageReceived("No reset (not in command mode)");
                if (isProgramming && StatusMessageReceived != null) StatusMessageReceived("No reset (programming)");
                return false;
            }
        }

        /// <summary>
        /// Sends the program command and starts the programming wait of about 5.4 s in the timer.
        /// While isProgramming is true, Reset refuses and RSSI polling is suspended. Outside
        /// command mode it sends nothing and returns false.
        /// </summary>
        public bool Program()
        {
            if (isCommandModeEnabled)
            {
                isProgramming = true;
                cntProgramming = 0;

                Byte[] message = {SOH, 0x1E, 0xE1};
                Request(message);

                // The timer may be off after Reset or RequestTimer = false. Without ticks,
                // isProgramming would never clear.
                if (!requestTimer.Enabled)
                {
                    requestTimer.Enabled = true;
                    if (StatusMessageReceived != null) StatusMessageReceived("Timer enabled");
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the frame only when the port is open and no command-mode entry is under way.
        /// Otherwise the frame is dropped, not queued, and a status message gives the reason. The
        /// checks run on every call, so a setter's set frame and its follow-up query are decided
        /// separately.
        /// </summary>
        private void Request(Byte[] message)
        {
            if (IsConnected && !isGoingIntoCommandMode)
            {
                serialConn.Write(message, 0, message.Length);
            }

            // Both messages can come from one call when the port is closed during an entry.
            if (IsConnected == false && StatusMessageReceived != null) StatusMessageReceived("Can't send request (not connected)");

            // The command mode request want to send data and the RF modem is receiving data, 
            // isGoingIntoCommandMode is true --> no request can be done
            if (isGoingIntoCommandMode && StatusMessageReceived != null) StatusMessageReceived("Can't send request (command mode request)");
        }
        #endregion

        /// <summary>
        /// Handles one phase per tick, in priority order: command-mode entry, then programming,
        /// then protocol change, then the RSSI poll. A later phase waits for the earlier ones to
        /// end. For example, a protocol change started during programming only begins its count
        /// once programming is done.
        /// </summary>
        private void requestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            int waitTime;

            // Enables command mode after approximately 1 sec
            if (isGoingIntoCommandMode)
            {
                waitTime = 6; // waitTime * 200 ms between each request
                // The check comes before the increment. Ticks 1–7 see counts 0–6, and the 8th sees
                // 7 and enables command mode, about 1.6 s after the 0x2B bytes were sent.
                if (cntCommandMode > waitTime)
                {
                    isGoingIntoCommandMode = false;
                    isCommandModeEnabled = true;
                    // From here on Request sends again, and later ticks poll RSSI if
                    // AutoRequestRSSI is set.
                    if (CommandModeChanged != null) CommandModeChanged(true);
                }
                ++cntCommandMode;
            }

            // Counts until programming is done (Approximate time: 5 Sec)
            else if (isProgramming)
            {
                // Only the first tick of a programming run reports the start.
                if (cntProgramming == 0 && StatusMessageReceived != null) StatusMessageReceived("Programming...");

                waitTime = 25; // waitTime * 200 ms between each request
                // The counter must exceed 25, so it ends on the 27th tick, about 5.4 s. Program
                // resets it to 0, so the next Program reports "Programming..." again.
                if (cntProgramming > waitTime)
                {
                    cntProgramming = 0;
                    isProgramming = false;
                    if (StatusMessageReceived != null) StatusMessageReceived("Programming done!");
                }
                ++cntProgramming;
            }

            // Waits until command mode is reinitiated after protocol change
            else if (isChangingProtocol)
            {
                waitTime = 6; // waitTime * 200 ms between each request
                // Same count as the entry wait: the 8th tick after the Protocol setter ends this
                // wait.
                if (cntChangingProtocol > waitTime)
                {
                    isChangingProtocol = false;
                    // The ++ below still runs and leaves the counter at 1, which the next Protocol
                    // setter overwrites with 0.
                    cntChangingProtocol = 0;

                    // Sends the 0x2B bytes again and starts a new entry wait, so command mode
                    // returns about 1.6 s later, roughly 3.2 s after the protocol was set. On a
                    // closed port it only clears isCommandModeEnabled.
                    CommandMode = true;
                }
                ++cntChangingProtocol;
            }

            // Normal request
            else if (isCommandModeEnabled && AutoRequestRSSI)
            {
                // Send the binary data in a byte array
                Byte[] message;

                // Same frame as RequestRSSI, sent once per tick while no timed phase is running.
                message = new Byte[] { SOH, 0x46, 0xB9 };
                Request(message);
            }
        }

        #region EventHandlers

        /// <summary>
        /// Runs on the form's thread when one is bound, else on the serial port's worker thread.
        /// Parse, the handlers and every event they raise, including DataReceived, run on that thread.
        /// </summary>
        private void serialConn_DataReceived(object sender, EventArgs e)
        {
            // Takes the form from the timer so that both handlers share one thread. BeginInvoke
            // queues this same handler on that thread and returns at once; the queued call finds
            // InvokeRequired false and does the work.
            ISynchronizeInvoke form = requestTimer.SynchronizingObject;
            if (form != null && form.InvokeRequired)
            {
                form.BeginInvoke(new EventHandler(serialConn_DataReceived), new object[] { sender, e });
                return;
            }

            // Wait for transmission to complete before reading.
            // Important note! The SerialPort C# class implements the read timeout functionality in an
            // unexpected manner where the thread is halted until the receive timout occurs. Therefor the Read
            // method, which will read whatever is in the buffer and return, has to be used to capture the data
            // rather than ReadLine (which will wait for the EOL character).
            System.Threading.Thread.Sleep(50); //Wait 50 ms

            // Make sure the serial port is there to avoid exception
            if (serialConn == null || serialConn.IsOpen == false || serialConn.BytesToRead <= 0) return;
            
            // Snapshot of the count. Bytes that arrive after this point stay in the port for a
            // later call.
            int nToRead = serialConn.BytesToRead;
            // Example: 2 bytes kept from last time plus 3 new ones give a 5-byte rxTemp with the
            // old bytes first, so a frame split across reads lines up again.
            int nRxBuffer = RxBuffer.Length;

            // Add old data to temp RxData
            var rxTemp = new Byte[nRxBuffer + nToRead];
            Array.Copy(RxBuffer, 0, rxTemp, 0, nRxBuffer);
            
            // Read datafrom serial into new array [oldData + newData] --> rxTemp
            serialConn.Read(rxTemp, nRxBuffer, nToRead);

            // Save new data in Rx buffer.
            RxBuffer = rxTemp;

            // Counts the bytes requested from the port.
            nBytesReceived += nToRead;
            
            // Parse 
            Parse();

            // Update GUI
            if (DataReceived != null) DataReceived();
        }

        #endregion

        #region Parse method

        /// <summary>
        /// Scans RxBuffer for SOH bytes and dispatches on the type byte that follows. The handler
        /// moves index to the frame's last byte, and ++index steps past it. Other bytes and unknown
        /// types advance one byte at a time. Example: {01 C6 FF 8E AC} runs msgGetRSSI, index goes
        /// to 4 and then 5, the loop ends, and the kept tail is empty. With {01 C6 FF}, msgBase
        /// marks the frame incomplete and all 3 bytes are kept.
        /// </summary>
        private void Parse()
        {
            // Message identifier + type (2 bytes) + check sum (1 byte) = 3 bytes
            if (RxBuffer.Length < 3) return;

            // RxBuffer.Length >= 3 here, so reading index + 1 on the first pass stays in range.
            // Later passes keep index <= Length - 4.
            int index = 0;
            // Cleared on each call. msgBase sets it, and the loop stops at the first incomplete
            // frame.
            isFrameIncomplete = false;


            do
            {
                if (RxBuffer[index] == SOH) // Start of message
                {
                    // Replies carry the request type plus 0x80, so 0xC6 answers the 0x46 RSSI
                    // query.
                    Byte type = RxBuffer[index + 1];  // Message ID
                    // ADLMessageCounter is a struct, so this copy is taken before the handler
                    // bumps its counter. Restoring it below undoes that bump for an incomplete
                    // frame.
                    ADLMessageCounter counted = MsgCounter;

                    switch (type)
                    {
                        case 0x81:
                            msgSetBaud(ref index);
                            break;
                        case 0x82:
                            msgGetBaud(ref index);
                            break;
                        case 0x83:
                            msgSetChan(ref index);
                            break;
                        case 0x84:
                            msgGetChan(ref index);
                            break;
                        case 0x85:
                            msgSetLink(ref index);
                            break;
                        case 0x86:
                            msgGetLink(ref index);
                            break;
                        case 0x87:
                            msgSetProt(ref index);
                            break;
                        case 0x88:
                            msgGetProt(ref index);
                            break;
                        case 0x89:
                            msgSetFec(ref index);
                            break;
                        case 0x8A:
                            msgGetFec(ref index);
                            break;
                        case 0x8B:
                            msgSetScram(ref index);
                            break;
                        case 0x8C:
                            msgGetScram(ref index);
                            break;
                        case 0x96:
                            msgSetPar(ref index);
                            break;
                        case 0x97:
                            msgGetPar(ref index);
                            break;
                        case 0x9D:
                            msgReset(ref index);
                            break;
                        case 0x9E:
                            msgProgram(ref index);
                            break;
                        case 0xA9:
                            msgSetSqlch(ref index);
                            break;
                        case 0xAA:
                            msgGetSqlch(ref index);
                            break;
                        case 0xAB:
                            msgSetMod(ref index);
                            break;
                        case 0xAC:
                            msgGetMod(ref index);
                            break;
                        case 0xC6:
                            msgGetRSSI(ref index);
                            break;
                        case 0xD0:
                            msgGetTemp(ref index);
                            break;
                        case 0xD3:
                            msgGetVolt(ref index);
                            break;
                        case 0xD4:
                            msgSetCSMA(ref index);
                            break;
                        case 0xD5:
                            msgGetCSMA(ref index);
                            break;
                        case 0xF0:
                            msgSetBandwidth(ref index);
                            break;
                        case 0xB6:
                            msgGetBandwidth(ref index);
                            break;
                        case 0xB9:
                            msgSetFreq(ref index);
                            break;
                        case 0xBC:
                            msgGetFreq(ref index);
                            break;

                        default: // Message ID Unknown
                            // Only the type byte is recorded. The rest of the frame is then
                            // scanned byte by byte like any other data, so a data byte equal to
                            // SOH can start a new match.
                            MsgCounter.unKnown += 1;

                            unknownMessageID = type;
                            break;
                    }
                    // A frame that has not fully arrived is counted once it is complete.
                    if (isFrameIncomplete) MsgCounter = counted;
                }
                // After a handled frame, index sits on its checksum, so this moves to the byte
                // after the frame. After an incomplete frame, msgBase stepped index back one, so
                // this lands on its SOH.
                ++index;
            } while (index <= RxBuffer.Length - 4 && !isFrameIncomplete); //Parse while a 4-byte reply fits

            // The rest of the buffer must be saved if it contains parts of a response
            int rLength = RxBuffer.Length - index;
            // Keeps the last 3 bytes, or an incomplete frame from its SOH, enough for the start of
            // a reply. If a handler moved index to the end, the tail is empty.
            var rData = new Byte[rLength];
            // Example: in a 10-byte buffer whose scan ends at index 7, bytes 7–9 become the new
            // RxBuffer.
            Array.Copy(RxBuffer, index, rData, 0, rLength);

            RxBuffer = rData;
        }


        #region Check sum calculation

        /// <summary>
        /// Calculates the 8 bits check sum (char) for an ADL message, where the last 
        /// element in the string must contain the check sum itself.
        /// Typically directly after receiving the string.
        /// </summary>
        /// <param name="message">
        /// A <see cref="Byte[]"/> containing the ADL message.
        /// </param>
        /// <returns>
        /// The check sum as a Byte.
        /// </returns>
        private static Byte CheckSum(Byte[] message)
        {
            // Sums every byte except the leading SOH and the trailing byte, then subtracts the sum
            // from 0xFF. In the default unchecked context the cast keeps the low 8 bits, so sums
            // above 0xFF wrap. Example: {01 84 05 76} sums 0x84 + 0x05 = 0x89, and 0xFF − 0x89 =
            // 0x76 matches the last byte.
            int calcSum = 0;

            for (int i = 1; i < message.Length - 1; i++)
                calcSum += message[i];

            return (Byte) (0xFF - calcSum);
        }

        /// <summary>
        /// Calculates the check sum and put in last position in the message.
        /// </summary>
        /// <param name="message">The message.</param>
        private static void CalculateCheckSum(Byte[] message)
        {
            // Computes the same sum as CheckSum but writes it into the last slot, which callers
            // leave as 0x00. Example from Frequency with 450000000: 0x39 + 0x01 + 0x1A + 0xD2 +
            // 0x74 + 0x80 = 538, and 255 − 538 = −283 wraps to 0xE5.
            int calcSum = 0;

            for (int i = 1; i < message.Length - 1; i++)
                calcSum += message[i];

            message[message.Length-1] = (Byte)(0xFF-calcSum);
        }
        #endregion

        #region ADL messages

        /// <summary>
        /// Set replies carry one status byte. Status 0 means accepted and stores nothing; the
        /// follow-up query the setter sends is what updates Settings.
        /// </summary>
        private void msgSetBaud(ref int index)
        {
            // Counted before msgBase. Parse undoes the count for an incomplete frame, so each
            // complete reply is counted once, whether or not its checksum matches.
            MsgCounter.ansSetBaud += 1;

            Byte[] rData = msgBase(ref index, 1);

            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal baudrate selected");
            }
        }

        /// <summary>
        /// Maps the code back to bits per second, the inverse of the Baudrate setter. An unlisted
        /// code stores 0, so Baudrate reads 0 after an unknown answer.
        /// </summary>
        private void msgGetBaud(ref int index)
        {
            MsgCounter.getBaud += 1;

            Byte[] rData = msgBase(ref index, 1);

            // null means a bad checksum or an incomplete frame; in both cases Settings and the
            // event are left alone.
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.baudRate = 19200;
                        break;
                    case 0x01:
                        Settings.baudRate = 9600;
                        break;
                    case 0x02:
                        Settings.baudRate = 4800;
                        break;
                    case 0x03:
                        Settings.baudRate = 2400;
                        break;
                    case 0x04:
                        Settings.baudRate = 1200;
                        break;
                    case 0x08:
                        Settings.baudRate = 38400;
                        break;
                    default:
                        Settings.baudRate = 0;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces the same message.
        /// </summary>
        private void msgSetPar(ref int index)
        {
            MsgCounter.ansSetPar += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal parity selected");
            }
        }

        /// <summary>
        /// Codes 0–2 map to None, Even and Odd. Any other code also stores None, so an unknown
        /// answer looks the same as None.
        /// </summary>
        private void msgGetPar(ref int index)
        {
            MsgCounter.getPar += 1;
            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.parity = PdlParity.None;
                        break;
                    case 0x01:
                        Settings.parity = PdlParity.Even;
                        break;
                    case 0x02:
                        Settings.parity = PdlParity.Odd;
                        break;
                    default:
                        Settings.parity = PdlParity.None;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Status 1 and 2 have their own messages. Status 0 and any other value are silent.
        /// </summary>
        private void msgSetChan(ref int index)
        {
            MsgCounter.ansSetChan += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x01:
                        if (StatusMessageReceived != null) StatusMessageReceived("Illegal channel number");
                        break;
                    case 0x02:
                        if (StatusMessageReceived != null) StatusMessageReceived("Channel not programmed");
                        break;
                }
            }
        }

        /// <summary>
        /// Stores the raw byte without checking it against MAX_CHANNEL. Example: {01 84 05 76} sets
        /// Channel to 5.
        /// </summary>
        private void msgGetChan(ref int index)
        {
            MsgCounter.getChan += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                Settings.channel = rData[0];

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetLink(ref int index)
        {
            MsgCounter.ansSetLink += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal link speed selected");
            }
        }

        /// <summary>
        /// Codes 2–4 map to 4800, 9600 and 19200, and any other code stores 0. The LinkSpeed
        /// setter, by contrast, sends unknown speeds as code 3.
        /// </summary>
        private void msgGetLink(ref int index)
        {
            MsgCounter.getLink += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x02:
                        Settings.linkSpeed = 4800;
                        break;
                    case 0x03:
                        Settings.linkSpeed = 9600;
                        break;
                    case 0x04:
                        Settings.linkSpeed = 19200;
                        break;
                    default:
                        Settings.linkSpeed = 0;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetProt(ref int index)
        {
            MsgCounter.ansSetProt += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal protocol selected");
            }
        }

        /// <summary>
        /// Codes 0x00–0x0A map one to one onto the values the Protocol setter sends; anything else
        /// becomes AdlProtocol.UnKnown.
        /// </summary>
        private void msgGetProt(ref int index)
        {
            MsgCounter.getProt += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.transmissionProtocol = AdlProtocol.TransparentEOTtimeout;
                        break;
                    case 0x01:
                        Settings.transmissionProtocol = AdlProtocol.TransparentEOTcharacter;
                        break;
                    case 0x02:
                        Settings.transmissionProtocol = AdlProtocol.Packet;
                        break;
                    case 0x03:
                        Settings.transmissionProtocol = AdlProtocol.Digipeater;
                        break;
                    case 0x04:
                        Settings.transmissionProtocol = AdlProtocol.FastAsynchronous;
                        break;
                    case 0x05:
                        Settings.transmissionProtocol = AdlProtocol.TrimMarkII;
                        break;
                    case 0x06:
                        Settings.transmissionProtocol = AdlProtocol.TrimTalk;
                        break;
                    case 0x07:
                        Settings.transmissionProtocol = AdlProtocol.Satel;
                        break;
                    case 0x08:
                        Settings.transmissionProtocol = AdlProtocol.TT450S;
                        break;
                    case 0x09:
                        Settings.transmissionProtocol = AdlProtocol.TrimMarkIII;
                        break;
                    case 0x0A:
                        Settings.transmissionProtocol = AdlProtocol.TransparentFST;
                        break;
                    default:
                        Settings.transmissionProtocol = AdlProtocol.UnKnown;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetFec(ref int index)
        {
            MsgCounter.ansSetFEC += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal FEC selected");
            }
        }

        /// <summary>
        /// Only code 1 gives true. Code 0 and unknown codes both store false.
        /// </summary>
        private void msgGetFec(ref int index)
        {
            MsgCounter.getFec += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.forwardErrorCorrection = false;
                        break;
                    case 0x01:
                        Settings.forwardErrorCorrection = true;
                        break;
                    default:
                        Settings.forwardErrorCorrection = false;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetScram(ref int index)
        {
            MsgCounter.ansSetScram += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal scrambler selected");
            }
        }

        /// <summary>
        /// Only code 0 gives false. Any other code, not just 1, stores true, which is the opposite
        /// default from msgGetFec.
        /// </summary>
        private void msgGetScram(ref int index)
        {
            MsgCounter.getScram += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.scrambling = false;
                        break;
                    case 0x01:
                        Settings.scrambling = true;
                        break;
                    default:
                        Settings.scrambling = true;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetSqlch(ref int index)
        {
            MsgCounter.ansSetSqlch += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal squelch level selected");
            }
        }

        /// <summary>
        /// Code 0 is High and 3 is Off. Unknown codes fall back to High, the same as code 0.
        /// </summary>
        private void msgGetSqlch(ref int index)
        {
            MsgCounter.getSqlch += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.squelch = PdlSquelch.High;
                        break;
                    case 0x01:
                        Settings.squelch = PdlSquelch.Moderate;
                        break;
                    case 0x02:
                        Settings.squelch = PdlSquelch.Low;
                        break;
                    case 0x03:
                        Settings.squelch = PdlSquelch.Off;
                        break;
                    default:
                        Settings.squelch = PdlSquelch.High;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Status 1 and 2 have their own messages. Other nonzero values are silent.
        /// </summary>
        private void msgSetMod(ref int index)
        {
            MsgCounter.ansSetMod += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x01:
                        if (StatusMessageReceived != null) StatusMessageReceived("Invalid modulation format code");
                        break;
                    case 0x02:
                        if (StatusMessageReceived != null) StatusMessageReceived("Invalid modulation/link baud combination");
                        break;
                }
            }
        }

        /// <summary>
        /// An unknown code is kept visible as PdlModulation.Unknown rather than folded into a known
        /// value.
        /// </summary>
        private void msgGetMod(ref int index)
        {
            MsgCounter.getMod += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0x00:
                        Settings.modemModulation = PdlModulation.GMSK;
                        break;
                    case 0x01:
                        Settings.modemModulation = PdlModulation.FSK_4Level;
                        break;
                    default:
                        Settings.modemModulation = PdlModulation.Unknown;
                        break;
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetCSMA(ref int index)
        {
            MsgCounter.ansSetCSMA += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal CSMA selected");
            }
        }

        /// <summary>
        /// Codes other than 0 and 1 leave Settings.CSMA unchanged, but SettingsReceived is still
        /// raised.
        /// </summary>
        private void msgGetCSMA(ref int index)
        {
            MsgCounter.getCSMA += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null)
            {
                switch (rData[0])
                {
                    case 0:
                        Settings.CSMA = false;
                        break;
                    case 1:
                        Settings.CSMA = true;
                        break;
                        
                }

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetFreq(ref int index)
        {
            MsgCounter.ansSetFreq += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal frequency");
            }
        }

        /// <summary>
        /// The reply has five data bytes: a status byte, then the value in four bytes with the most
        /// significant first. The frame is therefore 8 bytes long. A nonzero status drops the value
        /// silently, although the counter has already counted the reply.
        /// </summary>
        private void msgGetFreq(ref int index)
        {
            MsgCounter.getFreq += 1;
            Byte[] rData = msgBase(ref index, 5);
           
            if (rData != null && rData[0] == 0)
            {
                // Reversing all five bytes moves the status to index 4 and puts the value least
                // significant byte first at 0–3, which ToInt32 reads on a little-endian machine.
                // Example: data {00 1A D2 74 80} becomes {80 74 D2 1A 00}, which gives 450000000.
                Array.Reverse(rData);
                Settings.Frequency = BitConverter.ToInt32(rData, 0);

                if (SettingsReceived != null) SettingsReceived();
            }
        }

        /// <summary>
        /// Any nonzero status produces one message.
        /// </summary>
        private void msgSetBandwidth(ref int index)
        {
            MsgCounter.ansSetBandw += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Illegal Bandwidth selected");
            }
        }

        /// <summary>
        /// Codes other than 0 and 1 leave CHBandwidth as it was, but SettingsReceived is still
        /// raised.
        /// </summary>
        private void msgGetBandwidth(ref int index)
        {
            MsgCounter.getBandw += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData == null) return;

            switch (rData[0])
            {
                case 0x00:
                   Settings.CHBandwidth = AdlBandwidth.kHz25_0;
                   break;
                case 0x01:
                   Settings.CHBandwidth = AdlBandwidth.kHz12_5;
                   break;
               }

            if (SettingsReceived != null) SettingsReceived();
        }

        /// <summary>
        /// Two data bytes hold a signed 16-bit value, most significant byte first, in tenths: {00
        /// FA} is 250, giving 25.0. Only the property changes; no event fires here, though
        /// DataReceived follows the parse.
        /// </summary>
        private void msgGetTemp(ref int index)
        {
            MsgCounter.getTemp += 1;

            Byte[] rData = msgBase(ref index, 2);
            if (rData != null)
            {
                Array.Reverse(rData);
                Temperature = BitConverter.ToInt16(rData, 0) / 10.0F;
            }
        }

        /// <summary>
        /// Same layout as the temperature, but in hundredths: {04 B0} is 1200, giving 12.00.
        /// </summary>
        private void msgGetVolt(ref int index)
        {
            MsgCounter.getTemp += 1;

            Byte[] rData = msgBase(ref index, 2);
            if (rData != null)
            {
                Array.Reverse(rData);
                Voltage = BitConverter.ToInt16(rData, 0) / 100.0F;
            }
        }

        /// <summary>
        /// Stores the signed 16-bit value as it is: {FF 8E} reads as −114.
        /// </summary>
        private void msgGetRSSI(ref int index)
        {
            MsgCounter.getRSSI += 1;

            Byte[] rData = msgBase(ref index, 2);
            if (rData != null)
            {
                Array.Reverse(rData);
                signalStrength = BitConverter.ToInt16(rData, 0);
            }
        }

        /// <summary>
        /// Only a nonzero status is reported. Reset has already marked command mode as off,
        /// whatever this reply says.
        /// </summary>
        private void msgReset(ref int index)
        {
            MsgCounter.ansReset += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0x00)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Reset failed");
            }
        }

        /// <summary>
        /// A nonzero status is reported, but isProgramming still clears only when the timer's wait
        /// ends.
        /// </summary>
        private void msgProgram(ref int index)
        {
            MsgCounter.ansProg += 1;

            Byte[] rData = msgBase(ref index, 1);
            if (rData != null && rData[0] != 0)
            {
                if (StatusMessageReceived != null) StatusMessageReceived("Program failed");
            }
        }

        /// <summary>
        /// Shared by every handler. index must point at the SOH, and StatusBytes is the number of
        /// data bytes between the type and the checksum. Returns a copy of the data bytes, or null
        /// in two cases. For an incomplete frame, index is stepped back one and isFrameIncomplete
        /// is set. For a checksum failure, the frame is consumed and the error recorded. Except for
        /// an incomplete frame, index ends on the frame's checksum byte.
        /// </summary>
        private Byte[] msgBase(ref int index, int StatusBytes)
        {
            Byte[] result;

            // 1 byte message ID + 1 byte message Type + x bytes response + 1 byte check sum
            int m_Length = 3 + StatusBytes;

            // Return if message length exceeds buffer length; Parse's ++index lands back on the SOH
            if (index + m_Length > RxBuffer.Length)
            {
                isFrameIncomplete = true;
                --index;
                return null;
            }

            var msg = new Byte[m_Length];

            // Copy message bytes from common buffer to temp storage (msg)
            for (int i = 0; i < m_Length; ++i)
            {
                // These reads stay in range because the check above guarantees index + m_Length <=
                // RxBuffer.Length.
                msg[i] = RxBuffer[index + i];
            }

            if (msg[m_Length - 1] == CheckSum(msg))
            {
                // Save response bytes
                result = new Byte[StatusBytes];
                // Data bytes start at offset 2, after SOH and type.
                for (int i = 0; i < StatusBytes; i++)
                    result[i] = msg[2 + i];
            }
            else
            {
                // Save ID of message causing check sum error
                checkSumErrorID = msg[1];
                // The frame is still consumed below, so a corrupted reply is skipped, not retried;
                // its value arrives only if the request is sent again.
                ++cntCheckSumError;

                // Event
                if (CheckSumError != null) CheckSumError();

                // Message was discarded
                result = null;
            }

            // Move the counting position to start of next possible message (see while loop)
            index += (m_Length - 1);

            return result;
        }
        #endregion
        #endregion

        #region Interface

        /// <summary>
        /// One counter per reply type handled by Parse, plus unKnown. All start at zero and nothing
        /// in this class resets them. ans* members count set replies and get* members count query
        /// replies.
        /// </summary>
        public struct ADLMessageCounter
        {
            public int ansProg;
            public int ansReset;
            public int ansSetBaud;
            public int ansSetChan;
            public int ansSetCSMA;
            public int ansSetFEC;
            public int ansSetLink;
            public int ansSetMod;
            public int ansSetPar;
            public int ansSetProt;
            public int ansSetScram;
            public int ansSetSqlch;
            public int ansSetBandw;
            public int ansSetFreq;

            public int getBaud;
            public int getChan;
            public int getCSMA;
            public int getFec;
            public int getLink;
            public int getMod;
            public int getPar;
            public int getProt;
            public int getRSSI;
            public int getScram;
            public int getSqlch;
            public int getTemp;
            public int getFreq;
            public int getBandw;

            public int unKnown;
        }

        /// <summary>
        /// Decoded settings, one field per query handler, read by the public properties below. Each
        /// stays at its default value until its reply arrives.
        /// </summary>
        public struct ADLSettings
        {
            public int baudRate;
            public Byte channel;
            public bool CSMA;
            public bool forwardErrorCorrection;
            public int linkSpeed;
            public PdlModulation modemModulation;
            public PdlParity parity;
            public bool scrambling;
            public PdlSquelch squelch;
            public AdlProtocol transmissionProtocol;
            public int Frequency;
            public AdlBandwidth CHBandwidth;
        }

        /// <summary>
        /// False until Connect has created the port, and false again after Disconnect.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (serialConn == null) return false;
                else return serialConn.IsOpen;
            }
        }

        /// <summary>
        /// The getter reports command mode as confirmed by the timer, not a request in flight.
        /// Setting true on an open port sends the three 0x2B bytes and starts the entry wait.
        /// Setting false sends a warm reset only if command mode is enabled. On a closed port
        /// either value just clears the flag.
        /// </summary>
        public bool CommandMode
        {
            get { return isCommandModeEnabled; }

            set
            {
                // Make sure com connection is there
                if (!IsConnected)
                {
                    isCommandModeEnabled = false;
                }

                // To ENTER Command mode
                else if (value)
                {
                    // Send the binary data in a byte array
                    Byte[] message = {0x2B, 0x2B, 0x2B};

                    // Sent before isGoingIntoCommandMode is set, because Request drops every frame
                    // while that flag is true. If an entry is already under way, these bytes are
                    // dropped but the wait restarts from 0.
                    Request(message);

                    if (StatusMessageReceived != null) StatusMessageReceived("Going into command mode...");

                    isGoingIntoCommandMode = true;

                    // Enables the request timer if it is not enabled already
                    requestTimer.Enabled = true;

                    // The 8th tick from here ends the wait.
                    cntCommandMode = 0;
                }

                // To EXIT command mode
                else
                {
                    // Does nothing while an entry is still pending, because isCommandModeEnabled
                    // turns true only when the wait ends.
                    if (isCommandModeEnabled) Reset(1);
                }
            }
        }

        /// <summary>
        /// Direct switch for the timer. Turning it off in the middle of a phase freezes that phase;
        /// during a command-mode entry, every Request stays blocked until the timer is turned back
        /// on.
        /// </summary>
        public bool RequestTimer
        {
            get
            {
                if (requestTimer == null) return false;
                else return requestTimer.Enabled;
            }
            set
            {
                if (requestTimer != null)
                {
                    requestTimer.Enabled = value;

                    if (value == true && StatusMessageReceived != null) StatusMessageReceived("Timer enabled");
                    if (value == false && StatusMessageReceived != null) StatusMessageReceived("Timer disabled");
                }
            }
        }

        /// <summary>
        /// Total across all connections, since Connect does not reset it.
        /// </summary>
        public int BytesReceived
        {
            get { return nBytesReceived; }
        }

        /// <summary>
        /// Measured signal strength in dBm
        /// </summary>
        public int SignalStrength
        {
            // Raw value from the last 0xC6 reply, 0 until the first one. It is refreshed only by
            // RequestRSSI or the timer poll.
            get { return signalStrength; }
        }

        public float Temperature
        {
            get { return temperature; }
            // Only the reply handlers update these values.
            private set { temperature = value; }
        }

        public float Voltage
        {
            get { return voltage; }
            private set { voltage = value; }
        }

        /// <summary>
        /// Gets or sets the channel. THIS IS THE ADL CHANNEL NUMBER 0-31
        /// </summary>
        /// <value>The channel.</value>
        public Byte Channel
        {
            // Returns the last reported channel, not the last one set; it changes only after the
            // 0x84 reply.
            get { return Settings.channel; }

            // Sends nothing when the value is above 31 or command mode is off, and both reasons
            // may be reported in one call. Example: 5 builds {01 03 05 00}, and CalculateCheckSum
            // fills in 0xFF − 0x08 = 0xF7.
            set
            {
                if (value <= MAX_CHANNEL && isCommandModeEnabled)
                {
                    // Send the binary data in a byte array
                    var message = new Byte[] {SOH, 0x03, value, 0x00};

                    CalculateCheckSum(message);
                    
                    Request(message);

                    if (StatusMessageReceived != null) StatusMessageReceived("Channel set to " + value);

                    // Queries both channel and frequency afterwards, so both Settings fields
                    // reflect the change once the replies arrive.
                    message = new Byte[] {SOH, 0x04, 0xFB};

                    Request(message);

                    message = new Byte[] {SOH, 0x3C, 0xC3};

                    Request(message);
                }
                else
                {
                    if (!isCommandModeEnabled && StatusMessageReceived != null) StatusMessageReceived("Channel not set (not in command mode)");
                    if (value > MAX_CHANNEL && StatusMessageReceived != null) StatusMessageReceived(string.Format("Channel not set (value>{0})", MAX_CHANNEL));
                }
            }
        }

        /// <summary>
        /// Gets/Sets the baudrate.
        /// </summary>
        /// <value>The baudrate.</value>
        public int Baudrate
        {
            // Returns 0 until a 0x82 reply with a known code arrives.
            get { return Settings.baudRate; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // Inverse of msgGetBaud. Any value not in the table, such as 115200, sends
                    // code 0x00, the same as 19200.
                    Byte[] msg = {SOH, 0x01, 0x00, 0x00};

                    switch (value)
                    {
                        case 1200:
                            msg[2] = 0x04;
                            break;
                        case 2400:
                            msg[2] = 0x03;
                            break;
                        case 4800:
                            msg[2] = 0x02;
                            break;
                        case 9600:
                            msg[2] = 0x01;
                            break;
                        case 19200:
                            msg[2] = 0x00;
                            break;
                        case 38400:
                            msg[2] = 0x08;
                            break;
                        default:
                            msg[2] = 0x00;
                            break;                        
                    }

                    // Example: 9600 gives {01 01 01 00}; 0x01 + 0x01 = 0x02, so the checksum is
                    // 0xFD.
                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Get baudrate to confirm/update status
                    var message = new Byte[] {SOH, 0x02, 0xFD};
                    // The 0x82 reply refreshes Settings.baudRate through msgGetBaud.
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the link speed.
        /// </summary>
        /// <value>The link speed.</value>
        public int LinkSpeed
        {
            get { return Settings.linkSpeed; }

            set
            {
                if (isCommandModeEnabled)
                {
                   // Unlisted speeds are sent as code 0x03, the same as 9600, while msgGetLink
                   // stores 0 for unknown codes.
                   Byte[] msg = {SOH, 0x05, 0x00, 0x00};

                    switch (value)
                    {
                        case 4800:
                            msg[2] = 0x02;
                            break;
                        case 9600:
                            msg[2] = 0x03;
                            break;
                        case 19200:
                            msg[2] = 0x04;
                            break;
                        default:
                            msg[2] = 0x03;
                            break;
                    }

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Get link speed to confirm/update status 
                    var message = new Byte[] {SOH, 0x06, 0xF9};
                    // The 0x86 reply refreshes Settings.linkSpeed.
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Enables or disables automatic request of signal strength.
        /// </summary>
        public bool AutoRequestRSSI { get; set; }


        /// <summary>
        /// Gets/Sets Forward errors correction 
        /// </summary>
        /// <value>The FEC.</value>
        public bool ForwardErrorCorrection
        {
            get { return Settings.forwardErrorCorrection; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // true sends data 0x01 and false sends 0x00. Example: true gives 0x09 + 0x01 =
                    // 0x0A and checksum 0xF5.
                    Byte[] msg = {SOH, 0x09, 0x00, 0x00};

                    if (value == false)
                        msg[2] = 0x00;
                    else
                        msg[2] = value ? (Byte) 0x01 : (Byte) 0x00;

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] {SOH, 0x0A, 0xF5};
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Scrambling
        /// </summary>
        /// <value>The scrambling.</value>
        public bool Scrambling
        {
            get { return Settings.scrambling; }

            set
            {
                if (isCommandModeEnabled == true)
                {
                    // true sends 0x01 and false sends 0x00. The 0x8C reply then updates the
                    // getter.
                    Byte[] msg = {SOH, 0x0B, 0x00, 0x00};

                    if (value == false)
                        msg[2] = 0x00;
                    else
                        msg[2] = value ? (Byte) 0x01 : (Byte) 0x00;

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] {SOH, 0x0C, 0xF3};
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets CSMA mode
        /// </summary>
        /// <value>The Carrier Sense Multiple Access mode.</value>
        public bool CSMA
        {
            get { return Settings.CSMA; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // Example: true gives {01 54 01 00}; 0x54 + 0x01 = 0x55, so the checksum is
                    // 0xAA.
                    Byte[] msg = {SOH, 0x54, 0x00, 0x00};

                    if (value == false)
                        msg[2] = 0x00;
                    else
                        msg[2] = value ? (Byte) 0x01 : (Byte) 0x00;

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] { SOH, 0x55, 0xAA };
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Frequency
        /// </summary>
        /// <value>The frequency.</value>
        public int Frequency
        {
            get { return Settings.Frequency; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // Eight bytes: SOH, type 0x39, a fixed 0x01, the value in four bytes with the
                    // most significant first, and the checksum. Negative values go out as their
                    // two's-complement bytes.
                    var msg = new Byte[] {SOH, 0x39, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00};
                      
                    // On a little-endian machine GetBytes puts the least significant byte first,
                    // so reversing gives the order msgGetFreq reads back. Example: 450000000 =
                    // 0x1AD27480 is sent as 1A D2 74 80.
                    Byte[] arrFreq = BitConverter.GetBytes(value);
                    Array.Reverse(arrFreq);
                    Array.Copy(arrFreq, 0, msg, 3, 4);

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] { SOH, 0x3C, 0xC3 };
                    // The 0xBC reply updates Frequency only when its status byte is 0.
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Parity
        /// </summary>
        /// <value>The parity.</value>
        public PdlParity Parity
        {
            get { return Settings.parity; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // None, Even and Odd become 0, 1 and 2. Any other enum value sends 0, the same
                    // as None.
                    Byte[] msg = {SOH, 0x16, 0x00, 0x00};

                    switch (value)
                    {
                        case PdlParity.None:
                            msg[2] = 0x00;
                            break;
                        case PdlParity.Even:
                            msg[2] = 0x01;
                            break;
                        case PdlParity.Odd:
                            msg[2] = 0x02;
                            break;
                        default:
                            msg[2] = 0x00;
                            break;
                    }

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] {SOH, 0x17, 0xE8};
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Squelch
        /// </summary>
        public PdlSquelch Squelch
        {
            get { return Settings.squelch; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // High, Moderate, Low and Off become 0–3. Any other enum value sends 0, the
                    // same as High.
                    Byte[] msg = {SOH, 0x29, 0x00, 0x00};

                    switch (value)
                    {
                        case PdlSquelch.High:
                            msg[2] = 0x00;
                            break;
                        case PdlSquelch.Moderate:
                            msg[2] = 0x01;
                            break;
                        case PdlSquelch.Low:
                            msg[2] = 0x02;
                            break;
                        case PdlSquelch.Off:
                            msg[2] = 0x03;
                            break;
                        default:
                            msg[2] = 0x00;
                            break;
                    }

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] {SOH, 0x2A, 0xD5};
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Protocol
        /// </summary>
        /// <value>The protocol.</value>
        public AdlProtocol Protocol
        {
            get { return Settings.transmissionProtocol; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // Sets isChangingProtocol so the timer re-sends the 0x2B bytes about 1.6 s
                    // later and then waits out a new command-mode entry, which needs the timer to
                    // be running. No query follows, so Protocol keeps its old value until
                    // RequestAllSettings runs again. isCommandModeEnabled stays true during the
                    // wait, so other setters still send in that window.
                    Byte[] msg = {SOH, 0x07, 0x00, 0x00};

                    switch (value)
                    {
                        case AdlProtocol.TransparentEOTtimeout:
                            msg[2] = 0x00;
                            break;
                        case AdlProtocol.TransparentEOTcharacter:
                            msg[2] = 0x01;
                            break;
                        case AdlProtocol.Packet:
                            msg[2] = 0x02;
                            break;
                        case AdlProtocol.Digipeater:
                            msg[2] = 0x03;
                            break;
                        case AdlProtocol.FastAsynchronous:
                            msg[2] = 0x04;
                            break;
                        case AdlProtocol.TrimMarkII:
                            msg[2] = 0x05;
                            break;
                        case AdlProtocol.TrimTalk:
                            msg[2] = 0x06;
                            break;
                        case AdlProtocol.Satel:
                            msg[2] = 0x07;
                            break;
                        case AdlProtocol.TT450S:
                            msg[2] = 0x08;
                            break;
                        case AdlProtocol.TrimMarkIII:
                            msg[2] = 0x09;
                            break;
                        case AdlProtocol.TransparentFST:
                            msg[2] = 0x0A;
                            break;
                        // UnKnown and any other value send 0x00, the same as
                        // TransparentEOTtimeout.
                        default:
                            msg[2] = 0x00;
                            break;
                    }

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    isChangingProtocol = true;
                    cntChangingProtocol = 0;
                    Request(msg);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Modulation
        /// </summary>
        /// <value>The modulation.</value>
        public PdlModulation Modulation
        {
            get { return Settings.modemModulation; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // GMSK sends 0x00 and FSK_4Level sends 0x01. Unknown and other values send
                    // 0x00, the same as GMSK.
                    Byte[] msg = {SOH, 0x2B, 0x00, 0x00};

                    switch (value)
                    {
                        case PdlModulation.GMSK:
                            msg[2] = 0x00;
                            break;
                        case PdlModulation.FSK_4Level:
                            msg[2] = 0x01;
                            break;
                        default:
                            msg[2] = 0x00;
                            break;
                    }

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] {SOH, 0x2C, 0xD3};
                    Request(message);
                }
            }
        }

        /// <summary>
        /// Gets/Sets Bandwidth
        /// </summary>
        /// <value>The bandwidth.</value>
        public AdlBandwidth Bandwidth
        {
            get { return Settings.CHBandwidth; }

            set
            {
                if (isCommandModeEnabled)
                {
                    // Five bytes: SOH, type 0x70, a fixed 0x04, the code at index 3 and the
                    // checksum, answered with reply type 0xF0. Example: kHz12_5 gives 0x70 + 0x04
                    // + 0x01 = 0x75 and checksum 0x8A. Any other enum value leaves code 0x00, the
                    // same as kHz25_0.
                    var msg = new Byte[] {SOH, 0x70, 0x04, 0x00, 0x00};

                    switch (value)
                    {
                          case AdlBandwidth.kHz25_0:
                              msg[3] = 0x00;
                              break;
                          case AdlBandwidth.kHz12_5:
                              msg[3] = 0x01;
                              break;
                    }

                    CalculateCheckSum(msg);

                    // Send the binary data in a byte array
                    Request(msg);

                    // Confirm/Update status variable
                    var message = new Byte[] {SOH, 0x36, 0xC9};
                    // Query 0x36 is answered with 0xB6, which msgGetBandwidth handles.
                    Request(message);
                }
            }
        }
        #endregion
    }
}
