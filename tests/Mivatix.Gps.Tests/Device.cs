using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Mivatix.Gps.Tests
{
    /// <summary>
    /// The device side of a virtual serial port of stubs/serial-ports.sh, which the README's test
    /// command starts with the names below.
    /// </summary>
    internal sealed class Device : IDisposable
    {
        public const string Gps = "ttyUSB80";
        public const string Output = "ttyUSB81";
        public const string Radio = "ttyUSB82";

        private readonly SerialPort port;
        private readonly List<byte> received = new List<byte>();

        public Device(string name)
        {
            port = new SerialPort("/tmp/serial/" + name, 115200);
            port.Open();
            port.DiscardInBuffer();
        }

        /// <summary>
        /// The program's side of the port.
        /// </summary>
        public static string Program(string name)
        {
            return "/dev/" + name;
        }

        public static string LogFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mivatix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Write(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        public void Write(string text)
        {
            Write(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Everything the program has sent to the device so far, one char a byte.
        /// </summary>
        public string Text
        {
            get { Drain(); return Encoding.Latin1.GetString(received.ToArray()); }
        }

        /// <summary>
        /// Waits until what the program sent contains text; fails after the timeout.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 5000)
        {
            Wait(() => Text.Contains(text), timeoutMs, "the device to receive " + text);
            return Text;
        }

        public void Clear()
        {
            Drain();
            received.Clear();
        }

        /// <summary>
        /// Polls condition every 50 ms, running step before each poll; throws after the timeout.
        /// </summary>
        public static void Wait(Func<bool> condition, int timeoutMs, string what, Action step = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                if (step != null) step();
                if (condition()) return;
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private void Drain()
        {
            int count = port.BytesToRead;
            if (count == 0) return;
            byte[] buffer = new byte[count];
            int read = port.Read(buffer, 0, count);
            for (int i = 0; i < read; i++) received.Add(buffer[i]);
        }

        public void Dispose()
        {
            port.Close();
        }
    }
}
