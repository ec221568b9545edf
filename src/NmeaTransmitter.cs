/*
 * Periodically writes selected NMEA sentences, encoded from public sentence objects that callers
 * keep filled, to a serial port. A bitmask of enabled message types decides what each tick sends.
 * The port is opened when the first type is enabled and closed when the last is disabled. Ticks
 * come from a multimedia timer if a startup probe shows it firing, otherwise from a threading
 * timer. Ticks and port closing share a lock on the port. GSA, GSV and MIVATIX are throttled to
 * one send per five seconds.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Mivatix.Common;

namespace Mivatix.Gps
{
    public class NmeaTransmitter
    {
        /// <summary>
        /// Each tick encodes whatever these objects hold at that moment, so callers update them in
        /// place.
        /// </summary>
        public GPGGA GGA;
        public GPVTG VTG;
        public GPZDA ZDA;
        public GPGSV GSV;
        public GPGSA GSA;
        public GPRMC RMC;
        public GPSBG MIVATIX;
        /// <summary>
        /// Timer period in whole milliseconds, set through Interval.
        /// </summary>
        private int outputInterval;
        /// <summary>
        /// Bitmask of enabled NmeaMessageType flags, changed only by EnableMessage and
        /// DisableMessage.
        /// </summary>
        private int outputSelection;
        /// <summary>
        /// Time of the last throttled send. It starts at construction, so GSA, GSV and MIVATIX
        /// first go out no sooner than 5 s after the transmitter is created.
        /// </summary>
        private DateTime prev5sTransmission;
        private Timer threadTimer;
        private MultimediaTimer mmediaTimer;
        private readonly SerialPort port;
        private bool useImplementAntenna;
        private bool hasMultimediaTimer;

        /// <summary>
        /// A rate in Hz stored as a truncated period in milliseconds. For example, 3 Hz becomes 333
        /// ms and reads back as about 3.003.
        /// </summary>
        public float Interval
        {
            get { return 1000f / outputInterval; }
            set
            {
                this.outputInterval = (int)(1000f / value);

                // Retimes whichever timer initTimers chose; the threading timer restarts with an
                // immediate first tick.
                if (this.HasMultimediaTimer)
                    this.mmediaTimer.Period = this.outputInterval;
                else
                    this.threadTimer.Change(0, this.outputInterval);
            }
        }

        public int Baudrate
        {
            get { return this.port.BaudRate; }
            set { this.port.BaudRate = value; }
        }

        /// <summary>
        /// True while the port is open, which follows from at least one message being enabled.
        /// </summary>
        public bool IsTransmitting
        {
            get { return this.port.IsOpen; }
        }

        public bool UseImplementAntenna
        {
            get { return this.useImplementAntenna; }
            set { this.useImplementAntenna = value; }
        }

        public bool HasMultimediaTimer
        {
            get { return this.hasMultimediaTimer; }
            private set { this.hasMultimediaTimer = value; }
        }

        /// <summary>
        /// initTimers must run before Interval is set, because the setter reconfigures the timers
        /// it creates. With the threading timer, setting Interval already starts 1 s ticks, which
        /// write nothing until a message opens the port.
        /// </summary>
        public NmeaTransmitter(string outputPort)
        {
            this.GGA = new GPGGA();
            this.VTG = new GPVTG();
            this.ZDA = new GPZDA();
            this.GSA = new GPGSA();
            this.GSV = new GPGSV();
            this.RMC = new GPRMC();
            this.MIVATIX = new GPSBG();
            this.port = new SerialPort(outputPort);

            this.initTimers();

            // for 5 second transmissions
            this.prev5sTransmission = DateTime.Now;

            // defaults
            this.Interval = 1; // Hz
            this.Baudrate = 9600;
            this.UseImplementAntenna = false;
        }

        /// <summary>
        /// Adds the flag only if it is not already set, so the += never counts a type twice. The
        /// first enabled message opens the port and starts the timer. If opening throws, the whole
        /// selection is cleared, not just the new flag, and the exception propagates.
        /// </summary>
        public void EnableMessage(NmeaMessageType messageType)
        {
            // only allow enable each message once
            if (!((this.outputSelection & (int)messageType) == (int)messageType))
            {
                this.outputSelection += (int)messageType;
                if (this.outputSelection > 0 && !this.port.IsOpen)
                    try
                    {
                        this.port.Open();

                        if (this.HasMultimediaTimer)
                            this.mmediaTimer.Start();
                        else
                            this.threadTimer.Change(0, this.outputInterval);
                    }
                    catch (Exception)
                    { // negate change if port doesnt open
                        this.outputSelection = 0;
                        throw;
                    }
            }
        }

        /// <summary>
        /// Subtracts the flag only if it is set, which keeps the mask from going negative on
        /// repeated calls.
        /// </summary>
        public void DisableMessage(NmeaMessageType messageType)
        {
            if ((this.outputSelection & (int)messageType) == (int)messageType)
            {
                this.outputSelection -= (int)messageType;

                // Removing the last message closes the port and stops the timer; a tick still
                // writing finishes first.
                if (this.outputSelection == 0 && this.port.IsOpen)
                {
                    lock (this.port) port.Close();

                    if (this.HasMultimediaTimer)
                        this.mmediaTimer.Stop();
                    else
                        this.threadTimer.Change(0, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Every bit of messageType must be set for this to return true.
        /// </summary>
        public bool IsMessageEnabled(NmeaMessageType messageType)
        {
            return (this.outputSelection & (int)messageType) == (int)messageType;
        }

        /// <summary>
        /// Prefers the multimedia timer when its probe fires. The threading timer is created in
        /// every case, with due time 0 and no period, so it fires once immediately and then waits
        /// for Change.
        /// </summary>
        private void initTimers()
        {
            // test available timers
            bool threadingTimerSuccess = TestThreadingTimer();

            this.HasMultimediaTimer = TestMultimediaTimer();

            if (this.HasMultimediaTimer)
            {
                this.mmediaTimer = new MultimediaTimer
                {
                    Period = 50
                };
                this.mmediaTimer.Tick += new System.EventHandler(this.mmediaTimer_Tick);
            }

            this.threadTimer = new Timer(this.threadTimer_Elapsed, null, 0, Timeout.Infinite);
        }

        /// <summary>
        /// Runs only on Win32NT. Starts a 10 ms one-shot timer and waits 50 ms; success is true
        /// only if the Tick handler ran in that window.
        /// </summary>
        private static bool TestMultimediaTimer()
        {
            bool success = false;

            if (MivatixEnvironment.RunningPlatform == MivatixEnvironment.Platform.Win32NT)
                using (MultimediaTimer timer = new MultimediaTimer() { Mode = TimerMode.OneShot, Period = 10 })
                {
                    timer.Tick += (o, e) => success = true;
                    timer.Start();
                    System.Threading.Thread.Sleep(50);
                    timer.Stop();
                }

            return success;
        }

        /// <summary>
        /// Same probe for System.Threading.Timer: a 10 ms one-shot callback has 50 ms to set
        /// success.
        /// </summary>
        private static bool TestThreadingTimer()
        {
            bool success = false;

            using (Timer timer = new Timer(o => success = true, null, 10, Timeout.Infinite))
            {
                Thread.Sleep(50);
            }
            return success;
        }

        /// <summary>
        /// Both timer callbacks take the port lock and recheck IsOpen. A tick racing with
        /// DisableMessage therefore either finishes its writes before Close or finds the port
        /// closed and skips.
        /// </summary>
        private void threadTimer_Elapsed(object state)
        {
            lock (this.port) if (this.port.IsOpen) this.doTransmitTask();
        }

        private void mmediaTimer_Tick(object sender, EventArgs e)
        {
            lock (this.port) if (this.port.IsOpen) this.doTransmitTask();
        }

        /// <summary>
        /// Runs under the port lock. GGA, RMC, VTG and ZDA go out on every tick, in that order; the
        /// remaining types are throttled below.
        /// </summary>
        private void doTransmitTask()
        {
            if (this.IsMessageEnabled(NmeaMessageType.GGA))
                this.port.Write(this.GGA.Encode());

            if (this.IsMessageEnabled(NmeaMessageType.RMC))
                this.port.Write(this.RMC.Encode());

            if (this.IsMessageEnabled(NmeaMessageType.VTG))
                this.port.Write(this.VTG.Encode());

            if (this.IsMessageEnabled(NmeaMessageType.ZDA))
                this.port.Write(this.ZDA.Encode());

            // bump these messages every 5 seconds
            if (this.IsMessageEnabled(NmeaMessageType.GSA) ||
                this.IsMessageEnabled(NmeaMessageType.GSV) ||
                this.IsMessageEnabled(NmeaMessageType.MIVATIX))
            {
                // At 10 Hz, with ticks every 100 ms, this branch sends about every 50th tick. The
                // timestamp is reset only when it sends, so the gap is at least 5 s plus up to one
                // tick.
                TimeSpan ts = DateTime.Now.Subtract(this.prev5sTransmission);

                if (ts.TotalMilliseconds >= 5000)
                {
                    this.prev5sTransmission = DateTime.Now;

                    if (this.IsMessageEnabled(NmeaMessageType.GSA))
                        this.port.Write(this.GSA.Encode());

                    if (this.IsMessageEnabled(NmeaMessageType.GSV))
                        this.port.Write(this.GSV.Encode());

                    if (this.IsMessageEnabled(NmeaMessageType.MIVATIX))
                        this.port.Write(this.MIVATIX.Encode());
                }
            }
        }
    }
}
