using System;
using System.Runtime.InteropServices;

namespace Mivatix.Gps
{
    /// <summary>
    /// Windows multimedia timer (winmm.dll); raises Tick on its own thread every Period ms, or
    /// once in OneShot mode. Works on Windows only.
    /// </summary>
    public class MultimediaTimer : IDisposable
    {
        private delegate void TimeProc(int id, int msg, IntPtr user, IntPtr param1, IntPtr param2);

        [DllImport("winmm.dll")]
        private static extern int timeGetDevCaps(ref TimerCaps caps, int sizeOfTimerCaps);

        [DllImport("winmm.dll")]
        private static extern int timeSetEvent(int delay, int resolution, TimeProc proc, IntPtr user, int mode);

        [DllImport("winmm.dll")]
        private static extern int timeKillEvent(int id);

        public event EventHandler Tick;

        private readonly TimeProc timeProc;
        private TimerMode mode;
        private int period;
        private int timerId;

        public MultimediaTimer()
        {
            // The delegate is kept in a field so the garbage collector cannot free it while
            // winmm still calls it.
            this.timeProc = this.onTimeProc;
            this.mode = TimerMode.Periodic;

            TimerCaps caps = new TimerCaps();
            timeGetDevCaps(ref caps, Marshal.SizeOf(caps));
            this.period = caps.periodMin;
        }

        public TimerMode Mode
        {
            get { return this.mode; }
            set { this.mode = value; }
        }

        /// <summary>
        /// Period in milliseconds; a running timer is restarted with the new period.
        /// </summary>
        public int Period
        {
            get { return this.period; }
            set
            {
                this.period = value;
                if (this.IsRunning)
                {
                    this.Stop();
                    this.Start();
                }
            }
        }

        private bool IsRunning
        {
            get { return this.timerId != 0; }
        }

        public void Start()
        {
            if (this.IsRunning) return;

            this.timerId = timeSetEvent(this.period, 0, this.timeProc, IntPtr.Zero, (int)this.mode);
            if (this.timerId == 0) throw new InvalidOperationException("Unable to start multimedia timer");
        }

        public void Stop()
        {
            if (!this.IsRunning) return;

            timeKillEvent(this.timerId);
            this.timerId = 0;
        }

        public void Dispose()
        {
            this.Stop();
        }

        private void onTimeProc(int id, int msg, IntPtr user, IntPtr param1, IntPtr param2)
        {
            if (this.mode == TimerMode.OneShot) this.timerId = 0;
            if (this.Tick != null) Tick(this, EventArgs.Empty);
        }
    }
}
