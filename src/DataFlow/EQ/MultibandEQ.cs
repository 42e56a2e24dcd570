/*
 * Chains EQBand filters in series as one stream stage. Every band filters the same float buffer in
 * place, in list order, so each band works on the previous band's output. The ProcessBuffer
 * override accepts only 32-bit float buffers at the chain's sample rate and filters a clone of
 * them. Seek clears every band's filter memory before passing the seek on to the parent stream, so
 * a jump does not carry old sample history into new audio.
 */
using AIStreamEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIStreamEngine.DataFlow.EQ
{
    public class MultibandEQ : IntermediateStream
    {
        public List<EQBand> Bands { get; private set; }
        public int SampleRate { get; private set; }

        public MultibandEQ(int sampleRate)
        {
            this.SampleRate = sampleRate;
            Bands = new List<EQBand>();
        }

        // Aggiunge un filtro alla catena
        public void AddBand(EQBand band)
        {
            // The band is not checked against SampleRate; it keeps the rate it was built with.
            Bands.Add(band);
        }

        // Rimuove un filtro dalla catena
        public void RemoveBand(EQBand band)
        {
            Bands.Remove(band);
        }

        // Processa il buffer audio attraverso la catena di filtri
        public void ProcessBuffer(float[] buffer)
        {
            // Order matters for shelf and pass combinations only in rounding, but each band's
            // memory sees the output of the bands before it.
            foreach (var band in Bands)
            {
                band.ProcessBuffer(buffer);
            }
        }

        // Resetta la memoria di tutti i filtri nella catena
        public void ResetAllBands()
        {
            foreach (var band in Bands)
            {
                band.ResetMemory();
            }
        }

        public override AudioPosition Seek(AudioPosition audioPosition)
        {
            if (_parentStream == null)
                throw new InvalidOperationException("_parentStream is empty");
            // Memory is cleared before the seek, so the first buffer after the jump is not
            // filtered against samples from the old position.
            ResetAllBands();
            return _parentStream.Seek(audioPosition);
        }

        protected override AudioBuffer ProcessBuffer(AudioBuffer srcbuffer)
        { 
            if(srcbuffer.isValid())
            {
                AudioBuffer result = (AudioBuffer)srcbuffer.Clone();

                // The check runs after Clone, so an unsupported buffer throws instead of passing
                // through unfiltered.
                if(result.format.SampleRate != SampleRate || result.format.DataType != AudioFormat.AudioFormatType.float32)
                {
                    throw new Exception("srcBuffer format not supported");
                }
                // A buffer whose first sample is NaN clears all filter memory and goes on
                // unfiltered, so that value never enters the recursive memory of the bands.
                if (float.IsNaN(srcbuffer.floatData[0]))
                {
                    ResetAllBands();
                    return srcbuffer;
                }
                ProcessBuffer(result.floatData);
                return result;
            }
            return srcbuffer;
        }

        public void SetBandGain(int bandI, float newGain) {
            if (bandI < Bands.Count) {
                // Assigning Gain recomputes that band's coefficients at once; an index at or past
                // Count is ignored.
                Bands[bandI].Gain = newGain;
            }
        }

        ///Default 5-band EQ. 
        /// 80, 500, 1000, 3200, 6200 Hz
        public void SetDefault5BandEQ()
        {
            // Banda EQ1 - 80 Hz
            var EQ1 = new EQBand(EQBand.EQType.LowShelf, this.SampleRate, frequency: 80f, qFactor: 0.5, gain: 1, isStereo: true);
            // Banda EQ2 - 500 Hz
            var EQ2 = new EQBand(EQBand.EQType.PeakEQ, this.SampleRate, frequency: 500f, qFactor: 1, gain: 1, isStereo: true);
            // Banda EQ3 - 1000 Hz
            var EQ3 = new EQBand(EQBand.EQType.PeakEQ, this.SampleRate, frequency: 1000f, qFactor: 1, gain: 1, isStereo: true);
            // Banda EQ4 - 3.2 kHz
            var EQ4 = new EQBand(EQBand.EQType.PeakEQ, this.SampleRate, frequency: 3200f, qFactor: 1, gain: 1, isStereo: true);
            // Banda EQ5 - 6.2 kHz
            var EQ5 = new EQBand(EQBand.EQType.PeakEQ, this.SampleRate, frequency: 6200f, qFactor: 1, gain: 1, isStereo: true);

            // Banda EQH - 8.5 kHz
            var EQH = new EQBand(EQBand.EQType.HighShelf, this.SampleRate, frequency: 8500f, qFactor: 0.5, gain: 1, isStereo: true);

            // Bands are appended rather than replaced, so calling this twice yields twelve bands;
            // each starts at Gain 1, so none is skipped by EQBand's 0 dB bypass.
            this.Bands.AddRange(new List<EQBand> { EQ1, EQ2, EQ3, EQ4, EQ5, EQH });
        }
    }
}
