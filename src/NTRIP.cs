/*
 * Runs an NTRIP client that connects over TCP to a correction caster, requests a mount-point
 * stream with Basic authentication, and copies the bytes received from the caster to a serial port
 * for the GPS receiver. Connect resolves the address and starts a background worker that opens the
 * socket. That worker's completion handler sends the HTTP request, opens the serial port and
 * starts two timers. The 500 ms timer polls the socket for data and periodically builds a $GPGGA
 * sentence from the receiver's position, which a second worker sends; the 1 s timer turns byte
 * counts into a bit rate. Disconnect and Dispose stop the timers and close the port, the socket
 * and the optional log file.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using Mivatix.Common;
using Mivatix.Crs;
using System;

namespace Mivatix.Gps
{
    public class NTRIP : IDisposable
    {
        /// <summary>
        /// Raised after a connection completes and after every Disconnect, including one triggered
        /// by a failed GGA send; a connect attempt that fails does not raise it.
        /// </summary>
        public event EventHandler ConnectionChanged;
        #region Constants, fields and properties

        /// <summary>
        /// Names matched against NtripConnectionDetails.Name; some of them also switch on
        /// caster-specific behaviour in the connect completion handler and in the timer.
        /// </summary>
        public const string CASTER_NAME_USER_DEEFINED = "User-Defined";
        public const string CASTER_NAME_MOVERTK = "MoveRTK";
        public const string CASTER_NAME_MOVERTK_2 = "MoveRTK Backup";
        public const string CASTER_NAME_FLEPOS = "FLEPOS";
        public const string CASTER_NAME_FLEPOS_W = "FLEPOS-W";
        public const string CASTER_NAME_WALCORS = "WALCORS";
        public const string CASTER_NAME_FARMRTK = "FARMRTK";
        public const string CASTER_NAME_TOPNET = "TOPNET";
        public const string CASTER_NAME_DRIVENBY = "DrivenBy";
        public const string CASTER_NAME_LEICA = "LEICA";
        public const string CASTER_NAME_SPSLUX = "SPSLux";

        // This is a very poor attempt to create some network traffic
        // Other devices along the network path may terminate a TCP connection 
        // for lack of any network traffic. 
        // This mechanism should create some network traffic, by sending 
        // NMEA $GPGGA to the caster, every 10 seconds
        private const int DEFAULT_TX_INTERVAL = 10;

        // Used for the UI
        private static List<NtripCaster> casters;
        /// <summary>
        /// Static, shared list filled once by the static constructor; the setter replaces it for
        /// every instance and for FindCaster, GetCasters and GetStreams.
        /// </summary>
        public static List<NtripCaster> Casters
        {
            get { return casters; }
            set { casters = value; }
        }
        private int txBytes;
        /// <summary>
        /// Counts the request header and each GGA sentence queued for sending; reset on connect and
        /// on Disconnect.
        /// </summary>
        public int TxBytes
        {
            get { return txBytes; }
            private set { txBytes = value; }
        }

        private int rxBytes;
        /// <summary>
        /// Total caster bytes read from the socket since the last connect or Disconnect;
        /// bpsTimer_Elapsed derives RxBps from how much it grows.
        /// </summary>
        public int RxBytes
        {
            get { return rxBytes; }
            private set { rxBytes = value; }
        }

        private int rxBps;
        /// <summary>
        /// Bits per second over the last one-second tick in which RxBytes changed.
        /// </summary>
        public int RxBps
        {
            get { return rxBps; }
            private set { rxBps = value; }
        }

        private int txInterval;
        /// <summary>
        /// Seconds between GGA sends; ntripTimer_Elapsed divides by twice this value, so it must be
        /// at least 1.
        /// </summary>
        public int TxInterval
        {
            get { return txInterval; }
            set { txInterval = value; }
        }

        private int socketPort;
        private IPAddress socketIpAddress;

        /// <summary>
        /// Counts 500 ms ticks since the last GGA cycle; reset to 0 each time one is due.
        /// </summary>
        private byte counter;
        /// <summary>
        /// RxBytes as it stood at the previous bit-rate sample.
        /// </summary>
        private int prevRxBytes;

        /// <summary>
        /// Set by the timer just before the transmit worker starts and cleared by that worker when
        /// it finishes, so they hold at most one pending sentence.
        /// </summary>
        private string ggaString;
        private byte[] ggaBuffer;

        /// <summary>
        /// Taken again from the Connect argument on every Connect, so the prefixes added on
        /// completion do not pile up across reconnects.
        /// </summary>
        private string userAgent;

        private byte networkInstance;
        public byte NetworkInstance
        {
            get { return networkInstance; }
            set { networkInstance = value; }
        }

        /// <summary>
        /// Time since the last successful connect, built from the span's hours, minutes and seconds
        /// components; 00:00:00 while disconnected.
        /// </summary>
        public string Duration
        {
            get
            {
                if (!IsConnected) return "00:00:00";

                TimeSpan diff = DateTime.Now - ntripConnected;
                return string.Format("{0:00}:{1:00}:{2:00}", diff.Hours, diff.Minutes, diff.Seconds);
            }
        }

        /// <summary>
        /// Seconds since the last chunk arrived from the caster, or 0 while disconnected.
        /// </summary>
        public double TimeSinceLastDataRecieved
        {
            get
            {
                return (IsConnected) ? DateTime.Now.Subtract(ntripDataReceived).TotalSeconds : 0;
            }
        }

        /// <summary>
        /// Set by the constructor when the serial port name is not among the system's ports;
        /// Connect then throws.
        /// </summary>
        private bool flgInvalidNtripOutputPort;
        /// <summary>
        /// Set on connect to the CASTER_NAME_FLEPOS_W caster and cleared by the first GGA sentence
        /// built afterwards.
        /// </summary>
        private bool flgSendFleposWorkaround;

        /// <summary>
        /// Incremented on every successful connect that requests a stream, and appended to the
        /// User-Agent as #n.
        /// </summary>
        private int connectionInstance;
        #endregion

        #region Private fields
        private readonly bool logDiagnostics;
        /// <summary>
        /// Fires every 500 ms while connected; it drives both the GGA sends and the socket reads.
        /// </summary>
        private readonly Timer ntripTimer;
        /// <summary>
        /// Fires every second to sample RxBytes for RxBps.
        /// </summary>
        private readonly Timer bpsTimer;
        private readonly IReceiver myGpsReceiver;
        private readonly ASCIIEncoding myAsciiEncoder;
        /// <summary>
        /// Created only when logging is requested; logDiagnostics guards every use.
        /// </summary>
        private readonly FileStream myFileStream;
        private readonly StreamWriter myStreamWriter;
        private readonly SerialPort myNtripPort;
        private readonly BackgroundWorker myConnectWorker;
        private readonly BackgroundWorker myTransmitWorker;
        /// <summary>
        /// Replaced with a new socket on each Connect; a connect attempt that times out closes it.
        /// </summary>
        private Socket myNtripConnection;
        private DateTime ntripConnected;
        private DateTime ntripDataReceived;
        private NtripSettings.NtripConnectionDetails ntripSettings;
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// Builds the built-in caster table once per process. The first entry is a user-defined
        /// placeholder with an empty address and stream name. Some names occur under more than one
        /// country (CASTER_NAME_MOVERTK under CC_NL and CC_BE, CASTER_NAME_LEICA under CC_DK and
        /// CC_DE), which is why GetStreams and FindCaster match on country and name together.
        /// </summary>
        static NTRIP()
        {
            Casters = new List<NtripCaster>();

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_Other,
                Name = CASTER_NAME_USER_DEEFINED,
                Address = "",
                Port = 2101,
                Streams = new List<NtripStream>{
                    new NtripStream{Name = "", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false}}
            });

            // http://www.flepos.be/
            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_BE,
                Name = CASTER_NAME_FLEPOS,
                Address = "ntrip.flepos.be",
                Port = 2103,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "FLEPOSVRS31", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "FLEPOSVRS31GLO", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "FLEPOSNRS31", Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM32_GNSS,GlonassSupport = false},
					new NtripStream {Name = "FLEPOSNRS31GLO", Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true}
				}
            });

            // http://www.flepos.be/
            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_BE,
                Name = CASTER_NAME_FLEPOS_W,
                Address = "ntrip.flepos.be",
                Port = 2103,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "FLEPOSVRS31", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "FLEPOSVRS31GLO", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "FLEPOSNRS31", Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM32_GNSS,GlonassSupport = false},
					new NtripStream {Name = "FLEPOSNRS31GLO", Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true}
				}
            });

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_BE,
                Name = CASTER_NAME_WALCORS,
                Address = "157.164.253.36",
                Port = 8083,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "VRS31G", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "VRS31GG", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true}}
            });

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_GB,
                Name = CASTER_NAME_TOPNET,
                Address = "94.236.29.170",
                Port = 2101,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "VRS_GG_RTCM3", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "VRS_GG_CRM+", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.CMR, GlonassSupport = true}
				}
            });

            // https://us5.datacenter.movertk.nl/
            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_NL,
                Name = CASTER_NAME_MOVERTK,
                Address = "ntrip.movertk.nl",
                Port = 2101,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "VRS_GG_RTCM3.0", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "VRS_GG_RTCM3.1", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "VRS_G_RTCM3.0",  Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},

				}
            });

            // https://us5.datacenter.movertk.nl/
            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_NL,
                Name = CASTER_NAME_MOVERTK_2,
                Address = "62.132.218.212",
                Port = 2101,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "VRS_GG_RTCM3.0", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "VRS_GG_RTCM3.1", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "VRS_G_RTCM3.0",  Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},

				}
            });


            // https://us5.datacenter.movertk.nl/
            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_BE,
                Name = CASTER_NAME_MOVERTK,
                Address = "ntrip.movertk.nl",
                Port = 2102,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "VRS_GG_RTCM3.0", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "VRS_GG_RTCM3.1", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "VRS_G_RTCM3.0",  Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "NEA_G_CMR",  Type = NtripSolutionType.FKP, DiCo = DiffCorrType.CMR, GlonassSupport = false},
				}
            });

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_DE,
                Name = CASTER_NAME_FARMRTK,
                Address = "62.180.42.59",
                Port = 2102,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "FARMRTK-DE-31", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true}
				}
            });

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_DK,
                Name = CASTER_NAME_LEICA,
                Address = "87.54.19.195",
                Port = 10300,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "CMR-VRS", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.CMR, GlonassSupport = false},
					new NtripStream {Name = "VRS",     Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true}
				}
            });

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_BE,
                Name = CASTER_NAME_DRIVENBY,
                Address = "be.nrtk.eu",
                Port = 7801,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "VRS31G",  Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "VRS31GG", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true},
					new NtripStream {Name = "NEAR31G", Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = false},
					new NtripStream {Name = "NEAR31GG",Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM32_GNSS, GlonassSupport = true}
				}
            });

            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_DE,
                Name = CASTER_NAME_LEICA,
                Address = "de.nrtk.eu",
                Port = 7803,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "01-AG-RTCM3-iMAX-GG",    Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS,GlonassSupport = true},
					new NtripStream {Name = "02-AG-RTCM3-virtRef-GG", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.RTCM32_GNSS,GlonassSupport = true},
					new NtripStream {Name = "03-AG-CMR+-virtRef-GG",  Type = NtripSolutionType.VRS, DiCo = DiffCorrType.CMR,      GlonassSupport = true}
				}
            });
            Casters.Add(new NtripCaster
            {
                Country = CountryCode.CC_LU,
                Name = CASTER_NAME_SPSLUX,
                Address = "194.154.205.60",
                Port = 5005,
                Streams = new List<NtripStream>{
					new NtripStream {Name = "kiosquegg",  Type = NtripSolutionType.FKP, DiCo = DiffCorrType.RTCM3810, GlonassSupport = true},
					new NtripStream {Name = "cmr+", Type = NtripSolutionType.VRS, DiCo = DiffCorrType.CMR, GlonassSupport = true},

				}
            });
        }

        /// <summary>
        /// Sets up the timers and workers but opens nothing; the serial port at 19200 baud is
        /// opened only after a connection succeeds, and ntripPort must name an existing port or
        /// Connect will throw.
        /// </summary>
        public NTRIP(IReceiver gpsReceiver, string ntripPort, bool logging)
        {
            this.myGpsReceiver = gpsReceiver;
            this.NetworkInstance = 1;
            this.TxInterval = DEFAULT_TX_INTERVAL;

            myNtripPort = new SerialPort(ntripPort, 19200);
            ntripTimer = new Timer(500);
            ntripTimer.Elapsed += ntripTimer_Elapsed;

            bpsTimer = new Timer(1000);
            bpsTimer.Elapsed += bpsTimer_Elapsed;

            myConnectWorker = new BackgroundWorker();
            myConnectWorker.DoWork += myConnectWorker_DoWork;
            myConnectWorker.RunWorkerCompleted += myConnectWorker_RunWorkerCompleted;

            myTransmitWorker = new BackgroundWorker();
            myTransmitWorker.DoWork += myTransmitWorker_DoWork;

            myAsciiEncoder = new ASCIIEncoding();

            if (logging)
            {
                var count = 0;
                var folder = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DiagnosticFolder.NTRIP);
                string filename;
                // Picks the first unused numbered log name: with ntrip_1.log and ntrip_2.log
                // present, the loop stops at ntrip_3.log.
                do
                {
                    count++;
                    filename = Path.Combine(folder, string.Format("ntrip_{0}.log", count));

                } // check if file already exists
                while (System.IO.File.Exists(filename));

                myFileStream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write);
                myStreamWriter = new StreamWriter(myFileStream);
                logDiagnostics = true;
            }

            // Check if the NTRIP output port actually exists
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            // Compares the port name exactly as given against the system's port list.
            if (Array.Exists(portNames, delegate(string s) { return s.Equals(myNtripPort.PortName); }) == false)
            {
                flgInvalidNtripOutputPort = true;
                WriteLogMessage("NTRIP serial output port does not exist!");
            }

        }


        /// <summary>
        /// Disconnects first so the serial port closes and ConnectionChanged fires before the
        /// timers are disposed; the log closes last so the disconnect messages are still written.
        /// </summary>
        public void Dispose()
        {
            if (IsConnected) Disconnect();
            // Also closes a socket left over from a failed connect, for which IsConnected is
            // false.
            if (myNtripConnection != null) myNtripConnection.Close();

            ntripTimer.Dispose();
            bpsTimer.Dispose();
            myNtripPort.Dispose();

            if (logDiagnostics)
            {
                myStreamWriter.Close();
                myFileStream.Close();
            }
        }

        #endregion

        #region Static methodes

        /// <summary>
        /// NtripCaster and NtripStream are structs, so List.Find returns a default value when
        /// nothing matches. Its null Streams or null stream Name then makes the method return false
        /// instead of throwing. For CC_Other only the name is compared, so the first caster in the
        /// list with that name is returned.
        /// </summary>
        public static bool FindCaster(NtripSettings.NtripConnectionDetails conn, ref NtripCaster caster, ref NtripStream stream)
        {
            caster = conn.Country == CountryCode.CC_Other ?
                Casters.Find(c => c.Name == conn.Name) :
                Casters.Find(c => c.Country == conn.Country && c.Name == conn.Name);

            if (caster.Streams != null)
            {
                stream = caster.Streams.Find(s => s.Name == conn.Stream);
                return (!string.IsNullOrEmpty(stream.Name));
            }
            return false;
        }

        public static List<NtripCaster> GetCasters(CountryCode country)
        {
            return Casters.FindAll(caster => caster.Country == country);
        }

        public static List<NtripStream> GetStreams(CountryCode country, string casterName)
        {
            // Returns null when no caster matches, because the default NtripCaster has no stream
            // list.
            return Casters.Find(caster => caster.Country == country && caster.Name == casterName).Streams;
        }

        #endregion

        /// <summary>
        /// Encodes the text as ASCII, so characters outside ASCII become '?', and then as Base64;
        /// 'user:pass' gives 'dXNlcjpwYXNz'.
        /// </summary>
        private string ToBase64(string input)
        {
            var inputBytes = myAsciiEncoder.GetBytes(input);
            return Convert.ToBase64String(inputBytes, 0, inputBytes.Length);

        }

        #region Logging Functions

        private void WriteLogMessage(string message)
        {
            if (!logDiagnostics) return;
            myStreamWriter.WriteLine(message);
        }

        /// <summary>
        /// Writes received caster bytes as characters, one line per chunk.
        /// </summary>
        private void WriteLogMessage(char[] message)
        {
            if (!logDiagnostics) return;
            myStreamWriter.WriteLine(message);
        }

        #endregion

        #region NTRIP Connection

        /// <summary>
        /// Checks its inputs, resolves the caster address and hands the socket connect to
        /// myConnectWorker. It returns before the connection is made, and success is reported
        /// through ConnectionChanged. A DNS failure propagates to the caller.
        /// </summary>
        public void Connect(NtripSettings.NtripConnectionDetails settings, string useragent)
        {
            if (myGpsReceiver == null) throw new Exception("GPS receiver not set");
            if (flgInvalidNtripOutputPort) throw new Exception("Invalid NTRIP output port");
            if (string.IsNullOrEmpty(settings.Username)) throw new ArgumentException("Invalid username or password");
            if (string.IsNullOrEmpty(settings.Password)) throw new ArgumentException("Invalid username or password");

            try
            {
                try
                {
                    // See if we can convert it to an IP address
                    string[] sa = settings.Address.Split('.');
                    Int32.Parse(sa[0]);
                    socketIpAddress = IPAddress.Parse(settings.Address);

                }
                catch (Exception)
                {
                    // No, assume it's a domain name
                    var result = Dns.GetHostEntry(settings.Address);
                    var addresses = result.AddressList;
                    // Takes the first IPv4 address, because the socket below is IPv4 only.
                    socketIpAddress = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
                }

            }
            finally
            {
                // Runs whether or not resolution succeeded, so the port is stored even when an
                // exception leaves this method.
                socketPort = settings.Port;
            }

            // Null when the host has no IPv4 address.
            if (socketIpAddress != null)
            {
                // A second Connect while a connect attempt is still running is logged and ignored.
                if (!myConnectWorker.IsBusy)
                {
                    // A new socket on every connect, because a closed socket cannot be reused for
                    // BeginConnect; the previous one is closed first.
                    if (myNtripConnection != null) myNtripConnection.Close();
                    myNtripConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    this.userAgent = useragent;
                    // Stored for the completion handler, which builds the request from it.
                    ntripSettings = settings;
                    WriteLogMessage(string.Empty);
                    WriteLogMessage(DateTime.Now.ToLongTimeString());
                    WriteLogMessage(string.Format("Connecting to NTRIP mountpoint: {0}:{1}", socketIpAddress, socketPort));
                    myConnectWorker.RunWorkerAsync();
                }
                else
                {
                    WriteLogMessage(string.Empty);
                    WriteLogMessage(DateTime.Now.ToLongTimeString());
                    WriteLogMessage("Connection thread is already working");
                }
            }
            else
            {
                WriteLogMessage(string.Empty);
                WriteLogMessage(DateTime.Now.ToLongTimeString());
                WriteLogMessage("Failed to get a valid IP-address");
            }
        }

        /// <summary>
        /// Can run from the caller, from Dispose or from the transmit worker after a failed send.
        /// It resets the byte counters, so the next bit-rate tick sets RxBps to 0. It stops both
        /// timers so no further reads touch the closed socket, closes the serial port and the
        /// socket, and then raises ConnectionChanged.
        /// </summary>
        public void Disconnect()
        {
            RxBytes = 0;
            TxBytes = 0;

            WriteLogMessage(string.Empty);
            WriteLogMessage(DateTime.Now.ToLongTimeString());

            if (ntripTimer.Enabled)
            {
                ntripTimer.Stop();
                WriteLogMessage("Stop NTRIP timer");
            }
            bpsTimer.Stop();

            if (myNtripPort != null && myNtripPort.IsOpen)
            {
                myNtripPort.Close();
                WriteLogMessage("Close NTRIP port");
            }

            if (myNtripConnection != null)
            {
                // A socket the caster has dropped no longer reports Connected, but is closed too.
                if (myNtripConnection.Connected) myNtripConnection.Shutdown(SocketShutdown.Both);
                myNtripConnection.Close();
                WriteLogMessage("Close NTRIP socket connection");
            }
            if (ConnectionChanged != null) ConnectionChanged.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Example: RxBytes growing from 1200 to 1500 between ticks gives RxBps = 300 * 8 = 2400.
        /// When nothing arrived during a tick, the early return leaves the previous rate in place.
        /// </summary>
        private void bpsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (prevRxBytes == RxBytes) return;

            // RxBytes drops to 0 on connect or Disconnect; starting again from zero avoids a
            // negative difference.
            if (RxBytes == 0)
            {
                prevRxBytes = 0;
                RxBps = 0;
                return;
            }

            RxBps = (RxBytes - prevRxBytes) * 8;// Bits per Second

            prevRxBytes = RxBytes;
        }

        /// <summary>
        /// Runs every 500 ms. Nothing happens, not even a socket read, while the receiver is absent
        /// or disconnected. With TxInterval 10 the GGA branch runs when counter is 0 and then every
        /// 20 ticks, so on the first tick after connect and every 10 s after that.
        /// </summary>
        private void ntripTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsConnected) return;
            if (myGpsReceiver == null) return;
            if (!myGpsReceiver.IsConnected) return;

            // Every TxInterval seconds, send position to the ntrip caster
            // To keep the NAT open
            if (counter % (2 * TxInterval) == 0)
            {
                // Assemble $GPGGA sentence
                Geodetic geo = new Geodetic();
                geo.FromRadians(myGpsReceiver.Main.geoPos.lat, myGpsReceiver.Main.geoPos.lon, myGpsReceiver.Main.geoPos.alt);
                // An invalid position skips the send for this cycle, but the counter below is
                // still reset.
                if (geo.IsValid)
                {
                    double[] deg = geo.ToDegrees();

                    GPGGA gpgga = new GPGGA();
                    gpgga.Latitude = deg[0];
                    gpgga.Longitude = deg[1];
                    gpgga.Altitude = deg[2];
                    gpgga.HDOP = myGpsReceiver.DOP[1];
                    // Satellite count is the GPS plus GLONASS satellites used.
                    gpgga.NrSV = (byte)(myGpsReceiver.Sats_Main.gpsUsed + myGpsReceiver.Sats_Main.gloUsed);
                    gpgga.Mode = myGpsReceiver.Main.Mode;
                    gpgga.SatelliteTime = myGpsReceiver.UTC;
                    gpgga.Undulation = myGpsReceiver.GeoidUndulation;

                    // Workaround for FLEPOS-W: send a fixed latitude once after connecting
                    if (flgSendFleposWorkaround)
                    {
                        flgSendFleposWorkaround = false;
                        gpgga.Latitude = 50.6875;
                    }



                    // Only one send runs at a time; if the previous one is still in progress, this
                    // sentence is dropped and logged.
                    if (!myTransmitWorker.IsBusy)
                    {
                        ggaString = gpgga.Encode();	// Convert the $GPGGA struct to a NMEA string and encode it to send via NTRIP
                        ggaBuffer = NmeaEncoder.ToByteArray(ggaString);
                        // Counted when queued, before the worker actually sends it.
                        TxBytes += ggaBuffer.Length;
                        myTransmitWorker.RunWorkerAsync();
                    }
                    else
                    {
                        WriteLogMessage("<ERR:Background worker is busy!>");
                    }
                }


                counter = 0;
            }

            // Reads everything the socket has buffered, without blocking, and forwards the raw
            // bytes unchanged to the serial port while logging them as ASCII characters.
            var numBytes = myNtripConnection.Available;
            if (numBytes > 0)
            {
                var bytes = new byte[numBytes];
                RxBytes += myNtripConnection.Receive(bytes);
                WriteLogMessage(myAsciiEncoder.GetChars(bytes));

                if (myNtripPort.IsOpen) myNtripPort.Write(bytes, 0, numBytes);
                ntripDataReceived = DateTime.Now;

            }
            counter++;

        }

        /// <summary>
        /// Runs on a worker thread and waits up to 10 s on BeginConnect; on timeout the socket is
        /// closed, so the completion handler sees it as not connected.
        /// </summary>
        private void myConnectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var result = myNtripConnection.BeginConnect(socketIpAddress, socketPort, null, null);
            var success = result.AsyncWaitHandle.WaitOne(10000, true);	// Wait 10sec for timeout point
            if (!success)
            {
                myNtripConnection.Close();
            }

        }

        /// <summary>
        /// Runs after the connect attempt. On success it resets the counters and sends the HTTP GET
        /// for the mount point when a stream name is set. It then opens the serial port, starts
        /// both timers and raises ConnectionChanged. Without a stream name no request is sent, but
        /// the port and timers still start.
        /// </summary>
        private void myConnectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!myNtripConnection.Connected)
            {
                WriteLogMessage("Failed to connect to NTRIP caster");
                return;
            }

            RxBytes = 0;
            TxBytes = 0;
            counter = 0;
            ntripConnected = DateTime.Now;

            if (!string.IsNullOrEmpty(ntripSettings.Stream))
            {
                connectionInstance++;

                // Send special instructions to the Flepos caster
                if (ntripSettings.Name == CASTER_NAME_FLEPOS_W)
                {
                    flgSendFleposWorkaround = true;
                }

                // Workaround for MoveRTK Caster : Add SSNTST to User-Agent string
                // https://www.movertk.nl/shop/documentation/moverlab+software-download-and+setup-onboarding+ntrip+client/
                if (ntripSettings.Name == CASTER_NAME_MOVERTK || ntripSettings.Name == CASTER_NAME_MOVERTK_2)
                {
                    userAgent = "SSNTST " + userAgent;
                }

                // Example: user agent 'App/1.0' on the first successful connect gives 'NTRIP
                // App/1.0 #1'; for CASTER_NAME_MOVERTK or CASTER_NAME_MOVERTK_2 it becomes 'NTRIP
                // SSNTST App/1.0 #1'.
                userAgent = string.Format("NTRIP {0} #{1}", userAgent, connectionInstance);

                var credentials = ToBase64(ntripSettings.Username + ":" + ntripSettings.Password);
                var header = "GET /" + ntripSettings.Stream + " HTTP/1.1\r\n";
                header += string.Format("User-Agent: {0}\r\n", userAgent);
                header += "Authorization: Basic " + credentials + "\r\n";
                // Each header line ends in CR LF, and the blank line that follows ends the
                // request.
                header += "Accept: */*\r\nConnection: close\r\n";
                header += "\r\n";

                WriteLogMessage(string.Empty);
                // The Base64 credentials are masked before the header reaches the log.
                WriteLogMessage(header.Replace(credentials, "*****"));

                var buffer = myAsciiEncoder.GetBytes(header);
                TxBytes += myNtripConnection.Send(buffer);

            }

            WriteLogMessage(string.Format("Open NTRIP port: {0}", myNtripPort.PortName));
            // Opened only once the caster connection exists, so corrections reach the port only
            // while connected.
            if (!myNtripPort.IsOpen) myNtripPort.Open();

            WriteLogMessage("Start NTRIP and BPS timers");
            ntripTimer.Start();
            bpsTimer.Start();

            if (ConnectionChanged != null) ConnectionChanged.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Follows the socket's state as of its last operation, so a caster that drops the link may
        /// still read as connected until a send or receive fails.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return myNtripConnection != null && myNtripConnection.Connected;
            }
        }

        /// <summary>
        /// Sends the pending GGA sentence off the timer thread. A send failure logs the error and
        /// disconnects. Either way the pending buffer is cleared, so a stale sentence is never sent
        /// again.
        /// </summary>
        private void myTransmitWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (ggaBuffer == null || ggaBuffer.Length == 0) return;
            if (myNtripConnection == null || !myNtripConnection.Connected) return;

            try
            {
                myNtripConnection.Send(ggaBuffer);
                WriteLogMessage(string.Empty);
                WriteLogMessage(ggaString);
                WriteLogMessage(string.Empty);
            }
            catch (Exception ex)
            {
                WriteLogMessage(string.Empty);
                WriteLogMessage(string.Format("<ERR:{0}>", ex.Message));
                WriteLogMessage(string.Empty);
                Disconnect();
            }
            finally
            {
                ggaString = string.Empty;
                ggaBuffer = new byte[0];
            }
        }
        #endregion
    }
}
