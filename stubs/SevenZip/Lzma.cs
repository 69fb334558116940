// Stand-in for the C# LZMA SDK (SevenZip.CoderPropID, SevenZip.Compression.LZMA.Encoder) as
// IntegrationService calls it; the compression itself is done by SharpCompress's LZMA encoder.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public enum CoderPropID
    {
        DefaultProp = 0,
        DictionarySize,
        UsedMemorySize,
        Order,
        BlockSize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        NumFastBytes,
        MatchFinder,
        MatchFinderCycles,
        NumPasses,
        Algorithm,
        NumThreads,
        EndMarker
    }

    public interface ICodeProgress
    {
        void SetProgress(long inSize, long outSize);
    }
}

namespace SevenZip.Compression.LZMA
{
    /// <summary>
    /// LZMA encoder. Of the properties, the dictionary size, the fast bytes and the end marker are handed
    /// on; SharpCompress always codes with lc = 3, lp = 0, pb = 2 and the bt4 match finder.
    /// </summary>
    public class Encoder
    {
        private LzmaEncoderProperties properties = new LzmaEncoderProperties();

        public void SetCoderProperties(CoderPropID[] propIDs, object[] values)
        {
            int dictionary = 1 << 22, numFastBytes = 32;
            bool eos = false;
            for (int i = 0; i < propIDs.Length; i++)
            {
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize: dictionary = (int)values[i]; break;
                    case CoderPropID.NumFastBytes: numFastBytes = (int)values[i]; break;
                    case CoderPropID.EndMarker: eos = (bool)values[i]; break;
                }
            }
            properties = new LzmaEncoderProperties(eos, dictionary, numFastBytes);
        }

        /// <summary>Пишет 5 байт свойств кодера (lc/lp/pb и размер словаря).</summary>
        public void WriteCoderProperties(Stream outStream)
        {
            using (var probe = new LzmaStream(properties, false, new MemoryStream()))
                outStream.Write(probe.Properties, 0, probe.Properties.Length);
        }

        /// <summary>Сжимает inStream до конца в outStream (без свойств и размера).</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            using (var lzma = new LzmaStream(properties, false, outStream))
                inStream.CopyTo(lzma);
        }
    }
}
