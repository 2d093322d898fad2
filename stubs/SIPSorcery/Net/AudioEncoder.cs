// Stand-in for SIPSorcery's AudioEncoder: G.711 PCMU (mu-law) and PCMA (A-law) encode/decode at 8 kHz.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public class AudioEncoder : IAudioEncoder
    {
        /// <summary>
        /// Only PCMU and PCMA are offered, and any other format name throws NotSupportedException,
        /// while SIPSorcery's AudioEncoder also handles G722.
        /// </summary>
        public List<AudioFormat> SupportedFormats { get; } = new()
        {
            new AudioFormat(0, "PCMU", 8000, 8000),
            new AudioFormat(8, "PCMA", 8000, 8000),
        };

        public byte[] EncodeAudio(short[] pcm, AudioFormat format) =>
            IsALaw(format) ? pcm.Select(ALawEncode).ToArray() : pcm.Select(MuLawEncode).ToArray();

        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) =>
            IsALaw(format) ? encodedSample.Select(ALawDecode).ToArray() : encodedSample.Select(MuLawDecode).ToArray();

        private static bool IsALaw(AudioFormat format)
        {
            if (format.FormatName == "PCMA") return true;
            if (format.FormatName == "PCMU") return false;
            throw new NotSupportedException($"Codec {format.FormatName} is not supported");
        }

        private const int Clip = 32635, MuBias = 0x84;

        private static byte MuLawEncode(short sample)
        {
            int sign = sample < 0 ? 0x80 : 0;
            int v = Math.Min(Math.Abs((int)sample), Clip) + MuBias;
            int exponent = 7;
            for (int mask = 0x4000; (v & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
            int mantissa = (v >> (exponent + 3)) & 0x0F;
            return (byte)~(sign | (exponent << 4) | mantissa);
        }

        private static short MuLawDecode(byte code)
        {
            int b = ~code & 0xFF;
            int v = ((((b & 0x0F) << 3) + MuBias) << ((b >> 4) & 7)) - MuBias;
            return (short)((b & 0x80) != 0 ? -v : v);
        }

        private static byte ALawEncode(short sample)
        {
            int sign = sample >= 0 ? 0x80 : 0;
            int v = Math.Min(Math.Abs((int)sample), Clip);
            int code;
            if (v >= 256)
            {
                int exponent = 7;
                for (int mask = 0x4000; (v & mask) == 0; mask >>= 1) exponent--;
                code = (exponent << 4) | ((v >> (exponent + 3)) & 0x0F);
            }
            else code = v >> 4;
            return (byte)((code | sign) ^ 0x55);
        }

        private static short ALawDecode(byte code)
        {
            int a = code ^ 0x55;
            int exponent = (a >> 4) & 7, mantissa = a & 0x0F;
            int v = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
            return (short)((a & 0x80) != 0 ? v : -v);
        }
    }
}
