// Stand-in for the NAudio.Lame package (not served here): the LameMP3FileWriter that Spanreed
// uses, encoding through Debian's LAME library (libmp3lame.so.0) with its C API.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>
    /// LAME's preset_mode value.
    /// </summary>
    public enum LAMEPreset
    {
        /// <summary>
        /// Only the STANDARD preset exists in this stub, unlike NAudio.Lame, whose LAMEPreset also
        /// names bitrate and VBR presets.
        /// </summary>
        STANDARD = 1001
    }

    /// <summary>
    /// ID3 tag contents; Spanreed passes none.
    /// </summary>
    public class ID3TagData
    {
    }

    /// <summary>
    /// A write-only stream that encodes the 16-bit PCM written to it into an MP3 file.
    /// </summary>
    public class LameMP3FileWriter : Stream
    {
        private const string LAME = "libmp3lame.so.0";

        [DllImport(LAME)]
        private static extern IntPtr lame_init();

        [DllImport(LAME)]
        private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);

        [DllImport(LAME)]
        private static extern int lame_set_num_channels(IntPtr gfp, int channels);

        [DllImport(LAME)]
        private static extern int lame_set_preset(IntPtr gfp, int preset);

        [DllImport(LAME)]
        private static extern int lame_init_params(IntPtr gfp);

        [DllImport(LAME)]
        private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3Buffer, int mp3BufferSize);

        [DllImport(LAME)]
        private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3Buffer, int mp3BufferSize);

        [DllImport(LAME)]
        private static extern int lame_close(IntPtr gfp);

        private readonly FileStream output;
        private readonly int channels;
        private IntPtr lame;

        /// <summary>
        /// The id3 argument is ignored here, so no tag is written, unlike NAudio.Lame, which writes
        /// the given ID3 data into the file.
        /// </summary>
        public LameMP3FileWriter(string outFileName, WaveFormat format, LAMEPreset quality, ID3TagData id3)
        {
            if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16 || format.Channels > 2)
            {
                throw new ArgumentException("Only 16-bit PCM with one or two channels can be encoded");
            }
            channels = format.Channels;
            lame = lame_init();
            lame_set_in_samplerate(lame, format.SampleRate);
            lame_set_num_channels(lame, channels);
            lame_set_preset(lame, (int)quality);
            if (lame_init_params(lame) < 0)
            {
                lame_close(lame);
                throw new InvalidOperationException("LAME refused the encoder settings");
            }
            output = new FileStream(outFileName, FileMode.Create, FileAccess.Write);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int samples = count / (2 * channels);
            var left = new short[samples];
            var right = new short[samples];
            for (int i = 0; i < samples; i++)
            {
                int at = offset + i * 2 * channels;
                left[i] = BitConverter.ToInt16(buffer, at);
                right[i] = channels == 2 ? BitConverter.ToInt16(buffer, at + 2) : left[i];
            }
            // LAME's documented worst case: 1.25 times the samples plus 7200 bytes.
            var mp3 = new byte[samples * 5 / 4 + 7200];
            WriteEncoded(mp3, lame_encode_buffer(lame, left, right, samples, mp3, mp3.Length));
        }

        private void WriteEncoded(byte[] mp3, int length)
        {
            if (length < 0)
            {
                throw new IOException($"LAME encoding failed ({length})");
            }
            output.Write(mp3, 0, length);
        }

        protected override void Dispose(bool disposing)
        {
            if (lame != IntPtr.Zero)
            {
                var mp3 = new byte[7200];
                try
                {
                    WriteEncoded(mp3, lame_encode_flush(lame, mp3, mp3.Length));
                }
                finally
                {
                    lame_close(lame);
                    lame = IntPtr.Zero;
                    output.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
