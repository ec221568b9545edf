using System;
using System.Linq;

namespace Mivatix.Gps
{
    // Calculating speed and heading from consecutive velocity vectors
    // Including smoothing filter, to avoid noise dependent heading glitches at low speed
    public class SpeedAndHeadingFromVelocity
    {
        private const double DOUBLE_PI = 2 * Math.PI;

        // adjustable properties
        private float dT;   // sample time
        private float RC;   // exponential filter constant in seconds
        private int N = 10; // size of average filter

        // constant filter coefficients
        private float _a;
        private float _1_min_a;

        // variables for the exponential filter
        private bool initialized = false;
        private velocityENU filteredVector;

        // variables for the average array
        private velocityENU[] history;  // history of samples in circular array
        private velocityENU sum;        // sum of all samples
        private velocityENU mean;       // average of all samples
        private int ptr;                // array index

        // constructor to initialize the filter parameters
        public SpeedAndHeadingFromVelocity(float sampleTime, float filterConstant)
        {
            dT = sampleTime;
            RC = filterConstant;
            // Example: dT 0.1 s and RC 0.9 s give _a 0.1, so each update keeps 90 % of the old
            // filtered value; RC 0 gives _a 1 and no smoothing.
            _a = dT / (RC + dT);
            _1_min_a = 1 - _a;
        }

        // update from received NAV-VEL messages
        public void Update(velocityENU vector, Common.SolutionType mode)
        {
            // when there is no fix, discard NAV-VEL messages
            if (mode == Common.SolutionType.NoSolution) return;

            // skip packages where speed is not available (speed accuracy > 125 m/s):
            //  in this case Ve  and Vn are set to NULL
            if (!float.IsNaN(vector.Ve) &
                !float.IsNaN(vector.Vn))
            {
                // first sample after (re-)initialization
                if (!initialized)
                {
                    // initialize speed filter
                    ptr = 0;
                    // Slots start zeroed and the mean always divides by N, so early means lean
                    // toward zero: with N 10, three samples of 2 m/s east give mean Ve 0.6.
                    history = new velocityENU[N];
                    // Seeds the exponential filter so it does not ramp up from zero; this sample
                    // is not added to the average.
                    filteredVector = vector;

                    // initialize heading array
                    sum = new velocityENU();
                    mean = new velocityENU();

                    // reset init flag
                    initialized = true;
                }
                else
                {
                    // exponential filter
                    filteredVector.Ve = _a * vector.Ve + _1_min_a * filteredVector.Ve;
                    filteredVector.Vn = _a * vector.Vn + _1_min_a * filteredVector.Vn;
                    filteredVector.Vu = _a * vector.Vu + _1_min_a * filteredVector.Vu;

                    // average filter
                    velocityENU oldestSample = history[this.ptr];
                    // Read before the slot is overwritten; until the array wraps this is a zeroed
                    // slot, so nothing real is subtracted.
                    velocityENU newestSample = filteredVector;
                            
                    history[ptr] = filteredVector;
                    ptr++;
                    ptr %= N;

                    // remove oldest sample from the sum
                    sum.Ve -= oldestSample.Ve;
                    sum.Vn -= oldestSample.Vn;
                    sum.Vu -= oldestSample.Vu;

                    // add latest sample to the sum
                    sum.Ve += newestSample.Ve;
                    sum.Vn += newestSample.Vn;
                    sum.Vu += newestSample.Vu;
                    
                    mean.Ve = sum.Ve / N;
                    mean.Vn = sum.Vn / N;
                    mean.Vu = sum.Vu / N;
                }
            }
        }

        // calculate speed from current average
        public float Speed
        {
            get
            {
                float speed = (float)Math.Sqrt(mean.Ve * mean.Ve + mean.Vn * mean.Vn);

                // re initialize if velocity has outrageous values (greater than 50 m/s)
                if (speed > 50.0F) initialized = false;
                // A value above 50 m/s clears the init flag, so the next valid Update restarts
                // both filters; the high value itself is still returned.
                return (speed);
            }
        }

        // calculate heading from current average
        public float Heading
        {
            get
            {
                // Atan2(east, north) runs clockwise from north over -π..π; adding 2π and taking
                // the remainder maps it to 0..2π: due west gives -π/2, returned as 3π/2.
                double heading = Math.Atan2(mean.Ve, mean.Vn);
                heading += DOUBLE_PI;
                heading %= DOUBLE_PI;
                return ((float)heading);
            }
        }

        // samle time (t = 1/f)
        public float SampleTime
        {
            set
            {
                if (value > 0)
                {
                    dT = value;
                    _a = dT / (RC + dT);
                    _1_min_a = 1 - _a;
                }
            }
        }

        // exponential filter constant RC
        public float TimeConstant
        {
            get
            {
                return (RC);
            }
            set
            {
                if (value >= 0)
                {
                    RC = value;
                    _a = dT / (RC + dT);
                    _1_min_a = 1 - _a;
                }
            }
        }

        // size of average filter
        public int SampleCount
        {
            get
            {
                return (N);
            }
            set
            {
                if (value > 0)
                {
                    N = value;
                    // History is sized from N, so the next valid update reallocates it and drops
                    // the accumulated average.
                    initialized = false; // re-init
                }
            }
        }

    }
}
