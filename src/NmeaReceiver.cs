using System;
using System.Linq;
using System.IO;

namespace Mivatix.Gps
{
  public abstract class NmeaReceiver : GpsReceiver
  {
    private int pvtTOW;
    protected NmeaDecoder nmea;

    protected NmeaReceiver(string logPath, bool diagnosticLogging)
      : base(logPath, diagnosticLogging)
    {
      this.nmea = new NmeaDecoder();
    }

    protected override void Parse()
    {
      byte[] trail = new byte[0];
      MemoryStream msBuffer = new MemoryStream(rxBuffer);
      StreamReader rxReader = new StreamReader(msBuffer);

      // Check if stream is incomplete and cannot be decoded now
      if (rxBuffer[rxBuffer.Length - 1] != NmeaDecoder.NL)
      {
        byte[] reversedTrail = new byte[0xff];
        int i = 0;
        int j = rxBuffer.Length - 1;

        if (j == 0)
        {
          // Buffer has only one byte, which is not a terminating newline: Not parsable
          trail = this.rxBuffer;
        }
        else
        {
          // Copy the buffer end to the preliminary trail
          while (j > 0 && i < 0xff && rxBuffer[j] != NmeaDecoder.NL && rxBuffer[j - 1] != NmeaDecoder.CR)
          {
            reversedTrail[i++] = rxBuffer[j--];
          }

          // The last byte is suspicious, because it cannot be evaluated without
          // knowing if the second last is a control byte, or end of stream.
          // Special case: Start of rx-buffer reached and this is not a message.
          if (j == 0)
          {
            reversedTrail[i++] = rxBuffer[j];
          }

          // Copy onto exact fit trail, reverse order
          int k = 0;
          trail = new byte[i];
          for (j = i - 1; j >= 0; j--)
            trail[k++] = reversedTrail[j];
        }
      }

      // Process everything apart from the trail
      msBuffer.SetLength(rxBuffer.Length - trail.Length);
      string message = rxReader.ReadLine();
      // An empty line counts as a fragment and the lines after it are still parsed.
      while (message != null)
      {
        nmea.Parse(message);
        message = rxReader.ReadLine();
      }

      // Keep trail, it will build up the next stream
      rxBuffer = trail;
    }

    public override void ResetMsgCounters()
    {
      nmea.ResetCounters();
    }

    protected override void Invalidate()
    {
      nmea.sGPGGA = new GPGGA();
      nmea.sGPGSV = new GPGSV();
      nmea.sGPZDA = new GPZDA();
    }

    public override PVT Main
    {
      get
      {
        PVT retVal = new PVT();

        // Time
        TimeSpan time = nmea.sGPGGA.SatelliteTime - new System.DateTime(1980, 1, 6);
        retVal.WNc = (short)(time.TotalSeconds / 604800);
        // TOW is in milliseconds rounded to 10 ms, so for example 345.678 s gives 345680.
        retVal.TOW = (int)(1000 * Math.Round(time.TotalSeconds - retVal.WNc * 604800, 2));

        retVal.geoPos.lat = nmea.sGPGGA.Latitude;
        retVal.geoPos.lon = nmea.sGPGGA.Longitude;
        retVal.geoPos.alt = nmea.sGPGGA.Altitude;

        retVal.NrSV = nmea.sGPGGA.NrSV;
        retVal.MeanCorrAge = 0;

        retVal.pError = 0;

        retVal.geoVel.Ve = 0;
        retVal.geoVel.Vn = 0;
        retVal.geoVel.Vu = 0;

        retVal.carPos.x = retVal.carPos.y = retVal.carPos.z = 0;

        retVal.Mode = nmea.sGPGGA.Mode;

        // Cached so Base reports the TOW of the last Main read.
        this.pvtTOW = retVal.TOW;
        return retVal;
      }
    }

    public override SatUsage Sats_Main
    {
      get
      {
        SatUsage sats = new SatUsage();
        sats.gpsAvail = nmea.sGPGSV.NrGpsSats;
        sats.gloAvail = nmea.sGLGSV.NrGloSats;
        sats.sbasAvail = nmea.sGPGSV.NrSbasSats;

        // NMEA gives no per-satellite usage here, so every visible satellite is counted as used.
        sats.gpsUsed = sats.gpsAvail;
        sats.gloUsed = sats.gloAvail;
        sats.sbasUsed = sats.sbasAvail;

        return sats;
      }
    }

    public override float Heading_Main
    {
      // TrueTrack arrives in degrees and is converted to radians.
      get { return (float)(nmea.sGPVTG.TrueTrack * Math.PI / 180.0); }
    }

    public override PVT Aux1
    {
      get { return new PVT(); }
    }

    public override SatUsage Sats_Aux
    {
      get { return new SatUsage(); }
    }

    public override float Heading_Aux1
    {
      get { return 0; }
    }

    public override float Speed
    {
      // Converts km/h to m/s, for example 36 km/h to 10.
      get { return nmea.sGPVTG.SpeedKpH / 3.6f; }
    }

    public override BaseInfo Base
    {
      get
      {
        BaseInfo retVal = new BaseInfo();
        retVal.TOW = this.pvtTOW;
        retVal.BaseID = (short)nmea.sGPGGA.BaseId;
        retVal.DiffCorrAge = nmea.sGPGGA.DiffAge;
        return retVal;
      }
    }

    public override byte CPULoad
    {
      get { return 0; }
    }

    public override DateTime UTC
    {
      // ZDA time is used once a ZDA sentence has set a year; until then GGA time is used.
      get{return nmea.sGPZDA.SatelliteTime.Year > 1 ? nmea.sGPZDA.SatelliteTime : nmea.sGPGGA.SatelliteTime;}
    }

    public override float GeoidUndulation
    {
      get { return (float)nmea.sGPGGA.Undulation; }
    }

    public override float[] DOP
    {
      get { return new float[] { nmea.sGPGSA.PDOP, nmea.sGPGSA.HDOP, nmea.sGPGSA.VDOP }; }
    }
  }
}
