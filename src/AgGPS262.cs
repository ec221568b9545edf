using System;

using Mivatix.Dbg;
using Mivatix.Gps;
using Mivatix.Common;

namespace Mivatix.Gps
{
  public class AgGPS262 : NmeaReceiver
  {
    private const Byte ETX = 0x03;
    private const Byte DLE = 0x10;

    private int _Interval;

    #region Constructor

    public AgGPS262(string logPath)
      : base(logPath, false)
    {
      // Starts in Combined mode, so Main reports a fix only for RTK solutions until
      // ChangeOperationMode switches to DifferentialGps, where Dgps solutions count.
      this.FixMode = PositionFixMode.Combined;
    } 

    #endregion Constructor

    #region Receiver API

    public override void Reset(ResetType Type)
    {
      switch (Type)
      {
        case ResetType.Hard:
          break;
        case ResetType.Soft:
          break;
        case ResetType.StoredPosition:
          break;
        case ResetType.Configuration:
          break;
        case ResetType.Ephemeris:
          break;
        case ResetType.RTK:
          break;
        case ResetType.Attitude:
          break;
        case ResetType.Invalidate:
          Invalidate();
          break;
        default:
          break;
      }
    }

    public override void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
    {
      // Empty
    }

    public override void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
    {
      // Empty
    }

    public override void SetupDiffCorr(string DiCoPort, DiffCorrType DiffCorrType)
    {
      // Empty
    }

    public override void SetupMaxDiffAge(int MaxAge)
    {
      // Empty
    }

    public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
    {
      // Empty
    }

    public override void SaveCurrentConfiguration()
    {
      // Empty
    }

    public override void ChangeOperationMode(PositionFixMode Mode)
    {
      this.FixMode = Mode;
    }

    public override void EnableMessages()
    {
      if (!serialPort.IsOpen) return;

      // enable satellites
      byte[] msg = new byte[] {
        DLE, 0xbc, 0x00, 0x11,	// Header
        0x11, 0x03, 0x01, 0x00,	// GSV
        0x00, 0x02, 0x04, 0x00,
        DLE, ETX };				// Footer
      // Packets are written straight to the port, not queued, and framed between DLE and DLE ETX.
      serialPort.Write(msg, 0, msg.Length);

      // enable nmea stream
      msg = new byte[] {
        DLE, 0x7a, 0x80, 0x00,	// Header
        0x00, 0x00, 0x00, 0x0D,
        DLE, ETX };				// Footer
      serialPort.Write(msg, 0, msg.Length);
    }

    public override void DisableMessages()
    {
      // disable nmea stream as there is no possiblity to put the 262 into passthrough mode
      byte[] msg = new byte[] {
        DLE, 0x7a, 0x80, 0x00,	// Header
        0x00, 0x00, 0x00, 0x00,
        DLE, ETX };				// Footer
      // Like EnableMessages, nothing is written to a closed port.
      if (serialPort.IsOpen) serialPort.Write(msg, 0, msg.Length);
    }

    #endregion Receiver API

    #region Properties

    public override PVT Main
    {
      get 
      {
        PVT retVal = base.Main;

        if (this.FixMode == PositionFixMode.DifferentialGps)
        {
          // In DifferentialGps mode a DGPS solution counts as a position fix; otherwise only an
          // RTK fix does.
          retVal.PositionFix = retVal.Mode == SolutionType.Dgps;
        }
        else
        {
          retVal.PositionFix = retVal.Mode == SolutionType.RtkFixAndProp;
        }
        return retVal;
      }
    }

    public override PVT Aux1
    {
      // Throws, so IsMultiAntenna must stay false for this receiver or Update will throw.
      get { throw new NotSupportedException("Receiver has no auxiliary antenna."); }
    }

    public override SatUsage Sats_Aux
    {
      get { throw new NotSupportedException("Receiver has no auxiliary antenna."); }
    }

    public override int ElevationMask
    {
      set
      {
        if (value > 0)
        {
          //Kann nicht unter 10degree eingestellt werden
        }
      }
    }

    public override LBandInfo LBAS
    {
      get { return new LBandInfo(); }
    }
    public override int RxState
    {
      get { return 0; }
    }
    public override int RxError
    {
      get { return 0; }
    }
    public override int CrcErrors
    {
      get { return nmea.cntCRCErrors; }
    }
    public override int Interval
    {
      get { return _Interval; }
      set { _Interval = value; }
    }

    public int GGACount
    {
      get { return nmea.cntGPGGA; }
    }
    public int GSVCount
    {
      get { return nmea.cntGPGSV; }
    }
    public int VTGCount
    {
      get { return nmea.cntGPVTG; }
    }
    public int GSACount
    {
      get { return nmea.cntGPGSA; }
    }
    #endregion Properties
  }
}
