/*
 * Base class for receivers on a serial port: it opens and configures the port, queues text
 * commands that a 250 ms timer sends one at a time, and gathers incoming bytes in rxBuffer for the
 * subclass's Parse. After Connect, the caller invokes Update repeatedly; each call appends the new
 * bytes, copies them to the raw log while logging is on, calls Parse, and raises mode and fix
 * events when the main solution's TOW moves on. The flags _isConnecting, _isDisconnecting and
 * _isParsing keep Update, Connect and Disconnect from running over each other. Disconnect sends
 * any queued commands, closes the port and calls Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Timers;
using System.Reflection;
using System.IO.Ports;

using Mivatix.Dbg;
using Mivatix.Common;

namespace Mivatix.Gps
{
  /// <summary>
  /// Abstract implementation of GPS receiver
  /// </summary>
  public abstract class GpsReceiver : IDisposable, IReceiver
  {
    /// <summary>
    /// Raised from Update with the new fix state as the sender argument and null event args.
    /// </summary>
    public event EventHandler PositionFixChanged;
    public event WatchdogEventHandler ConnectionLost;
    public event GpsModeChangedEventHandler GpsModeChanged;
    public event ConnectionChangedEventHandler BaseStationLinkChanged;
    public event ConnectionChangedEventHandler SerialConnectionChanged;

    /// <summary>
    /// Byte totals for the current 20-call window of Update; they are turned into RxBytesPerSecond
    /// and TxBytesPerSecond when the window ends.
    /// </summary>
    private int totalBytesRead;
    private int totalBytesSent;
    private int iterationCounter = 0;
    public int RxBytesPerSecond = 0;
    public int TxBytesPerSecond = 0;
    public int TotalBytesLogged = 0;

    private bool debugLogging;  // enables/disables the file-logging functionality
    private DateTime debugTimestamp;
    /// <summary>
    /// Assigned only by the logging constructor, and only when its file could be created;
    /// debugLogging guards every write to it.
    /// </summary>
    private readonly StreamWriter debugFile;  // output type for logging

    private readonly System.Timers.Timer transmitTimer;

    public readonly SpeedAndHeadingFromVelocity SpeedAndHeading_Main;
    public readonly SpeedAndHeadingFromVelocity SpeedAndHeading_Aux1;

    protected SerialPort serialPort;
    protected List<string> commandStack;
    protected ASCIIEncoding encoding;
    protected string storagePath;
    protected SbfTrace sbfLog;

    /// <summary>
    /// Bytes read but not yet consumed by Parse. Connect sets it to an empty array, and Update
    /// grows it before each Parse call.
    /// </summary>
    protected byte[] rxBuffer;

    protected bool _isLogging;
    /// <summary>
    /// Re-entry guards: Update returns early while any of these is set, and Connect and Disconnect
    /// refuse to start while either of the last two is set.
    /// </summary>
    private bool _isParsing = false;
    private bool _isConnecting = false;
    private bool _isDisconnecting = false;

    protected bool sbasEnabled = false;

    /// <summary>
    /// Values from the last epoch Update handled; events fire only when the current solution
    /// differs from them.
    /// </summary>
    private int prevMainTOW;
    private int prevAux1TOW;
    private bool prevPositionFix;
    private SolutionType prevMainMode;
    private SolutionType prevAux1Mode;

    protected int cntCrcErrors;
    protected int cntParseErrors;
    protected int cntBufferWarnings;

    private string _Port;
    private Parity _Parity;
    private int _Baudrate;
    private string _NmeaPort;
    private int _bytesReceived;
    private Common.PositionFixMode _FixMode;
    private bool _multiAntenna;
    private bool _watchdog;

    /// <summary>
    /// Constructor
    /// </summary>
    protected GpsReceiver()
    {
      this.encoding = new ASCIIEncoding();
      this.commandStack = new List<string>();
      this.Baudrate = 115200;
      this.Parity = Parity.None;
      this.serialPort = new SerialPort();
      this.serialPort.ErrorReceived += serialPort_ErrorReceived;
      this.SpeedAndHeading_Main = new SpeedAndHeadingFromVelocity(0.1f, 0.85f);
      this.SpeedAndHeading_Aux1 = new SpeedAndHeadingFromVelocity(0.1f, 0.85f);

      // The 250 ms interval allows at most about four queued commands per second, since each tick
      // sends one.
      transmitTimer = new System.Timers.Timer(250);
      transmitTimer.Elapsed += transmitTimer_Elapsed;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    protected GpsReceiver(string logPath, bool diagnosticLogging)
    {
      this.encoding = new ASCIIEncoding();
      this.commandStack = new List<string>();
      this.Baudrate = 115200;
      this.Parity = Parity.None;
      this.serialPort = new SerialPort();
      this.SpeedAndHeading_Main = new SpeedAndHeadingFromVelocity(0.1f, 0.85f);
      this.SpeedAndHeading_Aux1 = new SpeedAndHeadingFromVelocity(0.1f, 0.85f);

      transmitTimer = new System.Timers.Timer(250);
      transmitTimer.Elapsed += transmitTimer_Elapsed;

      storagePath = logPath;

      if (diagnosticLogging)
      {
        if (storagePath != null)
        {
          try
          {
            if (!Directory.Exists(storagePath)) Directory.CreateDirectory(storagePath);

            // Name is built to the minute and the writer does not append, so a second logger
            // opened in the same minute overwrites the file.
            string filename = string.Format("gpslog_{0:yyyyMMdd_HHmm}.txt", DateTime.Now);
            filename = Path.Combine(storagePath, filename);

            debugFile = new StreamWriter(filename, false);
            debugFile.AutoFlush = true;
            this.debugTimestamp = DateTime.Now;
            this.debugLogging = true;
          }
          catch (Exception e)
          {
            this.debugLogging = false;
            Console.WriteLine("Can't start GPS debug file: {0}", e.Message);
          }
        }
        else
        {
          this.debugLogging = false;
        }
      }
    }

    #region API for MicroMap

    /// <summary>
    /// Connect the GPS receiver
    /// </summary>
    public void Connect()
    {
      // A port name of COM0 turns connecting into a no-op.
      if (this.Port == "COM0") return; // Connection disabled
      if (this._isConnecting) return;
      if (this._isDisconnecting) return;

      // Make sure we're not connected before. In this case disconnect first
      if (this.IsConnected) Disconnect();

      WriteDebugInfo("Connecting...");

      this.serialPort.PortName = this.Port;
      this.serialPort.BaudRate = this.Baudrate;
      this.serialPort.Parity = this.Parity;
      this.serialPort.DataBits = 8;
      this.serialPort.StopBits = StopBits.One;
      this.serialPort.Handshake = Handshake.None;
      this.serialPort.ReadTimeout = 10;
      this.serialPort.WriteTimeout = 10;

      // Checked before opening, so a missing port throws here with a clear message and no open is
      // attempted.
      string[] serialPortNames = MivatixEnvironment.GetSerialPortNames();
      List<string> ports = new List<string>();
      ports.AddRange(serialPortNames);
      if (!ports.Contains(Port))
      {
        string msg = string.Format("{0} does not exist.", Port);
        WriteDebugInfo(msg);
        throw new Exception(msg);
      }

      try
      {
        this._isConnecting = true;

        WriteDebugInfo("Try to open serial port");
        this.serialPort.Open();
        WriteDebugInfo("SUCCESS (open)");
      }
      catch (Exception e1)
      {
        WriteDebugInfo(string.Format("FAILED (open): {0}", e1.Message));
        // The flag is cleared in the finally block, so a failed open does not block later Connect
        // or Disconnect calls.
        throw new Exception(e1.Message);
      }
      finally
      {
        this._isConnecting = false;
      }

      if (this.IsConnected)
      {
        WriteDebugInfo("Reset rx-buffer");
        // Starts from an empty receive buffer so that bytes left over from an earlier session
        // never reach Parse.
        _isParsing = false;
        BytesReceived = 0;
        rxBuffer = new byte[0];

        WriteDebugInfo("Discard buffers");
        this.serialPort.DiscardInBuffer();
        this.serialPort.DiscardOutBuffer();

        if (this.SerialConnectionChanged != null) SerialConnectionChanged(true);

        WriteDebugInfo("Enable message stream");
        // Messages are enabled only after the buffers are discarded, so the first bytes read
        // belong to the new stream.
        this.EnableMessages();

        transmitTimer.Start();
      }
    }

    /// <summary>
    /// Disconnect the GPS receiver
    /// </summary>
    public void Disconnect()
    {
      if (this._isConnecting) return;
      if (this._isDisconnecting) return;

      WriteDebugInfo("Disconnecting...");

      if (!this.IsConnected)
      {
        WriteDebugInfo("Can't disconnect (not connected)");
        return;
      }

      // While this flag is set, Update ignores the port and Connect returns at once.
      this._isDisconnecting = true;

      // Stopped before the flush, so the timer cannot send commands while flushCommandStack drains
      // the queue or while the port closes.
      transmitTimer.Stop();

      try
      {
        WriteDebugInfo("Disable message stream");
        this.DisableMessages();

        WriteDebugInfo("Flush command stack");
        this.flushCommandStack();

        WriteDebugInfo("Try to close serial port");
        this.serialPort.Close();
        WriteDebugInfo("Serial port is closed");

        if (this.SerialConnectionChanged != null) SerialConnectionChanged(false);
      }
      catch (Exception e1)
      {
        WriteDebugInfo("FAILED (close): " + e1.Message);
      }
      finally
      {
        WriteDebugInfo("Invalidate receiver data");
        this.Invalidate();

        WriteDebugInfo(string.Format("CRC errors: {0}", cntCrcErrors));
        WriteDebugInfo(string.Format("Parse errors: {0}", cntParseErrors));
        WriteDebugInfo(string.Format("Buffer warnings: {0}", cntBufferWarnings));

        cntCrcErrors = 0;
        cntParseErrors = 0;
        cntBufferWarnings = 0;

        this._isDisconnecting = false;
      }
    }

    /// <summary>
    /// Writes message to debug log file
    /// </summary>
    /// <param name="message">message</param>
    public void WriteDebugInfo(string message)
    {
      // Each line carries the wall-clock time and the gap since the previous entry, padded to six
      // places, e.g. an entry 250 ms after the last one shows [+250   ].
      if (debugLogging)
      {
        DateTime now = DateTime.Now;
        TimeSpan tsTime = now.Subtract(this.debugTimestamp);
        this.debugTimestamp = now;

        this.debugFile.WriteLine(string.Format("{0}: [+{1,-6}] {2}", DateTime.Now.ToString("HH:mm:ss.fff"), tsTime.TotalMilliseconds, message));
      }
    }

    /// <summary>
    /// Dispose object
    /// </summary>
    public void Dispose()
    {
      // Stops the raw log, so its file is closed.
      if (this.sbfLog != null)
      {
        this.sbfLog.Stop();
      }

      this.Disconnect();
      this.serialPort.Dispose();

      // debugLogging is cleared before the file is closed, so a WriteDebugInfo call arriving later
      // skips the closed writer.
      if (debugLogging)
      {
        if (debugFile != null)
        {
          this.WriteDebugInfo("GPS receiver disposed");
          debugLogging = false;
          debugFile.Close();
          debugFile.Dispose();
        }
      }
    }

    /// <summary>
    /// Put a command on the command-stack and wait for transmit
    /// </summary>
    /// <param name="command">command to put on command-stack</param>
    public void Send(string command)
    {
      // Commands are only queued here; the transmit timer sends one per tick, oldest first, and
      // Disconnect flushes the rest.
      lock (this.commandStack) this.commandStack.Add(command);
    }

    /// <summary>
    /// Write data to receiver
    /// </summary>
    /// <param name="data">bytes to transmit</param>
    public void Write(byte[] data)
    {
      // Silently drops the data when the port is not open.
      if (this.IsConnected) this.serialPort.Write(data, 0, data.Length);
    }

    #endregion API for MicroMap

    #region Private stuff

    /// <summary>
    /// Write out all the commands in the command-stack
    /// </summary>
    private void flushCommandStack()
    {
      // Takes a snapshot under the lock and writes outside it, so Send can keep queuing while the
      // flush sleeps between commands.
      string[] commands;
      // Waits for a command the timer is sending, so none is sent twice.
      lock (this.commandStack)
      {
        commands = this.commandStack.ToArray();
        this.commandStack.Clear();
      }
      for (int i = 0; i < commands.Length; i++)
      {
        // Terminates with line feed then carriage return, while the timer path uses
        // Environment.NewLine. Only the command characters, not the terminator, are counted as
        // sent.
        this.Write(this.encoding.GetBytes(commands[i] + "\n\r"));
        this.totalBytesSent += commands[i].Length;
        this.WriteDebugInfo(commands[i]);
        // Waits 250 ms per command and then drops any input received, so replies to these commands
        // are never handed to Parse; five commands take about 1.25 s.
        System.Threading.Thread.Sleep(250);
        this.serialPort.DiscardInBuffer();
      }
    }

    /// <summary>
    /// Serial port error
    /// </summary>
    /// <param name="sender">serial port</param>
    /// <param name="e">error</param>
    private void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
      this.WriteDebugInfo(string.Format("Serial port error: {0}", e.EventType));
    }

    private void transmitTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Disabling the timer while a command is sent keeps a slow write from overlapping the next
      // Elapsed call.
      transmitTimer.Enabled = false;

      // write the first command found on the stack and remove it when done...
      lock (commandStack)
      {
        // Each tick sends at most one command, taken from the front of the list, so commands go
        // out in the order Send queued them.
        if (commandStack.Count > 0)
        {
          string command = commandStack[0];
          Write(encoding.GetBytes(command + Environment.NewLine));
          totalBytesSent += command.Length;
          WriteDebugInfo(command);
          commandStack.RemoveAt(0);
        }
      }

      transmitTimer.Enabled = true;
    }

    #endregion Private stuff

    /// <summary>
    /// fill buffer and parse the incoming data
    /// </summary>
    public void Update()
    {
      // if the serialport does not exits, or it's not open, return
      if (this.serialPort == null || !this.serialPort.IsOpen) return;
      // When connecting or disconnecting, ignore the value returned by the port, it could be weird
      if (this._isConnecting || this._isDisconnecting) return;
      // Guards against re-entry; the flag is cleared in the finally block, so an exception in
      // Parse or an event handler does not stop later updates.
      if (this._isParsing) return; //Race-Condition: If receiver is updating with Toolbox-Processing throwing exception

      this._isParsing = true;
      try
      {
        // start reading stream
        int bytes = serialPort.BytesToRead;

        //Compute rx and tx bytes per second
        iterationCounter++;
        // The bytes are counted before the window check, so the closing window includes this
        // call's bytes.
        totalBytesRead += bytes;

        // After 20 calls the rates equal the bytes seen over those calls, which is a per-second
        // figure only when Update runs 20 times per second.
        if (iterationCounter == 20)
        {
          this.RxBytesPerSecond = totalBytesRead;
          this.TxBytesPerSecond = totalBytesSent;
          // Restarts the window empty, since the current read is already in the finished one.
          this.totalBytesRead = 0;
          this.totalBytesSent = 0;
          iterationCounter = 0;
        }

        if (bytes > 0)
        {
          this.BytesReceived += bytes;

          // append the read bytes to the data in the internal Tick buffer
          int oldLength = rxBuffer.Length;
          byte[] buffer = new byte[oldLength + bytes];
          try
          {
            Array.Copy(rxBuffer, buffer, oldLength);
            // Reads up to the reported count into the slot after the old data, for example 30 old
            // bytes plus 12 new gives a 42-byte buffer; a shorter read shortens the buffer.
            bytes = serialPort.Read(buffer, oldLength, bytes);
            Array.Resize(ref buffer, oldLength + bytes);

            // save the read bytes to the buffer
            rxBuffer = buffer;
          }
          catch (Exception serialPortException)
          {
            // On a failed read rxBuffer keeps its old contents, and Parse still runs on them
            // below.
            this.WriteDebugInfo("Failed to read from serial port: " + serialPortException.Message);
          }

          // log them (SBF only)
          if (_isLogging)
          {
            // Only the newly appended part, from oldLength on, is written to the raw log.
            this.sbfLog.Write(rxBuffer, oldLength, bytes);
            this.TotalBytesLogged += bytes;
          }

          // Parse buffer
          Parse();

          // Events
          if (Main.TOW != prevMainTOW)
          {
            // A change of TOW marks a new epoch, so mode and fix events fire at most once per
            // epoch and speed and heading are filtered once per epoch.
            if (Main.Mode != prevMainMode)
            {
              prevMainMode = Main.Mode;
              if (this.GpsModeChanged != null) GpsModeChanged(Main.Mode, AntennaType.Main);
            }

            if (Main.PositionFix != prevPositionFix)
            {
              prevPositionFix = Main.PositionFix;
              if (this.PositionFixChanged != null) PositionFixChanged(Main.PositionFix, null);
            }

            // calculate speed and heading
            this.SpeedAndHeading_Main.Update(Main.geoVel, Main.Mode);

            prevMainTOW = Main.TOW;
          }

          // Aux1 is read only when this flag is set; a subclass whose Aux1 throws must leave it
          // false.
          if (this.IsMultiAntenna)
          {
            if (Aux1.TOW != prevAux1TOW)
            {
              if (Aux1.Mode != prevAux1Mode)
              {
                prevAux1Mode = Aux1.Mode;
                if (this.GpsModeChanged != null) GpsModeChanged(Aux1.Mode, AntennaType.Aux1);
              }

              // calculate speed and heading
              this.SpeedAndHeading_Aux1.Update(Aux1.geoVel, Aux1.Mode);

              prevAux1TOW = Aux1.TOW;
            }
          }
        }
      }
      finally
      {
        // Cleared even when Parse or a handler throws, so the next Update can run.
        _isParsing = false;
      }
    }

    /// <summary>
    /// Called by the raw log when it starts a new file; the logged byte count restarts for that
    /// file.
    /// </summary>
    private void onLogFileCreated(object sender, string message)
    {
      WriteDebugInfo("New log file created");

      this.TotalBytesLogged = 0;

      // Make sure we are connected
      if (serialPort.IsOpen)
      {
        // Re-enable messages after we have set up the new file connection
        EnableMessages();
      }
    }

    /// <summary>
    /// Converts Cartesian x, y, z to latitude, longitude and altitude in closed form, with no
    /// iteration. Longitude comes from Atan2(y, x) and latitude from Atan, so both are returned in
    /// radians.
    /// </summary>
    protected static positionLLA ECEFtoLLA(positionXYZ input)
    {
      positionLLA output;

      double r2 = input.x * input.x + input.y * input.y;
      double r = Math.Sqrt(r2);
      double kb = 2.182048199171718E+15 * input.z * input.z;
      double rn = r2 + 0.9933056200098587 * input.z * input.z - 1.8230912546094608E+9;
      double rnTcp = 4.481472345240445E-5 * kb * r2 / (rn * rn * rn);
      double t = Math.Pow(1 + rnTcp + Math.Sqrt(rnTcp * rnTcp + 2 * rnTcp), 1.0 / 3.0);
      double poh = kb / (3 * Math.Pow(t + 1 / t + 1, 2) * rn * rn);
      double tr = Math.Sqrt(1 + 8.96294469048089E-5 * poh);
      double z0 = -(0.0066943799901413165 * poh * r) / (1 + tr) + Math.Sqrt(2.03403157953845E+13 * (1 + 1 / tr) - 0.9933056200098587 * poh * input.z * input.z / (tr * (1 + tr)) - poh * r2 / 2);
      double Z2 = Math.Pow(r - 0.0066943799901413165 * z0, 2);
      double normalalt = Math.Sqrt(Z2 + input.z * input.z);
      double normalal = Math.Sqrt(Z2 + 0.9933056200098587 * input.z * input.z);
      double retphi = 4.0408299984661445E+13 * input.z / (6.378137E+6 * normalal);
      output.alt = normalalt * (1 - 4.0408299984661445E+13 / (6.378137E+6 * normalal));
      output.lat = Math.Atan((input.z + 0.006739496742276434 * retphi) / r);
      output.lon = Math.Atan2(input.y, input.x);

      return output;
    }

    /// <summary>
    /// Calculates the great circle distance between two points on the earth
    /// http://stackoverflow.com/questions/639695/how-to-convert-latitude-or-longitude-to-meters
    /// </summary>
    /// <param name="p1">first point</param>
    /// <param name="p2">second point</param>
    /// <returns>distance between p1 and p2 in meters</returns>
    protected static double calcDistance(positionLLA p1, positionLLA p2)
    {
      // Haversine on a sphere with inputs in radians; e.g. p1 and p2 on the same meridian with
      // dlat = 0.001 give a ≈ 2.5E-7, c ≈ 0.001, and 6371 km times c times 1000, about 6371 m.
      double dlat = p2.lat - p1.lat;
      double dlon = p2.lon - p1.lon;
      double a = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(p1.lat) * Math.Cos(p2.lat) * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
      double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
      double d = 6371 * c;
      return d * 1000;
    }

    #region Props

    public string Port
    {
      get { return _Port; }
      set { _Port = value; }
    }
    public Parity Parity
    {
      get { return _Parity; }
      set { _Parity = value; }
    }
    public int Baudrate
    {
      get { return _Baudrate; }
      set { _Baudrate = value; }
    }

    /// <summary>
    /// Enabling logging starts the raw trace; disabling it stops the trace, but the SbfTrace object
    /// is kept for reuse.
    /// </summary>
    public bool IsLogging
    {
      get { return _isLogging; }
      set
      {
        // Without a storage path there is no trace, so logging stays off.
        this._isLogging = value && storagePath != null;
        if (_isLogging && storagePath != null)
        {
          // Created once, so the event subscription and the history clean-up happen only the first
          // time logging is turned on.
          if (sbfLog == null)
          {
            this.sbfLog = new SbfTrace(storagePath);
            this.sbfLog.LogFileCreated += onLogFileCreated;
            this.sbfLog.HistoryCleanUp();
          }
          sbfLog.Start();
        }
        else
        {
          if (this.sbfLog != null) this.sbfLog.Stop();
        }
      }
    }

    public string NmeaPort
    {
      get { return _NmeaPort; }
      set { _NmeaPort = value; }
    }

    public string Version
    {
      get
      {
        Version ver;
        ver = Assembly.GetExecutingAssembly().GetName().Version;
        return string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
      }
    }

    public int BytesInBuffer
    {
      // After Parse this is the count of bytes held back for the next call, such as an unfinished
      // line.
      get { return this.rxBuffer.Length; }
    }

    public int BytesReceived
    {
      // Cumulative count since the last Connect, which resets it to zero.
      get { return _bytesReceived; }
      private set { _bytesReceived = value; }
    }

    public int DataRate
    {
      // Sum of the latest receive and send rates from Update's 20-call window.
      get { return RxBytesPerSecond + TxBytesPerSecond; }
    }

    public PositionFixMode FixMode
    {
      get { return _FixMode; }
      // Set only by subclasses, e.g. through their ChangeOperationMode override.
      protected set { _FixMode = value; }
    }

    public bool IsMultiAntenna
    {
      get { return _multiAntenna; }
      set { _multiAntenna = value; }
    }
    public bool IsConnected
    {
      get { return serialPort != null && serialPort.IsOpen; }
    }

    public int CommandsInQueue
    {
      // Read without taking the lock that Send and the timer use.
      get { return this.commandStack.Count; }
    }

    public bool Watchdog
    {
      get { return _watchdog; }
      set { _watchdog = value; }
    }

    #endregion Props

    #region IReceiver implementation

    /// <summary>
    /// Members that each concrete receiver supplies; this class calls EnableMessages,
    /// DisableMessages, Parse, Invalidate, Main and Aux1 itself.
    /// </summary>
    public abstract void Reset(ResetType Type);
    public abstract void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS);
    public abstract void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval);
    public abstract void SetupDiffCorr(string DiCoPort, DiffCorrType DiffCorrType);
    public abstract void SetupMaxDiffAge(int MaxAge);
    public abstract void SetupNMEAoutput(int Baudrate, float Interval, int Messages);
    public abstract void SaveCurrentConfiguration();
    public abstract void ChangeOperationMode(PositionFixMode Mode);
    public abstract void EnableMessages();
    public abstract void DisableMessages();
    public abstract void ResetMsgCounters();
    /// <summary>
    /// Update calls this after each append. It must consume rxBuffer and leave in it only the bytes
    /// still to be parsed, as the NMEA subclass does with its trailing partial line.
    /// </summary>
    protected abstract void Parse();
    /// <summary>
    /// Called by Disconnect after the port is closed to clear the decoded solution data.
    /// </summary>
    protected abstract void Invalidate();

    public abstract int Interval { get; set; }
    public abstract PVT Main { get; }
    public abstract PVT Aux1 { get; }
    public abstract float Heading_Main { get; }
    public abstract float Heading_Aux1 { get; }
    public abstract float Speed { get; }
    public abstract BaseInfo Base { get; }
    public abstract float[] DOP { get; }
    public abstract SatUsage Sats_Main { get; }
    public abstract SatUsage Sats_Aux { get; }

    public abstract byte CPULoad { get; }
    public abstract int RxState { get; }
    public abstract int RxError { get; }
    public abstract int CrcErrors { get; }
    public abstract DateTime UTC { get; }
    public abstract int ElevationMask { set; }

    public abstract float GeoidUndulation { get; }
    public abstract LBandInfo LBAS { get; }

    #endregion IReceiver implementation
  }
}
