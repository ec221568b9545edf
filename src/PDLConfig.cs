namespace Mivatix.Gps {
    using System;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Threading;
    
    /// <summary>
    ///  Handles communications and config for PacComms PDL razor
    /// </summary>
    public class PDLConfig : IDisposable {
        /// <summary>
        /// Period of the timer that drives the communications.
        /// </summary>
        const Double requestInterval = 200d;

        /// <summary>
        ///  The Start character of all PDL messages
        /// </summary>
        const byte SOH = 1;

        /// <summary>
        /// PDL data event.
        /// </summary>
        public event DataReceiveHandler DataReceived;

        /// <summary>
        /// PDL settings event.
        /// </summary>
        public event SettingsReceiveHandler SettingsReceived;

        /// <summary>
        /// PDL check sum event.
        /// </summary>
        public event CheckSumErrorHandler CheckSumError;

        /// <summary>
        /// PDL status message event.
        /// </summary>
        public event StatusMessageHandler StatusMessageReceived;

        /// <summary>
        /// PDL command mode change event.
        /// </summary>
        public event CommandModeChangeHandler CommandModeChanged;

        /// <summary>
        ///  Minimum value for field strength received value (dBm)
        /// </summary>
        public const int MINIMUM_FIELD_STRENGTH = -118;

        /// <summary>
        ///  Maximum Value for field strength received value (dBm)
        /// </summary>
        public const int MAXIMUM_FIELD_STRENGTH = -99;     
        
        /// <summary>
        /// Timer for PDL driver
        /// </summary>
        readonly System.Timers.Timer requestTimer;

        /// <summary>
        /// ID of the message with a check sum error
        /// </summary>
        public byte checkSumErrorID;

        /// <summary>
        /// PDL ModeChange counter 
        /// </summary>
        int cntChangingProtocol;
    
        /// <summary>
        /// Counts checksum errors
        /// </summary>
        public int cntCheckSumError;

        /// <summary>
        /// PDL command mode change counter 
        /// </summary>
        int cntCommandMode;

        /// <summary>
        /// PDL programming counter
        /// </summary>
        int cntProgramming;

        /// <summary>
        /// PDL protocol or command mode is currently changing. In this case the RSSI will not be requested 
        /// avoiding the hanging in command mode
        /// </summary>
        bool isChangingProtocol;
    
        /// <summary>
        /// PDL in command mode
        /// </summary> 
        bool isCommandModeEnabled;
    
        /// <summary>
        ///  Command mode is currently changing
        /// </summary>
        bool isGoingIntoCommandMode;
     
        /// <summary>
        /// PDL in programming mode
        /// </summary>
        bool isProgramming;                          
               
        /// <summary>
        /// Counters that assemble the number of observed messages
        /// </summary>
        public PDLMessageCounter MsgCounter;
    
        /// <summary>
        /// Counts number of received bytes
        /// </summary>
        int nBytesReceived;

        /// <summary>
        /// Buffer for the received bytes
        /// </summary>  
        byte[] RxBuffer;

        /// <summary>
        /// Set by msgBase when the frame at index has not fully arrived, so Parse keeps it from its
        /// SOH for the next read
        /// </summary>
        bool isFrameIncomplete;
    
        /// <summary>
        /// Handle for the serial communications
        /// </summary>
        SerialPort serialConn;
       
        /// <summary>
        /// Structure for saving the PDL settings
        /// </summary>
        PDLSettings Settings;

        /// <summary>
        /// Received signal strength
        /// </summary>
        int signalStrength;

        ///<summary>
        ///  Transmitter temperature
        ///  </summary> 
        int temperature;

        /// <summary>
        /// ID of unknown message
        /// </summary>
        public byte unknownMessageID;

        bool autoRequestRSSI;

        /// <summary>
        ///  Create new instance of the PDLConfig class.
        /// </summary>
        /// <param name="form">The <see cref="System.ComponentModel.ISynchronizeInvoke"/> that this object should be bound to.
        /// Normally the form.</param>
        public PDLConfig(ISynchronizeInvoke form) {
            RxBuffer = new byte[0];
            // SynchronizingObject makes Elapsed run on the form's thread, so the events raised
            // from the timer path are safe to handle on the UI thread.
            requestTimer = new System.Timers.Timer { SynchronizingObject = form };
            requestTimer.Elapsed += requestTimer_Elapsed;
            requestTimer.Interval = requestInterval;
            nBytesReceived = 0;
            AutoRequestRSSI = true;
        }

        /// <summary>
        ///  Dispose the selected object 
        /// </summary>
        public void Dispose() {
            if (requestTimer != null) requestTimer.Dispose();
            if (serialConn != null) serialConn.Dispose();
        }

        /// <summary>
        ///  Open a port for communicating with the transmitter
        /// </summary>
        /// <param name="port">Name of the COM port  e.g. "COM8".</param>
        /// <param name="baudrate">The baudrate </param>
        public void Connect(string port, int baudrate) {
            if (serialConn == null) {
                serialConn = new SerialPort();
                serialConn.DataReceived += serialConn_DataReceived;
            }
            else {
                // Reuses the same SerialPort and its DataReceived handler; Disconnect closes it
                // first, since PortName and BaudRate cannot be changed on an open port.
                Disconnect();
            }
            // The flag is cleared after Disconnect has left command mode, because a reopened port
            // begins outside command mode.
            isCommandModeEnabled = false;

            serialConn.PortName = port;
            serialConn.BaudRate = baudrate;
            serialConn.Parity = System.IO.Ports.Parity.None;
            serialConn.DataBits = 8;
            serialConn.StopBits = StopBits.One;
            serialConn.Handshake = Handshake.None;
            try {
                serialConn.Open();
                if (StatusMessageReceived != null) StatusMessageReceived("COM opened");
            }
            catch (System.IO.IOException ex) {
                if (StatusMessageReceived != null) StatusMessageReceived("PDL connection error: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex) {
                if (StatusMessageReceived != null) StatusMessageReceived("PDL connection error: " + ex.Message);
            }
        }

        public void Disconnect() {
            if (serialConn == null) {
                return;
            }
            if (serialConn.IsOpen) {
                // Leaving command mode while the port is still open lets the warm reset be written
                // before the port closes.
                CommandMode = false;
                serialConn.Close();
                if (StatusMessageReceived != null) StatusMessageReceived("COM closed");
            }
        }

        /// <summary>
        /// Checks if the communication port is open
        /// </summary>
        public bool IsOpen {
            get {
                if (serialConn != null) {
                    return serialConn.IsOpen;
                }
                return false;
            }
        }

        /// <summary>
        /// Does nothing outside command mode. The reply arrives later and updates SignalStrength.
        /// </summary>
        public void RequestRSSI() {
            if (isCommandModeEnabled) {
                byte[] msg;
                msg = new byte[3];
                msg[0] = SOH;
                msg[1] = 0x52;
                msg[2] = 0xAD;
                this.Request(msg);
            }
        }

        /// <summary>
        /// Request the PDL settings
        /// </summary>
        public void RequestAllSettings() {
            // The ten get requests are written back to back; the replies are decoded as they
            // arrive, and each one raises SettingsReceived.
            if (isCommandModeEnabled) {
                byte[] msg;
                msg = new byte[3];
                msg[0] = SOH;
                msg[1] = 0x02;
                msg[2] = 0xFD;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x04;
                msg[2] = 0xFB;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x0A;
                msg[2] = 0xF5;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x17;
                msg[2] = 0xE8;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x2A;
                msg[2] = 0xD5;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x2C;
                msg[2] = 0xD3;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x55;
                msg[2] = 0xAA;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x0C;
                msg[2] = 0xF3;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x06;
                msg[2] = 0xF9;
                this.Request(msg);

                msg[0] = SOH;
                msg[1] = 0x08;
                msg[2] = 0xF7;
                this.Request(msg);


                // The status message reports only that requests were sent; the settings are filled
                // in later by the replies.
                if (StatusMessageReceived != null) StatusMessageReceived("Request settings");
            }
            else {
                if (StatusMessageReceived != null) StatusMessageReceived("Can't get settings (command mode disabled)");
            }
        }

        /// <summary>
        /// Perform a reset of the PDL system
        /// </summary>
        public Boolean Reset(Boolean coldReset) {
            // A reset during programming is refused. The single & evaluates both sides, which is
            // harmless because both are plain fields.
            if (isCommandModeEnabled&(!isProgramming)) {
                // The timer is stopped so the RSSI poll and the state counters stop after a reset;
                // it must be turned on again through CommandMode, Program or RequestTimer.
                requestTimer.Enabled = false;
                if (StatusMessageReceived != null) StatusMessageReceived("Timer disabled");
                // The command-mode flag is cleared before the reset frame is sent. Request does
                // not check this flag, so the frame still goes out.
                isCommandModeEnabled = false;
                if (CommandModeChanged != null) CommandModeChanged(false);

                byte[] msg;
                if (!coldReset) {
                    // The payload byte selects the reset kind: 0x01 is warm and 0x00 is cold, and
                    // each frame has its own precomputed checksum.
                    msg = new byte[] { SOH, 0x1D, 0x01, 0xE1 };
                    if (StatusMessageReceived != null) StatusMessageReceived("Warm reset command send...");
                }
                else {
                    msg = new byte[] { SOH, 0x1D, 0x00, 0xE2 };
                    if (StatusMessageReceived != null) StatusMessageReceived("Cold reset command send...");
                }
                Request(msg);
                return true;
            }
            else {
                if ((!isCommandModeEnabled) && (StatusMessageReceived != null)) StatusMessageReceived("No reset (not in command mode)");
                if ((isProgramming) && (StatusMessageReceived != null)) StatusMessageReceived("No reset (programming)");
                return false;
            }
        }

        /// <summary>
        /// Start programming the PDL system
        /// </summary>
        public bool Program() {
            if (isCommandModeEnabled) {
                // isProgramming is set before the frame is sent so the next timer tick starts the
                // programming countdown instead of polling RSSI.
                isProgramming = true;
                cntProgramming = 0;
                byte[] msg = new byte[] { SOH, 0x1E, 0xE1 };
                Request(msg);
                // The timer is needed to time out the programming state, so it is turned on here
                // if a reset or a caller had stopped it.
                if (!requestTimer.Enabled) {
                    requestTimer.Enabled = true;
                    if (StatusMessageReceived != null) StatusMessageReceived("Timer enabled");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        ///  Used to send any request message to the PDL
        /// </summary>
        /// <param name="message">mesage payload to send to the PDL.</param>
        void Request(byte[] message) {
            // Frames are silently dropped while the +++ guard time runs, so a setter used during
            // that window has no effect apart from a status message.
            if (IsConnected && !isGoingIntoCommandMode) {                     //Write to PDL if there is a connection and command mode is not being entered
                serialConn.Write(message, 0, message.Length);
            }
            if ((!IsConnected) && (StatusMessageReceived != null)) StatusMessageReceived("Can't send request (not connected)");
            if ((isGoingIntoCommandMode) && (StatusMessageReceived != null)) StatusMessageReceived("Can't send request (command mode request)");
        }

        /// <summary>
        /// Request for PDL data or action when time expires
        /// </summary>
        /// <param name="sender">Sender of the timer event.</param>
        /// <param name="e">Arguments for the timer event.</param>
        void requestTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // The timer fires every 200 ms, and the branches below are tried in priority order so
            // only one state advances per tick.
            int cntWait; 
            if (isGoingIntoCommandMode) {
       
                // After +++ the modem is treated as in command mode only once cntCommandMode
                // passes 6, about 1.4 s at 200 ms, since no reply to +++ is parsed. Until then
                // Request refuses to send.
                cntWait = 6;
                if (cntCommandMode > cntWait) {
                    isGoingIntoCommandMode = false;
                    isCommandModeEnabled = true;
                    if (CommandModeChanged != null) CommandModeChanged(true);
                }
                cntCommandMode++;
            }
            else if (isProgramming) {
               if ((cntProgramming == 0)  && (StatusMessageReceived != null)) StatusMessageReceived("Programming..."); 
               // Programming is treated as finished after 26 ticks, about 5.2 s; no reply is
               // awaited here.
               cntWait = 25;
               if (cntProgramming > cntWait) {
                 cntProgramming = 0;
                 isProgramming = false;
                 if (StatusMessageReceived != null) StatusMessageReceived("Programming done!");
               }
               cntProgramming++;
            }
            else if (isChangingProtocol) {
                // After a protocol change the class waits about 1.4 s and then sends +++ again,
                // because the protocol setter does not keep the modem in command mode.
                cntWait = 6;
                if (cntChangingProtocol > cntWait) {
                    isChangingProtocol = false;
                    cntChangingProtocol = 0;
                    CommandMode = true;   //restart command mode again
                }
                cntChangingProtocol++;
            }
            else if (isCommandModeEnabled & AutoRequestRSSI) {
                byte[] m;
                m = new byte[3];
                m[0] = SOH;
                m[1] = 0x50;
                m[2] = 0xAF;
                Request(m);
                m[0] = SOH;
                m[1] = 0x52;
                m[2] = 0xAD;
                Request(m);
            }

        }

        /// <summary>
        ///  Checks serial connection for incoming data and invokes parsing methods
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Event data.</param>
        void serialConn_DataReceived(object sender, EventArgs e) {
            // Replies are read, parsed and reported on the bound form's thread, like the timer's events.
            ISynchronizeInvoke form = requestTimer.SynchronizingObject;
            if (form != null && form.InvokeRequired) {
                form.BeginInvoke(new EventHandler(serialConn_DataReceived), new object[] { sender, e });
                return;
            }

            // Waits so that a whole reply has usually arrived before BytesToRead is sampled, which
            // makes it less likely a frame is split across two events. This blocks the thread
            // that runs the handler.
            System.Threading.Thread.Sleep(50);  //Give serial time to fill the buffer

            if (serialConn == null) {
                return;
            }
        if (!serialConn.IsOpen) {
            return;
        }

        //Get the number of available bytes
        int numBytes = serialConn.BytesToRead;
        if (numBytes > 0) {
            
            //Add new data to the existing buffer
            int oldBuffSize = RxBuffer.Length;
            // Grows the receive buffer to hold the leftover unparsed bytes plus the new bytes, so
            // a frame split across events can still be matched.
            byte[] newBuffer = new byte[oldBuffSize + numBytes];
            Array.Copy(RxBuffer, 0, newBuffer, 0, oldBuffSize);
            
            //Reads all the available data into the allocated space on the buffer
            serialConn.Read(newBuffer, oldBuffSize, numBytes);
            RxBuffer = newBuffer;

            //Bytes sent to buffer TEST VAR
            nBytesReceived += numBytes;
            
            //Parse Data
            Parse();

            //Call the Data Received event, which may also parse as it wants.
            if (DataReceived != null) DataReceived();
        }
    }

        /// <summary>
        ///  This methods splits up the data package from the PDL into the individual messages
        /// </summary>
        void Parse() {     
        //Abort if there is not enough data for one complete message: SOH MSG Payload CheckSum
        if (RxBuffer.Length < 3) { return; }

        // The scan walks byte by byte looking for SOH; a matched message handler advances i to the
        // last byte of its frame and the i++ below steps past it.
        int i = 0;
        byte msgID;
        isFrameIncomplete = false;
        do {
            // Bytes that are not SOH are skipped one at a time, so stray data between frames is
            // dropped rather than stalling the parser.
            if (RxBuffer[i] == SOH) {
                // Reading i + 1 relies on the loop bound keeping i at least a few bytes short of
                // the buffer end.
                msgID = RxBuffer[i + 1];
                PDLMessageCounter counted = MsgCounter;
                switch (msgID) {
                    case 0x81:
                        msgSetBaud(ref i);
                        break;
                    case 0x82:
                        msgGetBaud(ref i);
                        break;
                    case 0x83:
                        msgSetChan(ref i);
                        break;
                    case 0x84:
                        msgGetChan(ref i);
                        break;
                    case 0x85:
                        msgSetLink(ref i);
                        break;
                    case 0x86:
                        msgGetLink(ref i);
                        break;
                    case 0x87:
                        msgSetProt(ref i);
                        break;
                    case 0x88:
                        msgGetProt(ref i);
                        break;
                    case 0x89:
                        msgSetFec(ref i);
                        break;
                    case 0x8A:
                        msgGetFec(ref i);
                        break;
                    case 0x8B:
                        msgSetScram(ref i);
                        break;
                    case 0x8C:
                        msgGetScram(ref i);
                        break;
                    case 0x96:
                        msgSetPar(ref i);
                        break;
                    case 0x97:
                        msgGetPar(ref i);
                        break;
                    case 0x9D:
                        msgReset(ref i);
                        break;
                    case 0x9E:
                        msgProgram(ref i);
                        break;
                    case 0xA9:
                        msgSetSqlch(ref i);
                        break;
                    case 0xAA:
                        msgGetSqlch(ref i);
                        break;
                    case 0xAB:
                        msgSetMod(ref i);
                        break;
                    case 0xAC:
                        msgGetMod(ref i);
                        break;
                    case 0xD0:
                        msgGetTemp(ref i);
                        break;
                    case 0xD2:
                        msgGetRSSI(ref i);
                        break;
                    case 0xD4:
                        msgSetCSMA(ref i);
                        break;
                    case 0xD5:
                        msgGetCSMA(ref i);
                        break;
                    // An unrecognised ID advances only one byte, so its payload and checksum are
                    // rescanned as possible SOH bytes.
                    default:
                        MsgCounter.unKnown = MsgCounter.unKnown + 1;
                        unknownMessageID = msgID;
                        break;
                }
                // A frame that has not fully arrived is counted once it is complete.
                if (isFrameIncomplete) MsgCounter = counted;
            }
            i++;

        } while (i <= RxBuffer.Length - 4 && !isFrameIncomplete);    // While a 4-byte reply fits

        //Remove parsed messages from the buffer, keeping the last 3 bytes or an incomplete frame
        int newSize = RxBuffer.Length - i;
        byte[] shorter = new byte[newSize];
        Array.Copy(RxBuffer, i, shorter, 0, newSize);
        RxBuffer = shorter;

    }
  
        /// <summary>
        /// Calculates the check sum for a command with bash 255
        /// </summary>
        /// <param name="message">Message for which the check is to be calculated</param>
        /// <returns>CSUM</returns>
        static byte CheckSum(byte[] message) {
        // Checksum is 255 minus the sum of every byte between SOH and the last byte, truncated to
        // a byte. Example: SOH 0x02 then checksum 255-2 = 0xFD, which matches the hard-coded
        // request frames.
        int chksum = 0;
        // Starts at 1 so SOH is excluded and stops before the last byte so the checksum slot
        // itself is not summed.
        for (int i = 1;  i < message.Length - 1; i++) {  //no -ve check to avoid zero length overflow
            chksum += message[i];
        }
        // The cast keeps only the low 8 bits, so sums above 255 wrap; for 0x03,0x05 the sum 8
        // gives 0xF7.
        return (byte)(255 - chksum);
    }

        /// <summary>
        /// Calculates the check sum for a command with bash 255
        /// </summary>
        /// <param name="message">Message for which the check is to be calculated</param>
        /// <returns>CSUM</returns>
        static void CalculateCheckSum(byte[] message) {
        // Same rule as CheckSum, but the result is written into the last byte of the frame instead
        // of being returned, so the caller must leave that slot free.
        int chksum = 0;
        for (int i = 1; i < message.Length - 1; i++) {  //no -ve check to avoid zero length overflow
            chksum += message[i];
        }
        // Overwrites the final byte; a frame of length 0 would index at -1 and throw, so callers
        // always pass a 4-byte frame.
        message[message.Length - 1] = (byte)(255 - chksum);
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetBaud(ref int index) {
        MsgCounter.ansSetBaud = MsgCounter.ansSetBaud + 1;   
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal baudrate selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetBaud(ref int index) {
        MsgCounter.getBaud = MsgCounter.getBaud + 1; 
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            // Reply codes map to baud rates in the same way as the Baudrate setter; 0 is the
            // fastest standard rate and 8 is 38400. Unknown codes give 0.
            switch (msg[0]) {
                case 0:  
                    Settings.baudRate = 19200;
                    break;
                case 1:
                    Settings.baudRate = 9600;
                    break;
                case 2:
                    Settings.baudRate = 4800;
                    break;
                case 3:
                    Settings.baudRate = 2400;
                    break;
                case 4:
                    Settings.baudRate = 1200;
                    break;
                case 8:
                    Settings.baudRate = 38400;
                    break;
                default:
                    // A result of 0 means the modem reported a code this class does not know.
                    Settings.baudRate = 0;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetPar(ref int index) {
        MsgCounter.ansSetPar = MsgCounter.ansSetPar + 1; 
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal parity selected");
        }

    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetPar(ref int index) {
        MsgCounter.getPar = MsgCounter.getPar + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:
                    Settings.parity = PdlParity.None;
                    break;
                case 1:
                    Settings.parity = PdlParity.Even;
                    break;
                case 2:
                    Settings.parity = PdlParity.Odd;
                    break;
                default:
                    Settings.parity = PdlParity.None;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetChan(ref int index) {
        MsgCounter.ansSetChan = MsgCounter.ansSetChan + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:   //OK
                    break;
                case 1:
                    if (StatusMessageReceived != null) StatusMessageReceived("Illegal channel number");
                    break;
                case 2:
                    if (StatusMessageReceived != null) StatusMessageReceived("Channel not programmed");
                    break;
                default:
                    break;
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetChan(ref int index) {
        MsgCounter.getChan = MsgCounter.getChan + 1;  
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            Settings.channel = msg[0];
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetLink(ref int index) {
        MsgCounter.ansSetLink = MsgCounter.ansSetLink + 1;  
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal link speed selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetLink(ref int index) {
        MsgCounter.getLink = MsgCounter.getLink + 1;  
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            // Only codes 2 to 4 are known here; anything else gives 0.
            switch (msg[0]) {
                case 2:
                    Settings.linkSpeed = 4800;
                    break;
                case 3:
                    Settings.linkSpeed = 9600;
                    break;
                case 4:
                    Settings.linkSpeed = 19200;
                    break;
                default:
                    Settings.linkSpeed = 0;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }

    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetProt(ref int index) {
        MsgCounter.ansSetProt = MsgCounter.ansSetProt + 1;   
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal protocol selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetProt(ref int index) {
        MsgCounter.getProt = MsgCounter.getProt + 1;     
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:
                    Settings.transmissionProtocol = PdlProtocol.TransparentEOTtimeout;
                    break;
                case 1:
                    Settings.transmissionProtocol = PdlProtocol.TransparentEOTcharacter;
                    break;
                case 2:
                    Settings.transmissionProtocol = PdlProtocol.Packet;
                    break;
                case 3:
                    Settings.transmissionProtocol = PdlProtocol.Digipeater;
                    break;
                case 4:
                    Settings.transmissionProtocol = PdlProtocol.FastAsynchronous;
                    break;
                case 5:
                    Settings.transmissionProtocol = PdlProtocol.TrimMark;
                    break;
                case 6:
                    Settings.transmissionProtocol = PdlProtocol.TrimTalk;
                    break;
                default:
                    Settings.transmissionProtocol = PdlProtocol.UnKnown;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetFec(ref int index) {
        MsgCounter.ansSetFEC = MsgCounter.ansSetFEC + 1;     
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal FEC selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetFec(ref int index) {
        MsgCounter.getFec = MsgCounter.getFec + 1; 
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:
                    Settings.forwardErrorCorrection = false;
                    break;
                case 1:
                    Settings.forwardErrorCorrection = true;
                    break;
                default:
                    Settings.forwardErrorCorrection = false;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetScram(ref int index) {
        MsgCounter.ansSetScram = MsgCounter.ansSetScram + 1;   
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal scrambler selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetScram(ref int index) {
        MsgCounter.getScram = MsgCounter.getScram + 1;  
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:
                    Settings.scrambling = false;
                    break;
                case 1:
                    Settings.scrambling = true;
                    break;
                default:
                    // Unknown codes are treated as scrambling on, unlike FEC, which treats them as
                    // off.
                    Settings.scrambling = true;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetSqlch(ref int index) {
        MsgCounter.ansSetSqlch = MsgCounter.ansSetSqlch + 1;   
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal squelch level selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetSqlch(ref int index) {
        MsgCounter.getSqlch = MsgCounter.getSqlch + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:
                    Settings.squelch = PdlSquelch.High;
                    break;
                case 1:
                    Settings.squelch = PdlSquelch.Moderate;
                    break;
                case 2:
                    Settings.squelch = PdlSquelch.Low;
                    break;
                case 3:
                    Settings.squelch = PdlSquelch.Off;
                    break;
                default:
                    Settings.squelch = PdlSquelch.High;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetMod(ref int index) {
        MsgCounter.ansSetMod = MsgCounter.ansSetMod + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:   //OK
                    break;
                case 1:
                    if (StatusMessageReceived != null) StatusMessageReceived("Invalid modulation format code");
                    break;
                case 2:
                    if (StatusMessageReceived != null) StatusMessageReceived("Invalid modulation/link baud combination");
                    break;
                default:
                    break;
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetMod(ref int index) {
        MsgCounter.getMod = MsgCounter.getMod + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            switch (msg[0]) {
                case 0:
                    Settings.modemModulation = PdlModulation.GMSK;
                    break;
                case 1:
                    Settings.modemModulation = PdlModulation.FSK_4Level;
                    break;
                default:
                    Settings.modemModulation = PdlModulation.Unknown;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    } 

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgSetCSMA(ref int index) {
        MsgCounter.ansSetCSMA = MsgCounter.ansSetCSMA + 1;
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Illegal CSMA selected");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetCSMA(ref int index) {
        MsgCounter.getCSMA = MsgCounter.getCSMA + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            // Codes other than 0 or 1 leave CSMA unchanged, but SettingsReceived is still raised.
            switch (msg[0]) {
                case 0:
                    Settings.CSMA = false;
                    break;
                case 1:
                    Settings.CSMA = true;
                    break;
            }
            if (SettingsReceived != null) {
                SettingsReceived();
            }
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetTemp(ref int index) {
        MsgCounter.getTemp = MsgCounter.getTemp + 1;
        byte[] msg = msgBase(ref index, 1);
        if (msg != null) {
            // Raw byte minus 51; raw 0 gives -51 and raw 255 gives 204.
            temperature = msg[0] - 51;    //range -50 .. 204
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgGetRSSI(ref int index) {
        MsgCounter.getRSSI = MsgCounter.getRSSI + 1;
        byte[] msg = msgBase(ref index, 2);
        if (msg != null) {
            // Maps the raw byte to dBm: raw 255 gives -98, raw 123 gives (123-255)/6.6-98 = -118,
            // matching MINIMUM_FIELD_STRENGTH. The int cast truncates toward zero. Only the first
            // of the two payload bytes is used.
            signalStrength = (int)((msg[0] - 255) / 6.6 - 98.0);
        }

    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgReset(ref int index) {
        MsgCounter.ansReset = MsgCounter.ansReset + 1;   //Only copy information out of received frame if there was no check-sum error
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Reset failed");
        }
    }

        /// <summary>Write response from PDL on serial port into the appropriate setting 
        /// variable.</summary>
        void msgProgram(ref int index) {
        MsgCounter.ansProg = MsgCounter.ansProg + 1;     //Only copy information out of received frame if there was no check-sum error
        byte[] msg = msgBase(ref index, 1);
        if ((msg != null) && (msg[0] != 0)) {
            if (StatusMessageReceived != null) StatusMessageReceived("Program failed");
        }
    }          

        /// <summary>
        /// Checks the package for Check-Sum erros and filters the payload
        /// </summary>
        /// <param name="index"></param>
        /// <param name="StatusBytes"></param>
        /// <returns></returns>
        byte[] msgBase(ref int index, int StatusBytes) {
        // Every reply is SOH, ID, StatusBytes payload bytes and a checksum, so a 1-byte status
        // reply is 4 bytes long and RSSI is 5.
        int msgLength = 3 + StatusBytes;    //Total message length
        // A frame not yet complete is left for the next read; Parse's i++ lands back on the SOH.
        if (index + msgLength > RxBuffer.Length) {
            isFrameIncomplete = true;
            index--;
            return null;
        }
        byte[] message = new byte[msgLength];
        // Copies the whole frame out of RxBuffer starting at the SOH.
        for (int i = 0; i < msgLength; i++) {
            message[i] = RxBuffer[index + i];
        }

        byte[] payload;
        // On a match only the payload bytes after SOH and ID are returned; on a mismatch the
        // handler gets null and must leave settings untouched.
        if (CheckSum(message) == message[msgLength - 1]) {
            payload = new byte[StatusBytes];
            for (int i = 0; i < StatusBytes; i++) {
                payload[i] = message[2 + i];
            }
        }
        else {
            // The event fires after checkSumErrorID and the counter are updated, so a handler
            // reading them sees this error's values.
            checkSumErrorID = message[1];
            cntCheckSumError++;
            if (CheckSumError != null) CheckSumError();
            payload = null;
        }
        // Leaves index on the frame's last byte because Parse adds one more after the handler
        // returns; the frame is consumed whether or not the checksum matched.
        index = index + msgLength - 1;             //The remaining one gets added afterwards by the parse loop
        return payload;
    }

        #region Properties

        /// <summary>
        /// Returns true if serial port is connected or false if port is closed
        /// </summary>
        public bool IsConnected {
            get {
                if (serialConn != null) {
                    return serialConn.IsOpen;   //Returns true if the serial port is connected or false if it's closed
                }
                else {
                    return false;
                }
            }
        }

        //STATUS FUNCTIONS

        /// <summary>
        /// Checks/Sets the command mode state (Please refer to PDL documentation for more details)
        /// </summary>
        public bool CommandMode {
            get {
                return isCommandModeEnabled; //True if in command mode
            }
            set {
                if (!IsConnected) {
                    isCommandModeEnabled = false;
                }
                else if (value) {   //Check if enabling or disabling
                    //Enable command mode SERIAL (+++)
                    byte[] m = new byte[] { 0x2b, 0x2b, 0x2b };
                    Request(m);
                    if (StatusMessageReceived != null) StatusMessageReceived("Going into command mode...");
                    // This flag makes Request drop frames until the timer ends the guard period.
                    isGoingIntoCommandMode = true;
                    requestTimer.Enabled = true;   //Timer used for reply from transmitter
                    // The counter is reset so every entry into command mode waits the full number
                    // of ticks.
                    cntCommandMode = 0;
                }
                else {
                    if (isCommandModeEnabled) {
                        // Leaving command mode is done through a warm reset; if the modem is not
                        // in command mode, nothing is sent.
                        Reset(false);  // do a non cold reset
                    }
                }
            }
        }

        public Boolean RequestTimer {
            get {
                if (requestTimer == null) return false; else return requestTimer.Enabled;
            }
            set {
                if (requestTimer != null) {
                    requestTimer.Enabled = value;
                    if (value) {   
                        if (StatusMessageReceived != null) StatusMessageReceived("Timer enabled");
                    }
                    else {
                        if (StatusMessageReceived != null) StatusMessageReceived("Timer disabled");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the number of Bytes received (TEST VARIABLE)
        /// </summary>
        public int BytesReceived {
            get {
                return nBytesReceived;
            }
        }

        //DATA FUNCTIONS


        /// <summary>
        /// Returns the RSSI received by the PDL
        /// </summary>
        public int SignalStrength {
            get {
                return signalStrength;
            }
        }

        /// <summary>
        /// Return temperatue of the transmitter
        /// </summary>
        public int Temperature {
            get {
                return temperature;
            }
        }

        //CONFIG FUNCTIONS

        /// <summary>
        /// Sets PDL channel
        /// </summary>
        public byte Channel {
            get {
                return Settings.channel;
            }
            set {
                // Only channels 0 to 15 are sent. Out-of-range values are reported but never
                // written.
                if ((value < 16) && isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x03;
                    m[2] = value;
                    // The frame is built with a free 4th byte that CalculateCheckSum fills.
                    CalculateCheckSum(m);
                    Request(m);
                    if (StatusMessageReceived != null) StatusMessageReceived("Channel set to " + value);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x04;
                    // Each setter reads the value back with the matching get request, so Settings
                    // shows what the modem reports and not what was requested.
                    m[2] = 0xFB;      //prepare next request
                    Request(m);
                }
                else {
                    if ((!isCommandModeEnabled) && (StatusMessageReceived != null)) StatusMessageReceived("Channel not set (not in command mode)");
                    if ((value > 15 && (StatusMessageReceived != null))) StatusMessageReceived("Channel not set (value>15)");
                }
            }
        }

        /// <summary>
        /// Sets the baudrate of the PDL unit
        /// </summary>
        public int Baudrate {
            get {
                return Settings.baudRate;
            }
            set {
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x01;
                    switch (value) {
                        case 1200:
                            m[2] = 0x04;
                            break;
                        case 2400:
                            m[2] = 0x03;
                            break;
                        case 4800:
                            m[2] = 0x02;
                            break;
                        case 9600:
                            m[2] = 0x01;
                            break;
                        case 19200:
                            m[2] = 0x00;
                            break;
                        case 38400:
                            m[2] = 0x08;
                            break;
                        default:
                            // Unsupported baud rates are sent as code 0x00, which the get handler
                            // reads back as 19200.
                            m[2] = 0x00;
                            break;
                    }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x02;
                    m[2] = 0xFD;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the lik speed of the PDL unit
        /// </summary>
        public int LinkSpeed {
            get {
                return Settings.linkSpeed;
            }
            set {
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x05;
                    switch (value) {
                        case 4800:
                            m[2] = 0x02;
                            break;
                        case 9600:
                            m[2] = 0x03;
                            break;
                        case 19200:
                            m[2] = 0x04;
                            break;
                        default:
                            // Unsupported link speeds are sent as 9600.
                            m[2] = 0x03;
                            break;
                    }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x06;
                    m[2] = 0xF9;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Enables RSSI polling when needed
        /// </summary>
        public bool AutoRequestRSSI {
            get => autoRequestRSSI;
            set => autoRequestRSSI = value;
        }

        /// <summary>
        /// Sets the Forward Error Correction of the PDL unit.
        /// 
        /// No matter in what combination you use the unit has to do a reset so that all the
        /// settings take place.
        /// </summary>
        public bool ForwardErrorCorrection {
            get {
                return Settings.forwardErrorCorrection;
            }
            set {
                const bool On = true;
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x09;
                    // A bool can only be false or true, so the last branch never runs.
                    if (value == false) { m[2] = 0x00; }
                    else if (value == On) { m[2] = 0x01; }
                    else { m[2] = 0x00; }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x0A;
                    m[2] = 0xF5;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the scrambler of the PDL unit.
        /// 
        /// No matter in what combination you use the unit has to do a reset so that all the
        /// settings take place.
        /// </summary>
        public bool Scrambling {
            get {
                return Settings.scrambling;
            }
            set {
                const bool On = true;
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x0B;
                    // A bool can only be false or true, so the last branch never runs.
                    if (value == false) { m[2] = 0x00; }
                    else if (value == On) { m[2] = 0x01; }
                    else { m[2] = 0x00; }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x0C;
                    m[2] = 0xF3;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the CSMA of the PDL unit.
        /// 
        /// No matter in what combination you use the unit has to do a reset so that all the
        /// settings take place.
        /// </summary>
        public bool CSMA {
            get {
                return Settings.CSMA;
            }
            set {
                const bool On = true;
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x54;
                    // A bool can only be false or true, so the last branch never runs.
                    if (value == false) { m[2] = 0x00; }
                    else if (value == On) { m[2] = 0x01; }
                    else { m[2] = 0x00; }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x55;
                    m[2] = 0xAA;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the parity of the PDL unit.
        /// 
        /// No matter in what combination you use the unit has to do a reset so that all the
        /// settings take place.
        /// </summary>
        public PdlParity Parity {
            get {
                return Settings.parity;
            }
            set {
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x16;
                    switch (value) {
                        case PdlParity.None:
                            m[2] = 0x00;
                            break;
                        case PdlParity.Even:
                            m[2] = 0x01;
                            break;
                        case PdlParity.Odd:
                            m[2] = 0x02;
                            break;
                        default:
                            // Values outside the enum are sent as None.
                            m[2] = 0x00;
                            break;
                    }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x17;
                    m[2] = 0xE8;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the squelch of the PDL unit.
        /// 
        /// No matter in what combination you use the unit has to do a reset so that all the
        /// settings take place.
        /// </summary>
        public PdlSquelch Squelch {
            get {
                return Settings.squelch;
            }
            set {
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x29;
                    switch (value) {
                        case PdlSquelch.High:
                            m[2] = 0x00;
                            break;
                        case PdlSquelch.Moderate:
                            m[2] = 0x01;
                            break;
                        case PdlSquelch.Low:
                            m[2] = 0x02;
                            break;
                        case PdlSquelch.Off:
                            m[2] = 0x03;
                            break;
                        default:
                            // Values outside the enum are sent as High.
                            m[2] = 0x00;
                            break;
                    }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x2A;
                    m[2] = 0xD5;      //prepare next request
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the transmitter Protocol of the PDL unit
        /// </summary>
        public PdlProtocol Protocol {
            get {
                return Settings.transmissionProtocol;
            }
            set {
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x07;
                    switch (value) {
                        case PdlProtocol.TransparentEOTtimeout:
                            m[2] = 0x00;
                            break;
                        case PdlProtocol.TransparentEOTcharacter:
                            m[2] = 0x01;
                            break;
                        case PdlProtocol.Packet:
                            m[2] = 0x02;
                            break;
                        case PdlProtocol.Digipeater:
                            m[2] = 0x03;
                            break;
                        case PdlProtocol.FastAsynchronous:
                            m[2] = 0x04;
                            break;
                        case PdlProtocol.TrimMark:
                            m[2] = 0x05;
                            break;
                        case PdlProtocol.TrimTalk:
                            m[2] = 0x06;
                            break;
                        default:
                            // Values outside the enum are sent as the EOT-timeout protocol, code
                            // 0x00.
                            m[2] = 0x00;
                            break;
                    }
                    CalculateCheckSum(m);
                    // The flag is set before sending so the timer waits and then re-enters command
                    // mode. No read-back is sent because Request would drop frames until then.
                    isChangingProtocol = true;
                    cntChangingProtocol = 0;
                    Request(m);
                }
            }
        }

        /// <summary>
        /// Sets the Modulation of the PDL unit. 
        /// 
        /// No matter in what combination you use the unit has to do a reset so that all the
        /// settings take place.
        /// </summary>
        public PdlModulation Modulation {
            get {
                return Settings.modemModulation;
            }
            set {
                if (isCommandModeEnabled) {
                    byte[] m = new byte[4];
                    m[0] = SOH;
                    m[1] = 0x2B;
                    switch (value) {
                        case PdlModulation.GMSK:
                            m[2] = 0x00;
                            break;
                        case PdlModulation.FSK_4Level:
                            m[2] = 0x01;
                            break;
                        default:
                            // Values outside the enum are sent as GMSK.
                            m[2] = 0x00;
                            break;
                    }
                    CalculateCheckSum(m);
                    Request(m);
                    m = new byte[3];
                    m[0] = SOH;
                    m[1] = 0x2C;
                    m[2] = 0xD3;      //prepare next request
                    Request(m);
                }
            }
        }

        #endregion Properties

        /// <summary>
        /// Indicates the number of messages actually received by the interpreter
        /// </summary>
        public struct PDLMessageCounter {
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
            public int unKnown;
        };

        /// <summary>
        /// Setting structure
        /// </summary>
        public struct PDLSettings {
            public int baudRate;
            public byte channel;
            public bool CSMA;
            public bool forwardErrorCorrection;
            public int linkSpeed;
            public PdlModulation modemModulation;
            public PdlParity parity;
            public bool scrambling;
            public PdlSquelch squelch;
            public PdlProtocol transmissionProtocol;
        };

    }  //end public class PDLConfig
}
