/*
 * Estimates PID gains with a relay test that RunAutotune advances by one sample per call. Phase
 * one waits for the input to settle inside the noise band. Phase two probes with output steps to
 * size oStep. Phase three switches the output by oStep around the input until the peaks repeat.
 * FinishUp then derives Ku and Pu, which the GetK methods turn into gains. Output is passed by
 * ref, so the caller must apply it to the process and pass it back in on every call.
 */
using System;
using System.Diagnostics;

namespace CalsaLin
{
    public class PidAutotune
    {
        private bool isMax;
        private bool isMin;
        private double setpoint;
        /// <summary>
        /// Starts at a tenth of the setpoint; phase one doubles it when the input will not settle,
        /// and phase three uses it as the hysteresis band.
        /// </summary>
        public double noiseBand;
        private readonly int controlType;
        private bool running;
        /// <summary>
        /// Stopwatch times in milliseconds of the latest maximum and of the one before it; their
        /// difference gives Pu.
        /// </summary>
        private long peak1;
        private long peak2;
        private readonly Stopwatch sw = new();
        private long lastTime;
        private int sampleTime;
        public int nLookBack;
        private int peakType;
        /// <summary>
        /// Index 0 holds the newest sample; the array has one slot more than the largest nLookBack
        /// of 100, so the shift loop can write index nLookBack.
        /// </summary>
        public readonly double[] lastInputs = new double[101];
        /// <summary>
        /// A maximum overwrites the minimum stored at the same index, so each slot below peakCount
        /// ends up holding the last maximum of its cycle.
        /// </summary>
        private readonly double[] peaks = new double[10];
        public int peakCount;
        private bool justchanged;
        private double absMax;
        private double absMin;
        private double oStep;
        /// <summary>
        /// The Output passed in when phase three starts; the relay swings about it and FinishUp
        /// restores it.
        /// </summary>
        private double outputStart;
        private double Ku;
        private double Pu;
        private readonly double clampMin;
        private readonly double clampMax;
        /// <summary>
        /// 1 settle, 2 step probing, 3 relay; only the phase methods' return values change it.
        /// </summary>
        public int phase = 1;
        private int phaseonecount = 0;
        private int phasetwocount = 0;
        private int phasetwostage = 0;
        private int phasethreecount = 0;
        /// <summary>
        /// NaN never compares equal, so the first reading is never treated as a repeat.
        /// </summary>
        private double lastinput = double.NaN;
        /// <summary>
        /// The 10 s lookback gives 40 samples at 250 ms; with ClampMin left at 0, outputs are never
        /// negative.
        /// </summary>
        public PidAutotune(double Setpoint, double ClampMax, double ClampMin = 0)
        {
            controlType = 0;
            running = false;
            clampMax = ClampMax;
            clampMin = ClampMin;
            oStep = 1;
            SetLookbackSec(10);
            setpoint = Setpoint;
            noiseBand = Setpoint / 10;
        }
        /// <summary>
        /// Returns the next phase, and a reading equal to the last counts as no sample. The first
        /// four samples only record lastinput. After that the reference stays fixed, and the phase
        /// ends once a reading lies within noiseBand of it. If more than 50 samples pass without
        /// that, the reference is taken again, noiseBand doubles and counting restarts; for
        /// example, setpoint 100 gives a band of 10, then 20.
        /// </summary>
        int RunPhaseOne(ref double Input, ref double Output)
        {
            Output = 0;
            if (Input == lastinput)
            {
                return 1;
            }
            phaseonecount++;

            if (phaseonecount < 5)
            {
                lastinput = Input;
                return 1;
            }

            if (Math.Abs(Input - lastinput) < noiseBand)
            {
                Output = 0;
                return 2;
            }
            else
            {
                if (phaseonecount > 50)
                {
                    lastinput = Input;
                    noiseBand = noiseBand * 2;
                    phaseonecount = 0;
                }
                return 1;
            }
        }
        /// <summary>
        /// Returns the next phase and skips repeated readings as phase one does. phasetwostage runs
        /// from 0 to 4 and wraps to 0, so the probe repeats until a stage 1 or 3 check accepts
        /// oStep.
        /// </summary>
        int RunPhaseTwo(ref double Input, ref double Output)
        {            
            if(Input == lastinput)
            {
                return 2;
            }
          
            phasetwocount++;
           

            if (phasetwostage == 0)
            {
                Output = Clamp(oStep);
                lastinput = Input;
                phasetwostage++;
                return 2;
            }

            // Output drops to 0 while the response to the last step is judged. With setpoint 100
            // and noiseBand 5, a change of 12 halves oStep, a change of 3 makes it 1.1, and a
            // change of 7 moves to phase 3 keeping oStep.
            if (phasetwostage == 1 || phasetwostage == 3)
            {
                Output = 0;
                if (Math.Abs(Input - lastinput) > setpoint / 10)
                {
                    oStep /= 2;
                }
                else if (Math.Abs(Input - lastinput) < noiseBand && noiseBand * 10 < setpoint)
                {
                    oStep *= 1.1;
                }
                else
                {
                    Output = 0;
                    return 3;
                }
                lastinput = Input;
                phasetwostage++;
                return 2;
            }
            if (phasetwostage == 2 && phasetwocount < 10)
            {                
                // Called only for its side effects: it sets Output to 0, and it may change phase
                // one's counter and noiseBand. Its returned phase is ignored.
                RunPhaseOne(ref Input, ref Output);
                lastinput = Input;
                return 2;
            }

            // The negative step is clamped, so with ClampMin 0 the output here is 0.
            if (phasetwostage == 2 && Input > setpoint)
            {
                 Output = Clamp(-1 * oStep);
                phasetwostage++;
                lastinput = Input;
                return 2;
            }
            else
            {
                // Stage 4, or stage 2 with the input at or below the setpoint, restarts at stage 0
                // and leaves Output as the caller passed it.
                phasetwostage = 0;
            }
            lastinput = Input;
            return 2;
        }
        /// <summary>
        /// Returns 1 once tuning has finished and 0 otherwise; a phase change returned by a phase
        /// method takes effect on the next call.
        /// </summary>
        public int RunAutotune(ref double Input, ref double Output)
        {

            if (phase == 1)
            {
                phase = RunPhaseOne(ref Input, ref Output);
                return 0;
            }
            if (phase == 2)
            {
                phase = RunPhaseTwo(ref Input, ref Output);
                return 0;
            }
            if (!running)
            {
                sw.Start();
            }

            // Ten max-to-min switches end the test even if the convergence check never passes.
            if (peakCount > 9 && running)
            {
                running = false;
                FinishUp(ref Output);
                return 1;
            }
            // Phase three samples only once per sampleTime, e.g. every 250 ms with the default
            // lookback.
            if ((sw.ElapsedMilliseconds - lastTime) < sampleTime)
            {
                return 0;
            }
            phasethreecount++;
            lastTime = sw.ElapsedMilliseconds;
            double refVal = Input;

            // On the first sample the current input replaces the setpoint, so the relay oscillates
            // about where the process is, and the caller's Output becomes outputStart.
            if (!running)
            {
                sw.Start();
                //initialize working variables the first time around
                peakType = 0;
                peakCount = 0;
                justchanged = false;

                absMax = refVal;
                absMin = refVal;
                setpoint = refVal;

                running = true;
                outputStart = Output;
                Output = Clamp(outputStart + oStep);
            }
            else
            {
                if (refVal > absMax) absMax = refVal;
                if (refVal < absMin) absMin = refVal;
            }

            //oscillate the output base on the input's relation to the setpoint

            if (refVal > setpoint + noiseBand)
            {
                // Above the band the output steps down, below it the output steps up, and inside
                // the band it keeps its last value.
                Output = Clamp(outputStart - oStep);
            }
            else if (refVal < setpoint - noiseBand)
            {
                Output = Clamp(outputStart + oStep);
            }



            // The loop shifts the stored samples up by one; isMax or isMin stays true only if the
            // sample beats every stored value. Before nLookBack samples have arrived, the
            // comparison includes the array's initial zeros.
            isMax = true;
            isMin = true;
            //id peaks
            for (int i = nLookBack - 1; i >= 0; i--)
            {
                double val = lastInputs[i];
                if (isMax) isMax = refVal > val;
                if (isMin) isMin = refVal < val;
                lastInputs[i + 1] = lastInputs[i];
            }
            lastInputs[0] = refVal;
            // Only a lookback below 9 returns here; the constructor's 10 s gives 40.
            if (nLookBack < 9)
            {  //we don't want to trust the maxes or mins until the inputs array has been filled
                return 0;
            }

            // A maximum after a minimum is a switch, so the previous maximum's time moves to
            // peak2; peak1 takes the time of each maximum.
            if (isMax)
            {
                if (peakType == 0) peakType = 1;
                if (peakType == -1)
                {
                    peakType = 1;
                    justchanged = true;
                    peak2 = peak1;
                }
                peak1 = sw.ElapsedMilliseconds;
                peaks[peakCount] = refVal;

            }
            else if (isMin)
            {
                if (peakType == 0) peakType = -1;
                // Only a switch from maximum to minimum advances peakCount, so it counts completed
                // cycles.
                if (peakType == 1)
                {
                    peakType = -1;
                    peakCount++;
                    justchanged = true;
                }

                if (peakCount < 10)
                    peaks[peakCount] = refVal;
            }

            // Compares the three most recent completed maxima. For example, 10.0, 10.4 and 10.2
            // give a mean separation of 0.3, which ends the test when the overall swing is above
            // 6.
            if (justchanged && peakCount > 2)
            { //we've transitioned.  check if we can autotune based on the last peaks
                double avgSeparation = (Math.Abs(peaks[peakCount - 1] - peaks[peakCount - 2]) + Math.Abs(peaks[peakCount - 2] - peaks[peakCount - 3])) / 2.0;

                if (avgSeparation < 0.05 * (absMax - absMin))
                {
                    FinishUp(ref Output);
                    running = false;
                    return 1;
                }

            }
            justchanged = false;

            return 0;
        }
        public int GetPhaseCount()
        {
            return phase == 1 ? phaseonecount : phase == 2 ? phasetwocount : phase == 3 ? phasethreecount : 0;
        }
        private double Clamp(double output)
        {
            return Math.Min(Math.Max(output, clampMin), clampMax);
        }

        /// <summary>
        /// Ku = 4d/(πa), with d = 2·oStep and a the full input swing: oStep 1 and a swing of 2 give
        /// Ku ≈ 1.27. Pu is in seconds, so 5000 ms between maxima gives 5.
        /// </summary>
        private void FinishUp(ref double Output)
        {
            Output = outputStart;
            //we can generate tuning parameters!
            Ku = 4 * (2 * oStep) / ((absMax - absMin) * 3.14159);

            Pu = (peak1 - peak2) / 1000d;
        }

        /// <summary>
        /// The constructor fixes controlType at 0, so the gains are 0.4·Ku, 0.48·Ku/Pu and 0; Ku
        /// 1.27 and Pu 5 give about 0.51, 0.12 and 0. Before FinishUp, Ku and Pu are both 0, so
        /// GetKi returns NaN.
        /// </summary>
        public double GetKp()
        {
            return controlType == 1 ? 0.6 * Ku : 0.4 * Ku;
        }

        public double GetKi()
        {
            return controlType == 1 ? 1.2 * Ku / Pu : 0.48 * Ku / Pu;  // Ki = Kc/Ti
        }

        public double GetKd()
        {
            return controlType == 1 ? 0.075 * Ku * Pu : 0;  //Kd = Kc * Td
        }

        /// <summary>
        /// Below 25 s the window holds 4 samples per second, e.g. 10 s gives 40. From 25 s it holds
        /// 100 samples spaced value·10 ms apart, e.g. 500 ms for 50 s. Values under 1 count as 1.
        /// </summary>
        private void SetLookbackSec(int value)
        {
            if (value < 1) value = 1;

            if (value < 25)
            {
                nLookBack = value * 4;
                sampleTime = 250;
            }
            else
            {
                nLookBack = 100;
                sampleTime = (value * 10);
            }
        }

    }
}
