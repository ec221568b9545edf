/*
 * Value types for a correction caster (country, host, port, list of mount-point streams) and a
 * stream (correction format, solution type, GLONASS use). Because they are structs, a failed
 * List.Find in NTRIP yields a default instance whose Name and Streams are null.
 */
using System;
using System.Collections.Generic;
using Mivatix.Common;

namespace Mivatix.Gps
{
    public struct NtripCaster
    {
        public CountryCode Country;
        private string name;
      	public string Address;
        public int Port;
        public List<NtripStream> Streams;

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }

    public struct NtripStream
    {
        private string name;
        public DiffCorrType DiCo;
        public NtripSolutionType Type;
        public bool GlonassSupport; // Support calculation using Glonass Satellites

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
 
    }
}
