// Stands in for NAudio.Lame (not served by the NuGet feed here): LameMP3FileWriter and LAMEPreset, encoding 16-bit PCM with Debian's libmp3lame0 through P/Invoke.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>ABR presets; the value is the mean bit rate in kbps</summary>
    public enum LAMEPreset
    {
        /// <summary>
        /// Only ABR_16 is defined here, while NAudio.Lame's LAMEPreset offers many more ABR, CBR
        /// and VBR presets.
        /// </summary>
        ABR_16 = 16,
    }

    /// <summary>ID3 tag data (callers pass null: no tag is written)</summary>
    public class ID3TagData
    {
    }

    /// <summary>Stream that takes 16-bit PCM in the given format and writes MP3 to outStream</summary>
    public unsafe class LameMP3FileWriter : Stream
    {
        const string Lib = "libmp3lame.so.0";
        const int vbr_abr = 3;

        [DllImport(Lib)] static extern IntPtr lame_init();
        [DllImport(Lib)] static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] static extern int lame_set_out_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] static extern int lame_set_VBR(IntPtr gfp, int mode);
        [DllImport(Lib)] static extern int lame_set_VBR_mean_bitrate_kbps(IntPtr gfp, int kbps);
        [DllImport(Lib)] static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] static extern int lame_encode_buffer(IntPtr gfp, short* left, short* right, int samples, byte* mp3, int mp3Size);
        [DllImport(Lib)] static extern int lame_encode_buffer_interleaved(IntPtr gfp, short* pcm, int samples, byte* mp3, int mp3Size);
        [DllImport(Lib)] static extern int lame_encode_flush(IntPtr gfp, byte* mp3, int mp3Size);
        [DllImport(Lib)] static extern int lame_close(IntPtr gfp);

        readonly Stream outStream;
        readonly int channels;
        IntPtr gfp;
        // bytes of an incomplete sample frame left over from the previous Write
        readonly byte[] carry;
        int carried;

        /// <summary>
        /// The id3 argument is never read, so no ID3 tag is written even when one is passed, unlike
        /// NAudio.Lame, which writes the tag it is given.
        /// </summary>
        public LameMP3FileWriter(Stream outStream, WaveFormat format, LAMEPreset quality, ID3TagData id3)
        {
            if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
                throw new ArgumentException("Only 16-bit PCM input is supported", nameof(format));
            this.outStream = outStream;
            channels = format.Channels;
            carry = new byte[format.BlockAlign];
            gfp = lame_init();
            if (gfp == IntPtr.Zero) throw new InvalidOperationException("lame_init failed");
            lame_set_in_samplerate(gfp, format.SampleRate);
            lame_set_out_samplerate(gfp, format.SampleRate);
            lame_set_num_channels(gfp, channels);
            lame_set_VBR(gfp, vbr_abr);
            lame_set_VBR_mean_bitrate_kbps(gfp, (int)quality);
            var err = lame_init_params(gfp);
            if (err < 0)
            {
                lame_close(gfp);
                gfp = IntPtr.Zero;
                throw new InvalidOperationException($"lame_init_params failed ({err})");
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (gfp == IntPtr.Zero) throw new ObjectDisposedException(nameof(LameMP3FileWriter));
            var pcm = buffer.AsSpan(offset, count);
            if (carried > 0)
            {
                var take = Math.Min(carry.Length - carried, pcm.Length);
                pcm[..take].CopyTo(carry.AsSpan(carried));
                carried += take;
                pcm = pcm[take..];
                if (carried < carry.Length) return;
                Encode(carry);
                carried = 0;
            }
            var whole = pcm.Length / carry.Length * carry.Length;
            Encode(pcm[..whole]);
            pcm[whole..].CopyTo(carry);
            carried = pcm.Length - whole;
        }

        void Encode(ReadOnlySpan<byte> pcm)
        {
            var samples = pcm.Length / carry.Length;
            if (samples == 0) return;
            var mp3 = new byte[samples * 5 / 4 + 7200];
            int n;
            fixed (byte* p = pcm)
            fixed (byte* m = mp3)
            {
                n = channels == 1
                    ? lame_encode_buffer(gfp, (short*)p, (short*)p, samples, m, mp3.Length)
                    : lame_encode_buffer_interleaved(gfp, (short*)p, samples, m, mp3.Length);
            }
            if (n < 0) throw new IOException($"lame_encode_buffer failed ({n})");
            outStream.Write(mp3, 0, n);
        }

        public override void Flush() => outStream.Flush();

        protected override void Dispose(bool disposing)
        {
            if (gfp != IntPtr.Zero)
            {
                var mp3 = new byte[7200];
                int n;
                fixed (byte* m = mp3) n = lame_encode_flush(gfp, m, mp3.Length);
                lame_close(gfp);
                gfp = IntPtr.Zero;
                if (n > 0) outStream.Write(mp3, 0, n);
                outStream.Flush();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => gfp != IntPtr.Zero;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
