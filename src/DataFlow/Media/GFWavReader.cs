/*
 * Reads a whole RIFF WAVE file into memory and converts its samples to floats of roughly -1 to 1.
 * LoadFile walks the header with the nested FileReader cursor: it requires RIFF, WAVE and then fmt
 * at the start, copies the format fields into fileInfo, and swaps an extensible format for its
 * real tag. It then skips other chunks until it reaches data, and converts 8, 16 or 32-bit integer
 * PCM or 32-bit float into PCMDataFloat. Only after that does dataReady turn true, which unlocks
 * the getters for mono, two-dimensional stereo and interleaved stereo copies and blocks any later
 * LoadFile on the same instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace AIStreamEngine.DataFlow.Media
{
    public class GFWavReader
    {
        //wave file format constants
        private const ushort WAVE_FORMAT_PCM = 0x0001;
        private const ushort WAVE_FORMAT_IEEE_FLOAT = 0x0003;
        /// <summary>
        /// Filled by LoadFile; 16-bit header fields are widened into UInt32 members.
        /// </summary>
        public fileinfo_struct fileInfo = new fileinfo_struct();
        /// <summary>
        /// Interleaved samples, frame by frame, in data-chunk order.
        /// </summary>
        public float[] PCMDataFloat;
        /// <summary>
        /// Set once a load succeeds; until then the getters return 0 or null, and after it LoadFile
        /// refuses to run again.
        /// </summary>
        private bool dataReady = false;
        /// <summary>
        /// wIsFileValid means the bytes could be read; wIsFileValidWav additionally requires a
        /// complete parse.
        /// </summary>
        private bool wIsFileValid = false;
        private bool wIsFileValidWav = false;
        private string errorMsg;
        //wave chunk format
        public struct fileinfo_struct
        {
            public System.UInt32 cksize;
            public System.UInt32 wFormatTag;
            public System.UInt32 nChannels;
            public System.UInt32 nSamplesPerSec;
            public System.UInt32 nAvgBytesPerSec;
            public System.UInt32 nBlockAlign;
            public System.UInt32 wBitsPerSample;
        }
        //class that handles file access
        public class FileReader
        {
            /// <summary>
            /// Cursor into data; successful reads advance it by the bytes they consumed.
            /// </summary>
            private int readPos = 0;
            private byte[] data;
            public int getReadPos()
            {
                return readPos;
            }


            /// <summary>
            /// Reads the whole file at once; any exception, such as a missing file, becomes false.
            /// </summary>
            public bool LoadFile(string filePath)
            {
                try
                {
                    data = File.ReadAllBytes(filePath);
                    readPos = 0;
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }


            public void getDataArray(ref byte[] data)
            {
                // Hands out the array itself rather than a copy, so LoadFile can copy sample bytes
                // straight from the file buffer.
                data = this.data;
            }


            public string ReadString(int length)
            {
                // A read past the end is shortened to the bytes left, so near the end the string
                // can be shorter than length.
                int toread = readPos + length;
                if (toread > data.Count()) toread = data.Count();
                string retVal = ASCIIEncoding.ASCII.GetString(data, readPos, toread - readPos);
                readPos = toread;
                return retVal;
            }


            public void jumpAhead(int numberOfBytes)
            {
                // A negative count, or one past the end, puts the cursor at the end, so EOF
                // becomes true.
                if (numberOfBytes < 0 || numberOfBytes > data.Length - readPos)
                {
                    readPos = data.Length;
                    return;
                }
                readPos += numberOfBytes;
            }


            public UInt32 ReadInt32(UInt32 errorValue)
            {
                // Near the end errorValue is returned and readPos does not move.
                if (readPos + 4 >= data.Count()) return errorValue;
                // Little-endian order: bytes 01 00 00 00 give 1, and 00 01 00 00 give 256.
                int retVal = data[readPos] + data[readPos + 1] * 256 + data[readPos + 2] * 65536 + data[readPos + 3] * 16777216;
                readPos += 4;
                return (UInt32)retVal;
            }


            public UInt32 ReadInt32()
            {
                // 0 is the value returned when too few bytes remain.
                return ReadInt32(0);
            }


            public UInt16 ReadInt16(UInt16 errorValue)
            {
                if (readPos + 2 >= data.Count()) return errorValue;
                // Little-endian order: bytes 10 00 give 16.
                UInt16 retVal = (UInt16)(data[readPos] + data[readPos + 1] * 256);
                readPos += 2;
                return retVal;
            }


            public UInt16 ReadInt16()
            {
                return ReadInt16(0);
            }


            public bool EOF()
            {
                // True once the cursor is at or past the last byte.
                return readPos >= data.Count();
            }
        }
        public bool IsFileValid
        {
            get { return wIsFileValid; }
        }
        public bool IsFileValidWav
        {
            get { return wIsFileValidWav; }
        }
        public string GetErrorMessage()
        {
            return errorMsg;
        }
        public bool LoadFile(string filePath)
        {
            //open file for reading...
            if (dataReady) return false;

            // Both flags are cleared first, so after a failure they describe this attempt only.
            wIsFileValid = false;
            wIsFileValidWav = false;

            FileReader reader = new FileReader();
            if (!reader.LoadFile(filePath))
            {
                errorMsg = "Error reading file";
                return false;
            }
            wIsFileValid = true;

            //check for 'RIFF'
            //check for 'WAVE'
            //check for 'FMT '
            string riff = reader.ReadString(4);
            // The RIFF size field is read only to move past it; its value is not checked.
            reader.ReadInt32();
            string wave = reader.ReadString(4);
            string fmt = reader.ReadString(4);
            if (riff != "RIFF" || wave != "WAVE" || fmt != "fmt ")
            {
                errorMsg = "File is not a WAVE sound file";
                return false;
            }

            //save 'fmt ' chunk

            fileInfo.cksize = reader.ReadInt32();
            // Fields follow the fmt layout of tag, channels, rate, byte rate, block align and
            // bits, 16 bytes in all, which cksize counts along with any extension.
            fileInfo.wFormatTag = reader.ReadInt16();
            fileInfo.nChannels = reader.ReadInt16();
            fileInfo.nSamplesPerSec = reader.ReadInt32();
            fileInfo.nAvgBytesPerSec = reader.ReadInt32();
            fileInfo.nBlockAlign = reader.ReadInt16();
            fileInfo.wBitsPerSample = reader.ReadInt16();
            // Stays 0 for a plain 16-byte fmt chunk, so the extensible block below is skipped.
            UInt32 extraData = 0;

            // cbSize is present only in extended fmt chunks (size over 16); 22 marks
            // WAVE_FORMAT_EXTENSIBLE, whose extra 22 bytes are read in the next block.
            if (fileInfo.cksize > 16)
            {
                extraData = reader.ReadInt16();
            }

            if (extraData == 22)
            {
                reader.ReadInt16();//valid bits per sample
                reader.ReadInt32();//channel mask
                // The subformat GUID starts with the real format tag, which replaces 0xFFFE.
                fileInfo.wFormatTag = reader.ReadInt16();//Format sub-chunk
                // 14 skips the rest of the 16-byte subformat GUID after the 2 bytes just read.
                reader.jumpAhead(14);
            }


            //check the format...
            if (fileInfo.wFormatTag != WAVE_FORMAT_PCM && fileInfo.wFormatTag != WAVE_FORMAT_IEEE_FLOAT)
            {
                errorMsg = "Unsupported Wave Format (probably compressed)";
                return false;
            }

            //jump to the data chunk...
            string c = reader.ReadString(4);
            // Every other chunk is skipped by its declared size, and the pad byte after an odd
            // size, until "data" or the end of the file.
            while (c != "data")
            {
                UInt32 cksize = reader.ReadInt32();
                // Odd sizes gain one pad byte: a 9-byte chunk skips 10.
                reader.jumpAhead((int)(cksize + (cksize & 1)));
                c = reader.ReadString(4);
                // Reaching the end stops the search; the tag just read is still tested below, so a
                // data tag read last is kept.
                if (reader.EOF()) break;
            }

            if (c != "data")
            {
                errorMsg = "data chunk not found";
                return false;
            }

            //load 'data' chunk
            UInt32 length = reader.ReadInt32();

            // The one-element array is replaced by the reader's whole file buffer.
            byte[] fileData = new byte[1];
            reader.getDataArray(ref fileData);
            // These are the bytes left after the size field; a declared length of 1000 with only
            // 600 bytes left is cut to 600.
            int available = fileData.Length - reader.getReadPos();
            if (available < 0) available = 0;
            if (length > (UInt32)available) length = (UInt32)available;

            // With a data length of 0 or 1, the call succeeds with no samples.
            PCMDataFloat = new float[0];
            if (length > 1)
            {
                if (fileInfo.wFormatTag == WAVE_FORMAT_PCM)
                {
                    // Bytes per sample from block align: 16-bit stereo has block align 4, giving
                    // 2; 24-bit gives 3 and is refused.
                    uint bytesPerSample = fileInfo.nBlockAlign / fileInfo.nChannels;
                    int dataStart = reader.getReadPos();
                    switch (bytesPerSample)
                    {
                        case 1:
                            byte[] temp = new byte[length];
                            Buffer.BlockCopy(fileData, dataStart, temp, 0, (int)length);
                            ConvertInt8ToFloat(temp);
                            break;
                        case 2:
                            // An odd length drops the last byte, since length / 2 truncates.
                            Int16[] i16 = new Int16[(int)(length / 2)];
                            Buffer.BlockCopy(fileData, dataStart, i16, 0, i16.Length * 2);
                            ConvertInt16ToFloat(i16);
                            break;
                        case 4:
                            // length / 4 drops up to three trailing bytes.
                            Int32[] i32 = new Int32[(int)(length / 4)];
                            Buffer.BlockCopy(fileData, dataStart, i32, 0, i32.Length * 4);
                            ConvertInt32ToFloat(i32);
                            break;
                        default:
                            errorMsg = "Sample size not supported";
                            return false;
                    }
                }
                else if (fileInfo.wFormatTag == WAVE_FORMAT_IEEE_FLOAT)
                {
                    // 32-bit float
                    uint bytesPerSample = fileInfo.nBlockAlign / fileInfo.nChannels;
                    int dataStart = reader.getReadPos();
                    if (bytesPerSample == 4)
                    {
                        // Only whole 4-byte floats are copied; up to three trailing bytes are
                        // dropped.
                        float[] f32 = new float[(int)(length / 4)];
                        Buffer.BlockCopy(fileData, dataStart, f32, 0, f32.Length * 4);
                        PCMDataFloat = f32; // no conversion needed
                    }
                    else
                    {
                        errorMsg = "Sample size not supported";
                        return false;
                    }
                }
            }
            // The flags are set only here, after the samples are in place, so a format or size
            // failure leaves dataReady false and another LoadFile can still run.
            dataReady = true;
            wIsFileValidWav = true;
            return true;
        }
        //converting methods
        private void ConvertInt8ToFloat(byte[] PCMData8)
        {
            PCMDataFloat = new float[PCMData8.Count()];
            int len = PCMData8.Count();
            for (int i = 0; i < len; i++)
            {
                // Unsigned 8-bit data centred on 128 is mapped to -1 to about +1.
                PCMDataFloat[i] = (PCMData8[i] - 128f) / 128;
            }
        }
        private void ConvertInt16ToFloat(Int16[] PCMData16)
        {
            PCMDataFloat = new float[PCMData16.Count()];
            int len = PCMData16.Count();
            for (int i = 0; i < len; i++)
            {
                // -32768 maps to -1.0, and 32767 to about 0.99997.
                PCMDataFloat[i] = PCMData16[i] / 32768f;
            }
        }
        private void ConvertInt32ToFloat(Int32[] PCMData32)
        {
            PCMDataFloat = new float[PCMData32.Count()];
            int len = PCMData32.Count();
            for (int i = 0; i < len; i++)
            {
                // Int32.MaxValue maps to 1.0, and 0 stays 0.
                PCMDataFloat[i] = PCMData32[i] / ((float)Int32.MaxValue);
            }
        }


        public int GetDataLengthSamples()
        {
            // Counts frames, not floats: 2000 stereo floats give 1000.
            if (dataReady)
                return (int)(PCMDataFloat.Count() / fileInfo.nChannels);
            else
                return 0;
        }
        public float[] GetMonoData(string mix)
        {
            //return the values in floating point format
            if (dataReady)
            {
                // One output value per frame.
                float[] retVal = new float[PCMDataFloat.Count() / fileInfo.nChannels];
                if (fileInfo.nChannels == 1)
                {
                    // Mono data is copied unchanged.
                    Array.Copy(PCMDataFloat, retVal, PCMDataFloat.Count());
                    return retVal;
                }
                else if (fileInfo.nChannels == 2)
                {
                    int srcLeft;
                    int srcRight;
                    // l and r average a channel with itself, giving that channel alone; any other
                    // string, with case ignored, averages left and right.
                    switch (mix.ToLower())
                    {
                        case "l":
                            srcLeft = 0;
                            srcRight = 0;
                            break;
                        case "r":
                            srcLeft = 1;
                            srcRight = 1;
                            break;
                        default:
                            srcLeft = 0;
                            srcRight = 1;
                            break;
                    }
                    int count = retVal.Count();
                    for (int i = 0; i < count; i++)
                    {
                        // Example with L 0.4 and R 0.2: the default gives 0.3, l gives 0.4, and r
                        // gives 0.2.
                        retVal[i] = (PCMDataFloat[i * 2 + srcLeft] + PCMDataFloat[i * 2 + srcRight]) / 2;
                    }
                    
                    return retVal;
                }
                else if (fileInfo.nChannels > 2)
                {
                    throw new Exception("Number of source channels not supported: " + fileInfo.nChannels.ToString());
                }
            }
            // Null means no file has been loaded.
            return null;
        }
        public float[,] GetStereoData_2D() {
            //return the values in floating point format
            if (dataReady)
            {
                // Rows are frames; column 0 is left and column 1 is right.
                float[,] retVal = new float[PCMDataFloat.Count() / fileInfo.nChannels, 2];
                if (fileInfo.nChannels == 1)
                {
                    int count = PCMDataFloat.Count();
                    for (int i = 0; i < count; i++)
                    {
                        // A mono sample is written to both columns.
                        retVal[i, 0] = PCMDataFloat[i];
                        retVal[i, 1] = PCMDataFloat[i];
                    }
                    return retVal;
                }
                else if (fileInfo.nChannels == 2)
                {
                    int len = retVal.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        retVal[i, 0] = PCMDataFloat[i * 2];
                        retVal[i, 1] = PCMDataFloat[i * 2 + 1];
                    }
                    return retVal;
                }
                else if (fileInfo.nChannels > 2)
                {
                    throw new Exception("Number of source channels not supported: " + fileInfo.nChannels.ToString());
                }
            }
            return null;
        }
        public float[] GetStereoData_1D() {
            //return the values in floating point format
            if (dataReady)
            {
                // Two floats per frame whatever the source channel count.
                float[] retVal = new float[PCMDataFloat.Count() / fileInfo.nChannels * 2];
                if (fileInfo.nChannels == 1)
                {
                    int count = PCMDataFloat.Count();
                    for (int i = 0; i < count; i++)
                    {
                        // Each mono sample fills both slots of its frame.
                        retVal[i * 2] = PCMDataFloat[i];
                        retVal[i * 2 + 1] = PCMDataFloat[i];
                    }
                    return retVal;
                }
                else if (fileInfo.nChannels == 2)
                {
                    // Stereo data is already interleaved, so it is copied byte for byte (4 bytes
                    // per float); an odd last sample of a truncated file is left out.
                    Buffer.BlockCopy(PCMDataFloat, 0, retVal, 0, retVal.Length*4);
                    return retVal;
                }
                else if (fileInfo.nChannels > 2)
                {
                    throw new Exception("Number of source channels not supported: " + fileInfo.nChannels.ToString());
                }
            }
            return null;
        }
    }
}
