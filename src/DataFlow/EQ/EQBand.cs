/*
 * Implements one biquad filter band for interleaved float audio, with separate filter memory for
 * the left and right channels. Setting Frequency, Gain or QFactor recomputes the coefficients at
 * once through CalculateCoefficients, which picks an EQUtil routine by band type. ProcessBuffer
 * then runs each sample through the difference equation, using those coefficients and the stored
 * previous inputs and outputs. The memory persists between ProcessBuffer calls, so consecutive
 * buffers are filtered as one signal, and ResetMemory clears it.
 */
using System;

namespace AIStreamEngine.DataFlow.EQ
{
    public class EQBand
    {
        public enum EQType
        {
            PeakEQ,
            LowShelf,
            HighShelf,
            HighPass,
            LowPass
        }

        private EQType _type;

        public EQType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Coefficients after division by a0; ProcessBuffer reads b0, b1, b2, a1 and a2 and treats
        /// a0 as 1.
        /// </summary>
        private double b0, b1, b2, a0, a1, a2;
        /// <summary>
        /// x fields hold the last two inputs and y fields the last two outputs; mono audio uses
        /// only the left set.
        /// </summary>
        private double Lxmem1, Lxmem2, Lymem1, Lymem2; // Memorie canale L
        private double Rxmem1, Rxmem2, Rymem1, Rymem2; // Memorie canale R

        private double _frequency;
        public double Frequency 
        {
            get {
                return _frequency;
            }
            set { 
                _frequency = value;
                CalculateCoefficients();
            }
        }
        
        private double _gain;
        public double Gain
        {
            get
            {
                return _gain;
            }
            set
            {
                _gain = value;
                CalculateCoefficients();
            }
        }
        private double _qFactor;
        public double QFactor
        {
            get
            {
                return _qFactor;
            }
            set
            {
                _qFactor = value;
                CalculateCoefficients();
            }
        }
        public bool IsStereo { get; set; }

        public bool Bypass { get; set; }

        public int SampleRate { get; }

        /// <summary>
        /// Fields are assigned directly rather than through the properties, so coefficients are
        /// computed once with every parameter in place; Gain is in decibels, so the default of 1 is
        /// a slight boost.
        /// </summary>
        public EQBand(EQType type, int sampleRate, double frequency, double qFactor =1, double gain = 1, bool isStereo = true)
        {
            _type = type;
            _frequency = frequency;
            _gain = gain;
            _qFactor = qFactor;
            IsStereo = isStereo;
            SampleRate = sampleRate;

            CalculateCoefficients();
            ResetMemory();
        }

        // Metodo per calcolare i coefficienti del filtro in base al tipo
        public void CalculateCoefficients()
        {
            // Type is fixed at construction, so every recompute uses the same design routine; an
            // enum value outside the five cases throws.
            switch (Type)
            {
                case EQType.PeakEQ:
                    // Worked example for PeakEQ at 1000 Hz, 44100 Hz, Q 1 and Gain 6: A is about
                    // 1.413 and alpha about 0.0504, giving a boost centred on 1000 Hz.
                    EQUtil.Init_PeakDipEQVars(Frequency, QFactor, Gain, SampleRate, ref b0, ref b1, ref b2, ref a0, ref a1, ref a2);
                    break;
                case EQType.LowShelf:
                    EQUtil.Init_LowShelfVars(Frequency, QFactor, Gain, SampleRate, ref b0, ref b1, ref b2, ref a0, ref a1, ref a2);
                    break;
                case EQType.HighShelf:
                    EQUtil.Init_HighShelfVars(Frequency, QFactor, Gain, SampleRate, ref b0, ref b1, ref b2, ref a0, ref a1, ref a2);
                    break;
                case EQType.HighPass:
                    // High-pass and low-pass designs take no gain, so setting Gain still
                    // recomputes them but leaves their coefficients unchanged.
                    EQUtil.Init_HighPassVars(Frequency, QFactor, SampleRate, ref b0, ref b1, ref b2, ref a0, ref a1, ref a2);
                    break;
                case EQType.LowPass:
                    EQUtil.Init_LowPassVars(Frequency, QFactor, SampleRate, ref b0, ref b1, ref b2, ref a0, ref a1, ref a2);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported EQ type.");
            }
        }

        public static class EQUtil
        {
            //parametric EQ
            public static void Init_PeakDipEQVars(double Freq, double Q, double Gain, int SampleRate, ref double b0, ref double b1, ref double b2, ref double a0, ref double a1, ref double a2)
            {
                double A;
                double omega;
                double sn;
                double cs;
                double alpha;

                // A is the square root of the linear gain: 6 dB gives about 1.413, and 0 dB gives
                // A = 1, which makes b0 equal a0 and b2 equal a2, so the filter passes audio
                // unchanged.
                A = Math.Pow(10, (Gain / 40));
                omega = 2 * Math.PI * Freq / SampleRate;
                sn = Math.Sin(omega);
                cs = Math.Cos(omega);
                // At 1000 Hz and 44100 Hz with Q 1: omega is about 0.1425, sn about 0.1420, the
                // sinh argument about 0.3477, and alpha about 0.0504; a larger Q gives a larger
                // alpha and a wider peak.
                alpha = sn * Math.Sinh((Math.Log(2) / 2) * Q * omega / sn);

                b0 = 1 + (alpha * A);
                b1 = -2 * cs;
                b2 = 1 - (alpha * A);
                a0 = 1 + (alpha / A);
                a1 = -2 * cs;
                a2 = 1 - (alpha / A);

                // normalize
                b0 = b0 / a0;
                // a0 keeps its raw value after these divisions; the other five coefficients are
                // now relative to it.
                b1 = b1 / a0;
                b2 = b2 / a0;
                a1 = a1 / a0;
                a2 = a2 / a0;
            }

            public static void Init_HighPassVars(double Freq, double Q, int SampleRate, ref double b0, ref double b1, ref double b2, ref double a0, ref double a1, ref double a2)
            {
                double w0 = 2 * Math.PI * Freq / SampleRate;
                double cosw0 = Math.Cos(w0);
                double sinw0 = Math.Sin(w0);
                // A smaller Q gives a larger alpha and a broader, more damped corner; at 1000 Hz
                // with Q 1, alpha is about 0.0710.
                double alpha = sinw0 / (2 * Q);

                // The numerator terms sum to zero at DC ((1+c)/2 - (1+c) + (1+c)/2), so constant
                // offsets are removed entirely.
                b0 = (1 + cosw0) / 2;
                b1 = -(1 + cosw0);
                b2 = (1 + cosw0) / 2;
                a0 = 1 + alpha;
                a1 = -2 * cosw0;
                a2 = 1 - alpha;

                // normalize
                b0 = b0 / a0;
                b1 = b1 / a0;
                b2 = b2 / a0;
                a1 = a1 / a0;
                a2 = a2 / a0;
            }

            public static void Init_LowPassVars(double Freq, double Q, int SampleRate, ref double b0, ref double b1, ref double b2, ref double a0, ref double a1, ref double a2)
            {
                double w0 = 2 * Math.PI * Freq / SampleRate;
                double cosw0 = Math.Cos(w0);
                double sinw0 = Math.Sin(w0);
                double alpha = sinw0 / (2 * Q);

                // b0 - b1 + b2 is zero, so the response at the Nyquist frequency is zero.
                b0 = (1 - cosw0) / 2;
                b1 = 1 - cosw0;
                b2 = (1 - cosw0) / 2;
                a0 = 1 + alpha;
                a1 = -2 * cosw0;
                a2 = 1 - alpha;

                // normalize
                b0 = b0 / a0;
                b1 = b1 / a0;
                b2 = b2 / a0;
                a1 = a1 / a0;
                a2 = a2 / a0;
            }

            //(see: http://www.musicdsp.org/files/EQ-Coefficients.pdf)
            public static void Init_LowShelfVars(double Freq, double Slope, double Gain, int SampleRate, ref double b0, ref double b1, ref double b2, ref double a0, ref double a1, ref double a2)
            {
                double A;
                double omega;
                double cs;
                double beta;

                A = Math.Pow(10, (Gain / 40));
                omega = 2 * Math.PI * Freq / SampleRate;
                cs = Math.Cos(omega);
                // A Slope of 1 makes the root sqrt(2). The default bands use Slope 0.5 with Gain
                // 1: A is about 1.0593, A + 1/A about 2.0033, the root about 2.0008, so beta is
                // about 1.0004 times sin(omega).
                beta = Math.Sin(omega) / 2 * Math.Sqrt((A + (1 / A)) * (1 / Slope - 1) + 2);

                double sqrtA = Math.Sqrt(A);

                // The b terms sum to 4A²(1 - cs) and the a terms to 4(1 - cs), so the response at
                // DC is A², the full linear gain, and frequencies below Freq are raised when Gain
                // is positive.
                b0 = A * ((A + 1) - (A - 1) * cs + 2 * sqrtA * beta);
                b1 = 2 * A * ((A - 1) - (A + 1) * cs);
                b2 = A * ((A + 1) - (A - 1) * cs - 2 * sqrtA * beta);
                a0 = (A + 1) + (A - 1) * cs + 2 * sqrtA * beta;
                a1 = -2 * ((A - 1) + (A + 1) * cs);
                a2 = (A + 1) + (A - 1) * cs - 2 * sqrtA * beta;

                // normalize
                b0 = b0 / a0;
                b1 = b1 / a0;
                b2 = b2 / a0;
                a1 = a1 / a0;
                a2 = a2 / a0;
            }

            public static void Init_HighShelfVars(double Freq, double Slope, double Gain, int SampleRate, ref double b0, ref double b1, ref double b2, ref double a0, ref double a1, ref double a2)
            {
                double A;
                double omega;
                double cs;
                double beta;

                A = Math.Pow(10, (Gain / 40));
                omega = 2 * Math.PI * Freq / SampleRate;
                cs = Math.Cos(omega);
                beta = Math.Sin(omega) / 2 * Math.Sqrt((A + (1 / A)) * (1 / Slope - 1) + 2);

                double sqrtA = Math.Sqrt(A);

                // Mirror of the low shelf: b0 - b1 + b2 over a0 - a1 + a2 works out to A², so the
                // full gain applies at the Nyquist frequency and above Freq.
                b0 = A * ((A + 1) + (A - 1) * cs + 2 * sqrtA * beta);
                b1 = -2 * A * ((A - 1) + (A + 1) * cs);
                b2 = A * ((A + 1) + (A - 1) * cs - 2 * sqrtA * beta);
                a0 = (A + 1) - (A - 1) * cs + 2 * sqrtA * beta;
                a1 = 2 * ((A - 1) - (A + 1) * cs);
                a2 = (A + 1) - (A - 1) * cs - 2 * sqrtA * beta;

                // normalize
                b0 = b0 / a0;
                b1 = b1 / a0;
                b2 = b2 / a0;
                a1 = a1 / a0;
                a2 = a2 / a0;
            }
        }



        // Metodo per processare il buffer audio con il filtro selezionato
        public void ProcessBuffer(float[] buffer)
        {
            // Skips processing when gain rounds to 0 dB, except for high-pass and low-pass bands,
            // whose gain is unused.
            if (Bypass || (Math.Round(_gain, 3) == 0 && _type != EQType.HighPass && _type != EQType.LowPass))
            {
                return; // Se il filtro è in bypass, non fare nulla
            }

            // length is the last valid index, so both loops include it.
            int length = buffer.Length - 1;

            if (IsStereo)
            {
                // Interleaved L, R pairs: each pass filters one frame, with i on the left sample
                // and i + 1 on the right, and each channel uses its own memory.
                for (int i = 0; i <= length; i += 2)
                {
                    // Canale L
                    double outL = b0 * buffer[i] + b1 * Lxmem1 + b2 * Lxmem2 - a1 * Lymem1 - a2 * Lymem2;
                    Lxmem2 = Lxmem1;
                    Lxmem1 = buffer[i];
                    Lymem2 = Lymem1;
                    Lymem1 = outL;

                    // Canale R
                    double outR = b0 * buffer[i + 1] + b1 * Rxmem1 + b2 * Rxmem2 - a1 * Rymem1 - a2 * Rymem2;
                    Rxmem2 = Rxmem1;
                    Rxmem1 = buffer[i + 1];
                    Rymem2 = Rymem1;
                    Rymem1 = outR;

                    // Salva i dati filtrati
                    buffer[i] = (float)outL;
                    buffer[i + 1] = (float)outR;
                }
            }
            else
            {
                // Mono runs every sample through the left-channel memory; the right-channel memory
                // is never touched.
                for (int i = 0; i <= length; i++)
                {
                    // Canale L
                    double outL = b0 * buffer[i] + b1 * Lxmem1 + b2 * Lxmem2 - a1 * Lymem1 - a2 * Lymem2;
                    Lxmem2 = Lxmem1;
                    Lxmem1 = buffer[i];
                    Lymem2 = Lymem1;
                    Lymem1 = outL;

                    // Salva i dati filtrati
                    buffer[i] = (float)outL;
                }
            }

        }


        // Metodo per resettare la memoria delle variabili di stato
        public void ResetMemory()
        {
            // With both histories zeroed, the next sample is filtered as if silence came before
            // it.
            Lxmem1 = Lxmem2 = Lymem1 = Lymem2 = 0;
            Rxmem1 = Rxmem2 = Rymem1 = Rymem2 = 0;
        }
    }
}
