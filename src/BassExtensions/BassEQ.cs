/*
 * Attaches parametric equalizer bands to a BASS channel as DirectX 8 effects, and keeps the band
 * settings next to the effect handles. SetBands first removes any effects it added before. It then
 * adds one effect per band in list order and stores each handle at the same index as its band,
 * which is what lets SetBandGain update a single band's effect by index. CreateDefaultEQ installs
 * one flat band through SetBands.
 */
using System.Collections.Generic;
using AIStreamEngine;

namespace AIStreamEngine.BassExtensions
{
    class BassEQ
    {
        /// <summary>
        /// Effect handles returned by ChannelSetFX, index-matched to _bands.
        /// </summary>
        private List<int> _bandHandle = new List<int>();
        private int _stream;

        public List<Bass.BASS_DX8_PARAMEQ> Bands
        {
            get { return _bands; }
        }

        private List<Bass.BASS_DX8_PARAMEQ> _bands;

        public BassEQ(int parentStream)
        {
            _stream = parentStream;
        }

        public void SetBands(List<Bass.BASS_DX8_PARAMEQ> bands)
        {
            // Old effects are removed from the channel, so calling this again replaces them.
            foreach (var oldHandle in _bandHandle)
            {
                Bass.ChannelRemoveFX(_stream, oldHandle);
            }
            _bandHandle.Clear();
            _bands = bands;
            var bandIterator = 0;
            Bass.BASS_DX8_PARAMEQ b;
            foreach (var band in bands)
            {
                // The third argument starts at 10 and rises by one per band, so each band's effect
                // gets a distinct value.
                var handle = Bass.ChannelSetFX(_stream, BASSFXType.BASS_FX_DX8_PARAMEQ, 10 + bandIterator);
                _bandHandle.Add(handle);

                b = band;
                Bass.FXSetParameters(handle, ref b);
                bandIterator += 1;
            }
        }

        public void SetBandGain(int bandI, float newGain) {
            if (bandI < _bands.Count) {
                // The changed band is written back into _bands as well as to the effect, so Bands
                // reports the new gain.
                var band = _bands[bandI];
                band.fGain = newGain;
                _bands[bandI] = band;
                Bass.FXSetParameters(_bandHandle[bandI], ref band);
            }
        }

        public void CreateDefaultEQ()
        {
            // A single band at 500 with 0 gain, so the channel starts out flat.
            Bass.BASS_DX8_PARAMEQ EQ1;

            EQ1 = new Bass.BASS_DX8_PARAMEQ();
            EQ1.fCenter = 500;
            EQ1.fBandwidth = 10;
            EQ1.fGain = 0;

            SetBands(new List<Bass.BASS_DX8_PARAMEQ> { EQ1 });
        }
    }
}
