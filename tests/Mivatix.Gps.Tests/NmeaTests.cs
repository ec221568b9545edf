/*
 * Checks NmeaDecoder on hand-built sentences and on each sentence type's Encode output, which must
 * read back to the values put in. For a known sentence with a correct checksum, Parse returns
 * true, fills the matching s-prefixed field and increments the matching cnt counter. A bad
 * checksum or a fragment instead increments an error counter and leaves the last good values in
 * place. Positions come back in radians, with S and W negative.
 */
using System;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class NmeaTests
    {
        [Fact]
        public void DecoderFillsEverySentenceAndCountsErrors()
        {
            NmeaDecoder decoder = new NmeaDecoder();
            double rmcLat = 0;
            // RMC's position is read through the PositionReceived event.
            decoder.PositionReceived += (lat, lon) => rmcLat = lat;

            // Quality 4 becomes RTK, station field 0012 becomes BaseId 12 and age 1.2 becomes
            // DiffAge. W makes the longitude negative.
            Assert.True(decoder.Parse(Nmea.Sentence("GPGGA,123519.50,4807.038,N,01131.000,W,4,08,0.9,545.4,M,46.9,M,1.2,0012")));
            Assert.True(decoder.Parse(Nmea.Sentence("GPRMC,123520.00,A,5041.250,S,00430.000,E,010.0,090.0,141226,,")));
            Assert.True(decoder.Parse(Nmea.Sentence("GPGSV,2,1,06,01,40,083,46,02,17,308,41,33,07,344,39,70,22,228,45")));
            // This is the second of two GSV parts; the counts below cover all six satellites of
            // both parts together.
            Assert.True(decoder.Parse(Nmea.Sentence("GPGSV,2,2,06,05,10,100,00,06,11,110,30")));
            Assert.True(decoder.Parse(Nmea.Sentence("GLGSV,1,1,02,65,40,083,46,66,17,308,00")));
            Assert.True(decoder.Parse(Nmea.Sentence("GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1")));
            Assert.True(decoder.Parse(Nmea.Sentence("GPVTG,054.7,T,034.4,M,005.5,N,010.2,K,D")));
            Assert.True(decoder.Parse(Nmea.Sentence("GPZDA,201530.25,04,07,2002,00,00")));
            Assert.True(decoder.Parse(Nmea.Sentence("GPSIM,1")));

            GPGGA gga = decoder.sGPGGA;
            Assert.Equal(Nmea.Rad(48 + 7.038 / 60), gga.Latitude, 9);
            Assert.Equal(-Nmea.Rad(11 + 31.0 / 60), gga.Longitude, 9);
            Assert.Equal(SolutionType.RTK, gga.Mode);
            Assert.Equal(8, gga.NrSV);
            Assert.Equal(0.9f, gga.HDOP);
            Assert.Equal(545.4, gga.Altitude);
            Assert.Equal(46.9, gga.Undulation);
            Assert.Equal(1.2f, gga.DiffAge);
            Assert.Equal(12, gga.BaseId);
            // Time field 123519.50 is 12:35:19 plus 500 ms. Only the time of day is compared,
            // because GGA carries no date.
            Assert.Equal(new TimeSpan(0, 12, 35, 19, 500), gga.SatelliteTime.TimeOfDay);
            Assert.Equal(-Nmea.Rad(50 + 41.25 / 60), rmcLat, 9);

            Assert.Equal(6, decoder.sGPGSV.NrSV);
            Assert.Equal(3, decoder.sGPGSV.NrGpsSats);   // PRN 1, 2 and 6; PRN 5 has no SNR
            // PRN 33 counts as SBAS and PRN 70 as GLONASS, even inside a GPGSV sentence.
            Assert.Equal(1, decoder.sGPGSV.NrSbasSats);
            Assert.Equal(1, decoder.sGPGSV.NrGloSats);
            // GLGSV fills its own field: PRN 65 is counted, but PRN 66, whose SNR is 00, is not.
            Assert.Equal(1, decoder.sGLGSV.NrGloSats);
            // Empty GSA PRN slots are dropped rather than kept in place, so 04,05,,09 packs to
            // 4,5,9. The rest of the twelve entries are 0.
            Assert.Equal(new byte[] { 4, 5, 9, 12, 24, 0, 0, 0, 0, 0, 0, 0 }, decoder.sGPGSA.PRN);
            Assert.Equal(new float[] { 2.5f, 1.3f, 2.1f }, new[] { decoder.sGPGSA.PDOP, decoder.sGPGSA.HDOP, decoder.sGPGSA.VDOP });
            Assert.Equal(54.7f, decoder.sGPVTG.TrueTrack);
            Assert.Equal(10.2f, decoder.sGPVTG.SpeedKpH);
            Assert.Equal(new DateTime(2002, 7, 4, 20, 15, 30, 250), decoder.sGPZDA.SatelliteTime);
            Assert.True(decoder.sGPSIM.ManualOverride);

            // GSV is counted once per part, so two parts give 2.
            Assert.Equal(new[] { 1, 2, 1, 1, 1, 1, 1 }, new[] { decoder.cntGPGGA, decoder.cntGPGSV, decoder.cntGLGSV,
                decoder.cntGPGSA, decoder.cntGPVTG, decoder.cntGPZDA, decoder.cntGPSIM });

            string wrong = Nmea.Sentence("GPGGA,123519.00,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,");
            // Replacing the two checksum digits with 00 gives a CRC error.
            Assert.False(decoder.Parse(wrong.Substring(0, wrong.Length - 2) + "00"));
            // The first 20 characters stop before the checksum and are counted as a fragment, not
            // as a CRC error.
            Assert.False(decoder.Parse(wrong.Substring(0, 20)));
            Assert.Equal(1, decoder.cntCRCErrors);
            Assert.Equal(1, decoder.cntMessageFragments);
            Assert.Equal(1, decoder.cntGPGGA);
            // Neither rejected sentence changed the stored GGA: the count and the RTK mode from
            // the first sentence remain.
            Assert.Equal(SolutionType.RTK, decoder.sGPGGA.Mode);
        }

        [Fact]
        public void DecoderKeepsStationWithoutAgeRulesAndUnknownQuality()
        {
            NmeaDecoder decoder = new NmeaDecoder();
            decoder.Parse(Nmea.Sentence("GPGGA,123519.00,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,3.0,0044"));
            // Quality 6 maps to Uninitialized, and the non-numeric station TSTR leaves BaseId at
            // the previous 44.
            decoder.Parse(Nmea.Sentence("GPGGA,123520.00,4807.038,N,01131.000,E,6,08,0.9,545.4,M,46.9,M,3.0,TSTR"));
            Assert.Equal(44, decoder.sGPGGA.BaseId);
            Assert.Equal(SolutionType.Uninitialized, decoder.sGPGGA.Mode);

            decoder.Parse(Nmea.Sentence("GPGGA,123521.00,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,"));
            // Empty age and station fields reset both values to 0 rather than keeping the earlier
            // ones.
            Assert.Equal(0, decoder.sGPGGA.BaseId);
            Assert.Equal(0f, decoder.sGPGGA.DiffAge);

            // An unknown sentence with a correct checksum is neither an error nor decoded.
            Assert.False(decoder.Parse(Nmea.Sentence("GPGLL,4807.038,N,01131.000,E")));
            Assert.Equal(0, decoder.cntCRCErrors + decoder.cntMessageFragments);
        }

        [Fact]
        public void EncodedSentencesReadBackToTheSameValues()
        {
            NmeaDecoder decoder = new NmeaDecoder();
            DateTime time = new DateTime(2026, 12, 14, 10, 20, 30, 400);

            // Latitude and Longitude are set in degrees for Encode but decoded in radians, so the
            // expected values go through Nmea.Rad.
            GPGGA gga = new GPGGA { SatelliteTime = time, Latitude = 50.6875, Longitude = -4.5, Altitude = 123.45,
                Undulation = 47.5, NrSV = 12, Mode = SolutionType.RTKFloat, HDOP = 0.8f, DiffAge = 2.5f, BaseId = 17 };
            Assert.True(decoder.Parse(gga.Encode().TrimEnd()));
            Assert.Equal(Nmea.Rad(50.6875), decoder.sGPGGA.Latitude, 9);
            Assert.Equal(Nmea.Rad(-4.5), decoder.sGPGGA.Longitude, 9);
            Assert.Equal(123.45, decoder.sGPGGA.Altitude);
            Assert.Equal(47.5, decoder.sGPGGA.Undulation);
            Assert.Equal(12, decoder.sGPGGA.NrSV);
            Assert.Equal(SolutionType.RTKFloat, decoder.sGPGGA.Mode);
            Assert.Equal(0.8f, decoder.sGPGGA.HDOP);
            Assert.Equal(2.5f, decoder.sGPGGA.DiffAge);
            Assert.Equal(17, decoder.sGPGGA.BaseId);
            Assert.Equal(new TimeSpan(0, 10, 20, 30, 400), decoder.sGPGGA.SatelliteTime.TimeOfDay);

            GPGSV gsv = new GPGSV { NrSV = 5, PRN = new byte[] { 1, 2, 3, 40, 70 }, Elevation = new byte[] { 10, 20, 30, 40, 50 },
                Azimuth = new[] { 100, 200, 300, 45, 90 }, SNR = new byte[] { 40, 41, 0, 43, 44 } };
            // Encode may return several CRLF-separated lines; each line is parsed on its own.
            foreach (string line in gsv.Encode().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                Assert.True(decoder.Parse(line));
            Assert.Equal(gsv.PRN, decoder.sGPGSV.PRN);
            Assert.Equal(gsv.Azimuth, decoder.sGPGSV.Azimuth);
            // Of PRNs 1, 2, 3, 40 and 70, PRN 3 has SNR 0 and is left out of the GPS count, 40 is
            // SBAS and 70 is GLONASS.
            Assert.Equal(new[] { 2, 1, 1 }, new int[] { decoder.sGPGSV.NrGpsSats, decoder.sGPGSV.NrSbasSats, decoder.sGPGSV.NrGloSats });

            GPGSA gsa = new GPGSA { Mode1 = 'A', Mode2 = 3, PRN = new byte[] { 3, 7, 19, 0, 0, 0, 0, 0, 0, 0, 0, 0 },
                PDOP = 1.9f, HDOP = 1.1f, VDOP = 1.5f };
            Assert.True(decoder.Parse(gsa.Encode().TrimEnd()));
            Assert.Equal(gsa.PRN, decoder.sGPGSA.PRN);
            Assert.Equal(new[] { 1.9f, 1.1f, 1.5f }, new[] { decoder.sGPGSA.PDOP, decoder.sGPGSA.HDOP, decoder.sGPGSA.VDOP });

            GPVTG vtg = new GPVTG { TrueTrack = 271.5f, MagTrack = 270.1f, SpeedKnots = 5.4f, SpeedKpH = 10f };
            Assert.True(decoder.Parse(vtg.Encode().TrimEnd()));
            Assert.Equal(271.5f, decoder.sGPVTG.TrueTrack);
            Assert.Equal(5.4f, decoder.sGPVTG.SpeedKnots);
            Assert.Equal(10f, decoder.sGPVTG.SpeedKpH);

            GPZDA zda = new GPZDA { SatelliteTime = time };
            Assert.True(decoder.Parse(zda.Encode().TrimEnd()));
            Assert.Equal(time, decoder.sGPZDA.SatelliteTime);

            double rmcLat = 0, rmcLon = 0;
            decoder.PositionReceived += (lat, lon) => { rmcLat = lat; rmcLon = lon; };
            GPRMC rmc = new GPRMC { SatelliteTime = time, Latitude = -33.25, Longitude = 151.5, TrueTrack = 12f, SpeedKnots = 3f };
            Assert.True(decoder.Parse(rmc.Encode().TrimEnd()));
            Assert.Equal(Nmea.Rad(-33.25), rmcLat, 9);
            Assert.Equal(Nmea.Rad(151.5), rmcLon, 9);

            // $GPSBG is not a sentence the decoder knows, but its checksum is correct.
            Assert.False(decoder.Parse(new GPSBG().Encode().TrimEnd()));
            Assert.Equal(0, decoder.cntCRCErrors + decoder.cntMessageFragments);
        }

        [Fact]
        public void EncodedModeIsItsGgaQualityAndReadsBack()
        {
            var cases = new[] {
                Tuple.Create(SolutionType.NoFix, "0"), Tuple.Create(SolutionType.StandAlone, "1"),
                Tuple.Create(SolutionType.DiffPos, "2"), Tuple.Create(SolutionType.RTKFixed, "4"),
                Tuple.Create(SolutionType.Iono_Free_Float, "5"), Tuple.Create(SolutionType.SBAS, "9"),
                Tuple.Create(SolutionType.PPP, "10") };
            foreach (var c in cases)
            {
                GPGGA gga = new GPGGA { Latitude = 50.5, Longitude = 4.5, Altitude = 100, Mode = c.Item1 };
                string sentence = gga.Encode().TrimEnd();
                // After splitting on commas, field 6 is the GGA quality: index 0 is $GPGGA,
                // followed by time, latitude, N/S, longitude and E/W.
                Assert.Equal(c.Item2, sentence.Split(',')[6]);

                // Each case uses a fresh decoder, so each check sees only that case's sentence.
                NmeaDecoder decoder = new NmeaDecoder();
                Assert.True(decoder.Parse(sentence));
                Assert.Equal(c.Item1, decoder.sGPGGA.Mode);
            }

            // Without a position the quality is still written, and the fields stay empty.
            string empty = new GPGGA { Mode = SolutionType.DGPS }.Encode().TrimEnd();
            // From index 17, the text must be the separators of the four empty position fields,
            // followed by quality 2.
            Assert.Equal(",,,,2", empty.Substring(17, 5));
        }
    }
}
