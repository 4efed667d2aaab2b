using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Horizon.Recording.Common;
using Horizon.Recording.MP4Parser;
using Xunit;

namespace Horizon.Recording.Tests.MP4Parser
{
    public class Mp4HeaderTests
    {
        /// <summary>
        /// The size field counts the 8-byte header plus the payload and is big-endian. Example:
        /// "avc1" with a 78-byte payload gets size 86. The name must be 4 ASCII characters to fill
        /// bytes 4 to 7.
        /// </summary>
        internal static byte[] Atom(string name, params byte[][] parts)
        {
            int size = 8 + parts.Sum(p => p.Length);
            var atom = new byte[size];
            BinaryPrimitives.WriteUInt32BigEndian(atom, (uint)size);
            Encoding.ASCII.GetBytes(name).CopyTo(atom, 4);
            int offset = 8;
            foreach (byte[] p in parts)
            {
                p.CopyTo(atom, offset);
                offset += p.Length;
            }
            return atom;
        }

        /// <summary>
        /// Each value takes 4 big-endian bytes, so three values give 12 bytes.
        /// </summary>
        private static byte[] U32(params uint[] values)
        {
            var bytes = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i * 4), values[i]);
            }
            return bytes;
        }

        /// <summary>A minimal video MP4 header: one stsz size per frame, times in milliseconds, and the stts deltas
        /// in media units, one entry per frame or one per run of equal deltas.</summary>
        internal static byte[] BuildHeader(uint creationTime, uint[] deltas, uint[] sizes, ushort width, ushort height, uint mediaTimeScale = 1000, bool runs = false)
        {
            // The movie timescale is fixed at 1000, so the duration is the sum of the deltas in
            // milliseconds. The sum is taken in long and then truncated to uint.
            byte[] mvhd = Atom("mvhd", new byte[4], U32(creationTime, creationTime, 1000, (uint)deltas.Sum(d => (long)d)), new byte[80]);
            byte[] mdhd = Atom("mdhd", new byte[4], U32(creationTime, creationTime, mediaTimeScale, 0), new byte[4]);
            var entries = new List<uint>();
            // Milliseconds become media units, so 1000 ms at 90000 is 90000. The product is taken
            // in long so it does not wrap before the division.
            foreach (uint delta in deltas.Select(d => (uint)((long)d * mediaTimeScale / 1000)))
            {
                // entries holds flat (count, delta) pairs, so [^1] is the last delta and [^2] is
                // its count. Example: 1000, 1000, 40000, 1000 gives [2,1000, 1,40000, 1,1000].
                if (runs && entries.Count > 0 && entries[^1] == delta)
                {
                    entries[^2]++;
                }
                else
                {
                    entries.AddRange(new[] { 1u, delta });
                }
            }
            // The visual sample entry puts width and height at offsets 24 and 26, after the
            // reserved and data-reference fields.
            var visual = new byte[78];
            BinaryPrimitives.WriteUInt16BigEndian(visual.AsSpan(24), width);
            BinaryPrimitives.WriteUInt16BigEndian(visual.AsSpan(26), height);
            byte[] stsd = Atom("stsd", new byte[4], U32(1), Atom("avc1", visual));
            byte[] stts = Atom("stts", new byte[4], U32((uint)entries.Count / 2), U32(entries.ToArray()));
            // A sample_size of 0 means a size follows for every sample.
            byte[] stsz = Atom("stsz", new byte[4], U32(0, (uint)sizes.Length), U32(sizes));
            byte[] moov = Atom("moov", mvhd, Atom("trak", Atom("mdia", mdhd, Atom("minf", Atom("stbl", stsd, stts, stsz)))));
            return Atom("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[] { 0, 0, 2, 0 }, Encoding.ASCII.GetBytes("isom")).Concat(moov).ToArray();
        }

        [Theory]
        [InlineData(1000u, false)]
        // Equal deltas stored as runs, and deltas in a media timescale apart from the movie's.
        [InlineData(1000u, true)]
        [InlineData(90000u, false)]
        public void EncryptedHeader_GivesSummaryFramesAndActivityWindows(uint mediaTimeScale, bool runs)
        {
            byte[] key = RandomNumberGenerator.GetBytes(16);
            // 1 s, 1 s, then 40 s without a frame (idle past the 30 s default), then 1 s.
            byte[] header = BuildHeader(3_700_000_000, new uint[] { 1000, 1000, 40000, 1000 }, new uint[] { 500, 20, 30, 40 }, 1920, 1080, mediaTimeScale, runs);
            string path = Path.Combine(Path.GetTempPath(), "hr-mp4-" + Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                // The header is written through the encrypting stream, so the parser has to
                // decrypt it with the same key.
                using (var s = new SeekableCryptoStream(new FileStream(path, FileMode.Create), key))
                {
                    s.Write(header, 0, header.Length);
                }

                var mp4 = new mp4Header(path, key);

                // MP4 times count seconds from 1904. The creation time is the end, and the start
                // is 43 s earlier (1 + 1 + 40 + 1).
                DateTime end = new DateTime(1904, 1, 1).AddSeconds(3_700_000_000);
                Assert.Equal(path, mp4.Summary.FileName);
                Assert.Equal(header.Length, mp4.Summary.FileLength);
                Assert.Equal(43f, mp4.Summary.DurationSeconds);
                Assert.Equal(end, mp4.Summary.EndTimeUTC);
                Assert.Equal(end.AddSeconds(-43), mp4.Summary.StartTimeUTC);
                Assert.Equal((4, 1920, 1080), (mp4.Summary.FrameCount, mp4.Summary.HorizontalResolution, mp4.Summary.VerticalResolution));

                Assert.Equal(new long[] { 500, 20, 30, 40 }, mp4.Frames.Select(f => f.FrameSize));
                // Timestamps accumulate the deltas, giving 0, 1, 2 and 42.
                Assert.Equal(new[] { 0f, 1f, 2f, 42f }, mp4.Frames.Select(f => f.BestEffortTimeStampTime));
                Assert.Equal(TimeSpan.FromSeconds(40), mp4.Frames[2].FrameDurationTimeSpan);

                // The 40 s gap after the third frame becomes the idle window from 2 s to 42 s.
                Assert.Equal(
                    new[]
                    {
                        (mp4Header.ActivityStatus.Active, 0, 2),
                        (mp4Header.ActivityStatus.Idle, 2, 42),
                        (mp4Header.ActivityStatus.Active, 42, 43),
                    },
                    mp4.Activity.Select(a => (a.Status, (int)a.StartTime.TotalSeconds, (int)a.EndTime.TotalSeconds)));
                Assert.Equal(43f, mp4.Activity[2].EndBestEffortTimeStampTime);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
