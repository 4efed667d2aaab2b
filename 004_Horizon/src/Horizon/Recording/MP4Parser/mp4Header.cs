/*
 * Parses the metadata atoms of an H.264 MP4 recording into typed properties, then derives a
 * recording summary, a per-frame timeline and a list of active and idle windows. ProcessStream
 * walks the stream as one flat sequence of atoms. Container atoms consume only their header, so
 * their children are read next. Leaf atoms go to a get method chosen by name, and SeekEndOfAtom
 * then moves past any unread bytes. GetRecordingSummary runs before GetFrames, because the frame
 * pass measures window offsets from Summary.StartTimeUTC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Horizon.Recording.Common;
using NLog;



namespace Horizon.Recording.MP4Parser
{
    /// <summary>
    /// Holds the parsed atoms and derived results as properties that the get methods fill in and
    /// the summary passes read; only the Stream and file constructors populate them.
    /// </summary>
    public class mp4Header
    {
        /// <summary>
        /// Frame duration threshold in seconds: a frame lasting strictly longer than this becomes
        /// an Idle window in GetFrames. Both parsing constructors default it to 30.
        /// </summary>
        public int IdleDurationSeconds { get; set; }
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each atom property holds the last atom of that name met during the flat walk, so with
        /// several tracks the later track's atoms overwrite earlier ones. Container properties such
        /// as moov, trak and stbl hold only the header, with isContainer set.
        /// </summary>
        public Mp4Header.AtomDefinitions.ftypAtom ftyp { get; set; }
        public Mp4Header.AtomDefinitions.freeAtom free { get; set; }
        public Mp4Header.AtomDefinitions.atom moov { get; set; }
        public Mp4Header.AtomDefinitions.mvhdAtom mvhd { get; set; }
        public Mp4Header.AtomDefinitions.iodsAtom iods { get; set; }
        public Mp4Header.AtomDefinitions.atom trak { get; set; }
        public Mp4Header.AtomDefinitions.tkhdAtom tkhd { get; set; }
        public Mp4Header.AtomDefinitions.atom mdia { get; set; }
        public Mp4Header.AtomDefinitions.mdhdAtom mdhd { get; set; }
        public Mp4Header.AtomDefinitions.hdlrAtom hdlr { get; set; }
        public Mp4Header.AtomDefinitions.atom minf { get; set; }
        public Mp4Header.AtomDefinitions.vmhdAtom vmhd { get; set; }
        public Mp4Header.AtomDefinitions.atom dinf { get; set; }
        public Mp4Header.AtomDefinitions.drefAtom dref { get; set; }
        public Mp4Header.AtomDefinitions.urlAtom url { get; set; }
        public Mp4Header.AtomDefinitions.atom stbl { get; set; }
        public Mp4Header.AtomDefinitions.stsdAtom stsd { get; set; }
        public Mp4Header.AtomDefinitions.avc1Atom avc1 { get; set; }
        public Mp4Header.AtomDefinitions.avcCAtom avcC { get; set; }
        public Mp4Header.AtomDefinitions.sttsAtom stts { get; set; }
        /// <summary>
        /// Headers of atoms whose names ProcessStream does not dispatch; their bodies are skipped
        /// rather than read.
        /// </summary>
        public List<Mp4Header.AtomDefinitions.atom> SkippedAtoms { get; set; }
        public Mp4Header.AtomDefinitions.stssAtom stss { get; set; }
        public Mp4Header.AtomDefinitions.stscAtom stsc { get; set; }
        public Mp4Header.AtomDefinitions.stszAtom stsz { get; set; }
        /// <summary>
        /// Active and Idle windows built by GetFrames, in time order.
        /// </summary>
        public List<ActivityWindow> Activity { get; set; }
        /// <summary>
        /// One entry per sample counted in stts, in decoding order.
        /// </summary>
        public List<FrameSummary> Frames { get; set; }
        public RecordingSummary Summary { get; set; }

        /// <summary>
        /// Decodes atom names and text fields with code page 28591, one character per byte read.
        /// </summary>
        private Encoding ASCII8Encoding { get; set; }

        /// <summary>
        /// Stays null when the instance is built from a Stream, so Summary.FileName is then null.
        /// </summary>
        private string SourceFileName { get; set; }
        private long SourceFileLength { get; set; }

        public class RecordingSummary
        {
            public string FileName { get; set; }
            public long FileLength { get; set; }
            public DateTime StartTimeUTC { get; set; }
            public DateTime EndTimeUTC { get; set; }
            public float DurationSeconds { get; set; }
            public long FrameCount { get; set; }
            public long HorizontalResolution { get; set; }
            public long VerticalResolution { get; set; }
            /// <summary>
            /// Derives the start by stepping back DurationSeconds from EndTimeUTC, so both must be
            /// set first; an end of T with 90.5 seconds gives T minus 90.5 s.
            /// </summary>
            public void calculateStartTime()
            {
                this.StartTimeUTC = this.EndTimeUTC.AddSeconds(-this.DurationSeconds);
            }
        }

        /// <summary>
        /// Timing and size of one sample. The UTC times come from a running clock starting at the
        /// recording start, while BestEffortTimeStamp is the sample's start in media timescale
        /// ticks and BestEffortTimeStampTime the same point in seconds.
        /// </summary>
        public class FrameSummary
        {
            public DateTime FrameStartTimeUTC { get; set; }
            public DateTime FrameEndTimeUTC { get; set; }
            public TimeSpan FrameDurationTimeSpan { get; set; }
            public long BestEffortTimeStamp { get; set; }
            public float BestEffortTimeStampTime { get; set; }
            public long FrameSize { get; set; }
        }
        public enum ActivityStatus
        {
            Active,
            Idle,
        }
        /// <summary>
        /// A span of consecutive frames of one status. StartTime and EndTime are offsets from
        /// Summary.StartTimeUTC; the BestEffort fields are seconds on the media timeline.
        /// </summary>
        public class ActivityWindow
        {
            public ActivityStatus Status { get; set; }
            public DateTime StartTimeUTC { get; set; }
            public DateTime EndTimeUTC { get; set; }
            public TimeSpan StartTime { get; set; }
            public TimeSpan EndTime { get; set; }
            public float BestEffortTimeStampTime { get; set; }
            public float EndBestEffortTimeStampTime { get; set; }
            public long FrameCount { get; set; }
            public TimeSpan Duration { get; set; }
        }

       
        /// <summary>
        /// Moves the stream to the end of a leaf atom after its get method has read some or none of
        /// it; containers are left in place so the next GetAtom reads their first child. Example:
        /// an atom starting at 100 with size 24, read up to 120, has 4 bytes left and the stream
        /// moves to 124. If the atom claims more bytes than the stream holds, the stream goes to
        /// its end, which ends the ProcessStream loop; when nothing remains, nothing moves.
        /// </summary>
        private void SeekEndOfAtom(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            long readBytes = stream.Position - atom.start;
            long remainingBytes = (long)atom.size - readBytes;
            if (!atom.isContainer && remainingBytes > 0)
            {
                if (stream.Position + remainingBytes <= stream.Length)
                {
                    stream.Seek(remainingBytes, SeekOrigin.Current);
                }
                else
                {
                    stream.Seek(0, SeekOrigin.End);
                }
            }
        }

        /// <summary>
        /// Reverses the bytes read so that BitConverter, which uses the machine's byte order,
        /// yields the big-endian field value on a little-endian host; 00 00 03 E8 becomes E8 03 00
        /// 00 and decodes as 1000.
        /// </summary>
        private static byte[] ReadBytesNormalisedBigEndian(Stream stream, Int32 count)
        {
            byte[] value = new byte[count];
            stream.Read(value, 0, value.Length);
            Array.Reverse(value);
            return value;
        }
        private static byte[] ReadBytesNormalisedLittleEndian(Stream stream, Int32 count)
        {
            byte[] value = new byte[count];
            stream.Read(value, 0, value.Length);
            return value;
        }
        /// <summary>
        /// Throws before a table is allocated if entryCount entries of entrySize bytes cannot fit
        /// in what remains of both the atom and the stream. Example: an atom of size 32 read up to
        /// 16 bytes past its start leaves 16 bytes, so 3 stts entries of 8 bytes (24) throw. The
        /// product is taken in long so a huge declared count cannot overflow, and a negative
        /// remainder shows as 0 in the message.
        /// </summary>
        private static void CheckEntryCount(Stream stream, Mp4Header.AtomDefinitions.atom atom, uint entryCount, int entrySize)
        {
            long available = Math.Min((long)atom.size - (stream.Position - atom.start), stream.Length - stream.Position);
            if ((long)entryCount * entrySize > available)
            {
                throw new InvalidDataException(string.Format("Atom '{0}' declares {1} entries, which do not fit in its {2} remaining bytes.", atom.name, entryCount, Math.Max(available, 0)));
            }
        }
        private static byte[] ReadBytes(Stream stream, Int32 size)
        {
            byte[] value = new byte[size];
            stream.Read(value, 0, size);
            return value;
        }
        /// <summary>
        /// Formats bytes as uppercase hex with the separators removed, so {0x0A, 0xFF} gives
        /// "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }
        /// <summary>
        /// Removes only leading and trailing NUL characters, such as the terminator after hdlr's
        /// name.
        /// </summary>
        private string TrimLineEndings(string str)
        {
            return str.Trim('\0');
        }
        /// <summary>
        /// Turns each byte into two decimal digits, high nibble first, and throws if either nibble
        /// exceeds 9. With isLittleEndian the bytes are taken from last to first: {0x12, 0x34}
        /// gives "1234" normally and "3412" little-endian, while a byte of 0x1A throws. The index
        /// in the message is the byte's position in the array.
        /// </summary>
        private string ConvertToBinaryCodedDecimal(bool isLittleEndian, params byte[] bytes)
        {
            var value = new StringBuilder(bytes.Length * 2);

            if (isLittleEndian)
            {
                for (var i = bytes.Length - 1; i >= 0; --i)
                {
                    var b = bytes[i];
                    var digit1 = b >> 4;
                    var digit2 = b & 0xF;

                    if (digit1 > 9 || digit2 > 9)
                    {
                        throw new ArgumentException(
                          string.Format(
                            "One of the argument bytes was not in binary-coded decimal format: byte[{0}] = 0x{1:X2}.",
                            i, b));
                    }

                    value.Append(string.Format("{0}{1}", digit1, digit2));
                }
            }
            else
            {
                for (var i = 0; i < bytes.Length; ++i)
                {
                    var b = bytes[i];
                    var digit1 = b >> 4;
                    var digit2 = b & 0xF;

                    if (digit1 > 9 || digit2 > 9)
                    {
                        throw new ArgumentException(
                          string.Format(
                            "One of the argument bytes was not in binary-coded decimal format: byte[{0}] = 0x{1:X2}.",
                            i, b));
                    }

                    value.Append(string.Format("{0}{1}", digit1, digit2));
                }
            }

            return value.ToString();
        }

        /// <summary>
        /// Header times count seconds from the base date built here, so the value is added to it;
        /// the result has unspecified kind, and callers label it UTC.
        /// </summary>
        private DateTime GetDateTime(uint value)
        {
            DateTime startDate = new DateTime(1904, 1, 1, 0, 0, 0);
            return startDate.AddSeconds(value);
        }


        /// <summary>
        /// Reads an atom header: a 32-bit big-endian size and a four-character type. Start is
        /// recorded before reading and size counts from there, so it includes these 8 header bytes;
        /// SeekEndOfAtom and CheckEntryCount rely on that to work out what remains.
        /// </summary>
        private Mp4Header.AtomDefinitions.atom GetAtom(Stream stream)
        {
            Mp4Header.AtomDefinitions.atom temp = new Mp4Header.AtomDefinitions.atom();
            temp.start = stream.Position;
            Int32 size = 4;
            byte[] sizeBytes = new byte[size];
            int bytesread = stream.Read(sizeBytes, 0, size);
            Array.Reverse(sizeBytes);
            temp.size = BitConverter.ToUInt32(sizeBytes, 0);
            byte[] typeBytes = new byte[size];
            bytesread = stream.Read(typeBytes, 0, size);
            temp.name = ASCII8Encoding.GetString(typeBytes, 0, bytesread);
            return temp;
        }
        /// <summary>
        /// Reads the major brand and minor version, then four-byte compatible brands until the
        /// atom's size is used up; a 24-byte ftyp has 8 header bytes, 4 for the brand and 4 for the
        /// version, leaving two brands.
        /// </summary>
        private void GetFTYP(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            ftyp = new Mp4Header.AtomDefinitions.ftypAtom(atom);
            Int32 size = 4;
            byte[] bytes = new byte[size];
            int bytesread = stream.Read(bytes, 0, size);
            ftyp.MajorBrand = ASCII8Encoding.GetString(bytes, 0, bytesread);
            bytes = new byte[size];
            bytesread = stream.Read(bytes, 0, size);
            Array.Reverse(bytes);
            ftyp.MinorVersion = BitConverter.ToUInt32(bytes, 0);
            while (stream.Position - atom.start < atom.size)
            {
                bytes = new byte[size];
                bytesread = stream.Read(bytes, 0, size);
                ftyp.CompatibleBrands.Add(ASCII8Encoding.GetString(bytes, 0, bytesread));
            }      
        }

        /// <summary>
        /// Keeps whatever follows the header as opaque data; DataLength is the atom size minus the
        /// bytes already read, e.g. 8 bytes of payload in a 16-byte free atom.
        /// </summary>
        private void GetFree(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            free = new Mp4Header.AtomDefinitions.freeAtom(atom);
            free.DataLength = (long)atom.size - (stream.Position - atom.start);

            free.Data = ReadBytes(stream, (int)free.DataLength);
        }
        /// <summary>
        /// Reads one fixed layout with 32-bit times and duration whatever the version. Duration is
        /// in TimeScale units, so 90000 at 1000 is 90 seconds; CreationTime, Duration and TimeScale
        /// feed the summary and frame passes.
        /// </summary>
        private void GetMvhd(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            mvhd = new Mp4Header.AtomDefinitions.mvhdAtom(atom);
            mvhd.version = ReadBytes(stream, 1)[0];
            byte[] flags = new byte[3];
            stream.Read(flags, 0, flags.Length);
            mvhd.flags = flags;
            mvhd.CreationTime = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mvhd.ModificationTime = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mvhd.TimeScale = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mvhd.Duration = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mvhd.Rate = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mvhd.Volume = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            mvhd.Reserved1 = ReadBytes(stream, 10);
            mvhd.Matrix = ReadBytes(stream, 36);
            // These 24 bytes are read and dropped so NextTrack is taken from its place after them.
            ReadBytes(stream, 24);
            mvhd.NextTrack = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
        }
        /// <summary>
        /// Reads the media header with 32-bit fields; its TimeScale is the unit of the stts sample
        /// deltas and is preferred over the movie timescale in GetFrames.
        /// </summary>
        private void getMdhd(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            mdhd = new Mp4Header.AtomDefinitions.mdhdAtom(atom);
            mdhd.version = ReadBytes(stream, 1)[0];
            mdhd.flags = ReadBytes(stream, 3);
            mdhd.CreationTime = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mdhd.ModificationTime = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mdhd.TimeScale = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mdhd.Duration = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            mdhd.Language = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            mdhd.Predefined = ReadBytes(stream, 2);
        }
        /// <summary>
        /// Reads the track header with 32-bit times. Width and Height are kept as read; the summary
        /// takes its resolution from avc1 instead.
        /// </summary>
        private void getTkhd(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            tkhd = new Mp4Header.AtomDefinitions.tkhdAtom(atom);
            tkhd.version = ReadBytes(stream, 1)[0];
            byte[] flags = new byte[3];
            stream.Read(flags, 0, flags.Length);
            tkhd.flags = flags;
            tkhd.CreationTime = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            tkhd.ModificationTime = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            tkhd.TrackID = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            tkhd.Reserved1 = ReadBytes(stream, 4);
            tkhd.Duration = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            tkhd.Reserved2 = ReadBytes(stream, 8);
            tkhd.Layer = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            tkhd.AlternativeGroup = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            tkhd.Volume = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            // Unlike the fields around it, this one is decoded without byte reversal.
            tkhd.Reserved3 = BitConverter.ToUInt16(ReadBytes(stream, 2), 0);
            tkhd.Matrix = ReadBytes(stream, 36);
            tkhd.Width = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            tkhd.Height = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
        }
        /// <summary>
        /// Everything after version and flags up to the atom's end is kept as raw data.
        /// </summary>
        private void getIods(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            iods = new Mp4Header.AtomDefinitions.iodsAtom(atom);
            iods.version = ReadBytes(stream, 1)[0];
            iods.flags = ReadBytes(stream, 3);
            int datasize = (int)atom.size - (int)(stream.Position - atom.start);
            iods.data = ReadBytes(stream, datasize);
            ByteArrayToString(iods.data);
        }
        /// <summary>
        /// Reads the component type and handler as four-character strings, then treats the rest of
        /// the atom as the component name, with NUL padding trimmed.
        /// </summary>
        private void getHdlr(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            hdlr = new Mp4Header.AtomDefinitions.hdlrAtom(atom);
            hdlr.version = ReadBytes(stream, 1)[0];
            hdlr.flags = ReadBytes(stream, 3);
            hdlr.ComponentType = ASCII8Encoding.GetString(ReadBytes(stream, 4));
            hdlr.handler = ASCII8Encoding.GetString(ReadBytes(stream, 4));
            int datasize = (int)atom.size - (int)(stream.Position - atom.start);
            hdlr.ComponentName = TrimLineEndings(ASCII8Encoding.GetString(ReadBytes(stream, datasize)));
        }
        private void getVmhd(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            vmhd = new Mp4Header.AtomDefinitions.vmhdAtom(atom);
            vmhd.version = ReadBytes(stream, 1)[0];
            vmhd.flags = ReadBytes(stream, 3);
            vmhd.GraphicsMode = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            vmhd.OpColor.Add(BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0));
            vmhd.OpColor.Add(BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0));
            vmhd.OpColor.Add(BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0));
        }
        /// <summary>
        /// Reads version, flags and the 32-bit entry count. ProcessStream marks dref as a
        /// container, so the stream stays right after the count and its url entries are parsed
        /// next.
        /// </summary>
        private void getDref(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            dref = new Mp4Header.AtomDefinitions.drefAtom(atom);
            dref.version = ReadBytes(stream, 1)[0];
            dref.flags = ReadBytes(stream, 3);
            UInt32 verify = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
        }
        /// <summary>
        /// Only version and flags are read; anything after them is skipped by SeekEndOfAtom.
        /// </summary>
        private void getUrl(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            url = new Mp4Header.AtomDefinitions.urlAtom(atom);
            url.version = ReadBytes(stream, 1)[0];
            url.flags = ReadBytes(stream, 3);
        }
        /// <summary>
        /// Reads the entry count into SampleCount; because stsd is marked as a container, sample
        /// entries such as avc1 are read directly after it.
        /// </summary>
        private void getStsd(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            stsd = new Mp4Header.AtomDefinitions.stsdAtom(atom);
            stsd.version = ReadBytes(stream, 1)[0];
            stsd.flags = ReadBytes(stream, 3);
            stsd.SampleCount = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
        }
        /// <summary>
        /// Reads the time-to-sample table of run-length pairs: each entry says how many consecutive
        /// samples share one delta, in media timescale ticks. Example: (100, 512) and (1, 30720) at
        /// timescale 15360 describe 100 frames of 1/30 s, then one 2-second frame, 101 frames in
        /// all.
        /// </summary>
        private void getStts(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            stts = new Mp4Header.AtomDefinitions.sttsAtom(atom);
            stts.version = ReadBytes(stream, 1)[0];
            stts.flags = ReadBytes(stream, 3);
            stts.EntryCount = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            CheckEntryCount(stream, atom, stts.EntryCount, 8);
            stts.SampleCounts = new UInt32[stts.EntryCount];
            stts.SampleDeltas = new UInt32[stts.EntryCount];
            for (uint tttscount = 0; tttscount < stts.EntryCount; tttscount++)
            {
                stts.SampleCounts[tttscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
                stts.SampleDeltas[tttscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            }
        }
        /// <summary>
        /// Reads the sync sample numbers, one 32-bit value per entry.
        /// </summary>
        private void getStss(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            stss = new Mp4Header.AtomDefinitions.stssAtom(atom);
            stss.version = ReadBytes(stream, 1)[0];
            stss.flags = ReadBytes(stream, 3);
            stss.EntryCount = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            CheckEntryCount(stream, atom, stss.EntryCount, 4);
            stss.SampleNumbers = new UInt32[stss.EntryCount];
            for (uint tttscount = 0; tttscount < stss.EntryCount; tttscount++)
            {
                stss.SampleNumbers[tttscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            }
        }
        /// <summary>
        /// Reads sample-to-chunk entries of three 32-bit values each into three parallel arrays
        /// indexed by entry.
        /// </summary>
        private void getStsc(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            stsc = new Mp4Header.AtomDefinitions.stscAtom(atom);
            stsc.version = ReadBytes(stream, 1)[0];
            stsc.flags = ReadBytes(stream, 3);
            stsc.EntryCount = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            CheckEntryCount(stream, atom, stsc.EntryCount, 12);
            stsc.FirstChunk = new UInt32[stsc.EntryCount];
            stsc.SamplesPerChunk = new UInt32[stsc.EntryCount];
            stsc.SampleDescriptionIndex = new UInt32[stsc.EntryCount];
            for (uint tttscount = 0; tttscount < stsc.EntryCount; tttscount++)
            {
                stsc.FirstChunk[tttscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
                stsc.SamplesPerChunk[tttscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
                stsc.SampleDescriptionIndex[tttscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            }
        }
        /// <summary>
        /// Only version 0 is read; for any other version stsz keeps only version and flags and
        /// SampleSizes stays unset. A nonzero SampleSize means every sample has that size and no
        /// table follows, so the array is filled with it and CheckEntryCount is skipped; with
        /// SampleSize 0, SampleCount sizes are read from the table. GetFrames indexes SampleSizes
        /// by frame number.
        /// </summary>
        private void getStsz(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            stsz = new Mp4Header.AtomDefinitions.stszAtom(atom);
            stsz.version = ReadBytes(stream, 1)[0];
            stsz.flags = ReadBytes(stream, 3);
            if (stsz.version == 0)
            {
                stsz.SampleSize = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
                stsz.SampleCount = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
                uint tszscount = 0;
                if (stsz.SampleSize == 0)
                {
                    CheckEntryCount(stream, atom, stsz.SampleCount, 4);
                }
                stsz.SampleSizes = new UInt32[stsz.SampleCount];
                for (; tszscount < stsz.SampleCount; tszscount++)
                {
                    if (stsz.SampleSize == 0)
                    {
                        stsz.SampleSizes[tszscount] = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
                    }
                    else
                    {
                        stsz.SampleSizes[tszscount] = stsz.SampleSize;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the AVC decoder configuration. LengthSizeMinusOne keeps the low 2 bits, so 0xFF
        /// gives 3 (NAL lengths of 4 bytes), and the SPS count keeps the low 5 bits. Each SPS and
        /// PPS is preceded by a 16-bit big-endian length, and its bytes are read to move past it;
        /// the PPS count uses the whole byte. Any bytes after the PPS are left for SeekEndOfAtom.
        /// </summary>
        private void getAvcC(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            avcC = new Mp4Header.AtomDefinitions.avcCAtom(atom);
            avcC.ConfigurationVersion = ReadBytes(stream, 1)[0];
            avcC.AVCProfileIndication = ReadBytes(stream, 1)[0];
            avcC.ProfileCompatibility = ReadBytes(stream, 1)[0];
            avcC.AVCLevelIndication = ReadBytes(stream, 1)[0];
            avcC.LengthSizeMinusOne = ReadBytes(stream, 1)[0] & 0x3;
            avcC.nbSPSnalus = ReadBytes(stream, 1)[0] & 0x1F;
            int i = 0;
            byte[] value = null;
            while(i<avcC.nbSPSnalus)
            {
                ushort tableLength = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2),0);
                value = ReadBytes(stream, tableLength);
                i++;
            }
            i = 0;
            avcC.nbPPSnalus = ReadBytes(stream, 1)[0];
            while (i < avcC.nbPPSnalus)
            {
                ushort tableLength = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
                value = ReadBytes(stream, tableLength);
                i++;
            }
        }
        /// <summary>
        /// Reads the sample entry's 78 body bytes, ending exactly where its child atoms start;
        /// ProcessStream marks avc1 as a container so avcC is read next. The 4-byte seek skips the
        /// field before FrameCount, and the closing 2-byte seek skips the field after Depth.
        /// </summary>
        private void getAvc1(Stream stream, Mp4Header.AtomDefinitions.atom atom)
        {
            avc1 = new Mp4Header.AtomDefinitions.avc1Atom(atom);
            ReadBytes(stream, 6);
            avc1.DataRefIndex = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2),0);
            ReadBytes(stream, 16);
            avc1.Width = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            avc1.Height = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            avc1.hResolution = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            avc1.vResolution = BitConverter.ToUInt32(ReadBytesNormalisedBigEndian(stream, 4), 0);
            stream.Seek(4, SeekOrigin.Current);
            avc1.FrameCount = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            // The compressor name sits in a 32-byte field: a length byte, then up to 31 characters
            // and padding. The length is clamped to 31; read as sbyte, a byte of 0x80 or above
            // becomes negative, turns into a huge uint and is also clamped to 31. The padding read
            // keeps the field at 32 bytes.
            sbyte nameLength = (sbyte)ReadBytes(stream, 1)[0];
            UInt32 cLength = Math.Min(31, (UInt32)nameLength); 
            avc1.CompressorName = ASCII8Encoding.GetString(ReadBytes(stream, (int)cLength));
            if (cLength < 31)
            {
                ReadBytes(stream, 31 - (int)cLength);
            }
            avc1.Depth = BitConverter.ToUInt16(ReadBytesNormalisedBigEndian(stream, 2), 0);
            stream.Seek(2, SeekOrigin.Current);
        }
        /// <summary>
        /// Prepares the encoding and the skipped-atom list without parsing; every other property
        /// stays unset.
        /// </summary>
        public mp4Header()
        {
            ASCII8Encoding = Encoding.GetEncoding(28591);
            SkippedAtoms = new List<Mp4Header.AtomDefinitions.atom>();
        }
        /// <summary>
        /// Parses from the stream's current position; the stream is not closed here, and
        /// SourceFileName stays null.
        /// </summary>
        public mp4Header(Stream HeaderStream, int idle=30)
        {
            IdleDurationSeconds = idle;
            ProcessStream(HeaderStream);
        }
        /// <summary>
        /// Runs the three stages in order; each failure is rethrown as an Exception naming its
        /// stage, with the cause as InnerException.
        /// </summary>
        private void ProcessStream(Stream stream)
        {

            try
            {
                // Set here as well as in the parameterless constructor, since the parsing
                // constructors do not call that one.
                ASCII8Encoding = Encoding.GetEncoding(28591);
                SkippedAtoms = new List<Mp4Header.AtomDefinitions.atom>();
                bool EndOfFile = false;
                SourceFileLength = stream.Length;

                // Read the mp4 metadata atoms and collect root information.
                while (EndOfFile == false)
                {
                    // The loop ends once the position reaches the stream length; SeekEndOfAtom
                    // jumps to the end when an atom claims more than is there.
                    if (stream.Position < stream.Length)
                    {
                        Mp4Header.AtomDefinitions.atom atom = GetAtom(stream);
                        switch (atom.name)
                        {
                            case "ftyp":
                                this.GetFTYP(stream, atom);
                                break;
                            case "free":
                                this.GetFree(stream, atom);
                                break;
                            // Container atoms set isContainer so SeekEndOfAtom leaves the stream
                            // after their header and the next iteration reads their first child.
                            case "moov":
                                atom.isContainer = true;
                                moov = atom;
                                break;
                            case "mvhd":
                                this.GetMvhd(stream, atom);
                                break;
                            case "iods":
                                this.getIods(stream, atom);
                                break;
                            case "trak":
                                atom.isContainer = true;
                                trak = atom;
                                break;
                            case "tkhd":
                                this.getTkhd(stream, atom);
                                break;
                            case "mdia":
                                atom.isContainer = true;
                                mdia = atom;
                                break;
                            case "mdhd":
                                this.getMdhd(stream, atom);
                                break;
                            case "hdlr":
                                this.getHdlr(stream, atom);
                                break;
                            case "minf":
                                atom.isContainer = true;
                                minf = atom;
                                break;
                            case "vmhd":
                                this.getVmhd(stream, atom);
                                break;
                            case "dinf":
                                atom.isContainer = true;
                                dinf = atom;
                                break;
                            case "dref":
                                atom.isContainer = true;
                                this.getDref(stream, atom);
                                break;
                            case "url ":
                                this.getUrl(stream, atom);
                                break;
                            case "stbl":
                                atom.isContainer = true;
                                stbl = atom;
                                break;
                            case "stsd":
                                atom.isContainer = true;
                                this.getStsd(stream, atom);
                                break;
                            case "avc1":
                                atom.isContainer = true;
                                this.getAvc1(stream, atom);
                                break;
                            case "avcC":
                                this.getAvcC(stream, atom);
                                break;
                            case "stts":
                                this.getStts(stream, atom);
                                break;
                            case "stss":
                                this.getStss(stream, atom);
                                break;
                            case "stsc":
                                this.getStsc(stream, atom);
                                break;
                            case "stsz":
                                this.getStsz(stream, atom);
                                break;
                            default:
                                // Any atom not listed here, including media data, is recorded and
                                // then skipped whole by SeekEndOfAtom.
                                SkippedAtoms.Add(atom);
                                break;
                        }
                        SeekEndOfAtom(stream, atom);
                    }
                    else
                    {
                        EndOfFile = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse mp4 header", ex);
            }

            try
            {
                // Populate the recording summary and frame summary objects.
                this.GetRecordingSummary();
            }
            catch(Exception ex)
            {
                throw new Exception("Failed to form recording summary", ex);
            }
            try
            {
                // Runs after the summary because GetFrames reads Summary.StartTimeUTC for window
                // offsets.
                this.GetFrames();
            }
            catch(Exception ex)
            {
                throw new Exception("Failed to parse frame summary", ex);
            }
        }
        /// <summary>
        /// Opens the file for reading while letting other processes still read and write it; when a
        /// key is given, the file is read through a SeekableCryptoStream built on it. The file
        /// stream is also released by the using block.
        /// </summary>
        public mp4Header(string filename, byte[] ecbKey = null, int idle=30)
        {
            IdleDurationSeconds = idle;
            SourceFileName = filename;
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Stream stream = null;
                if (ecbKey != null)
                {
                    stream = new SeekableCryptoStream(fileStream, ecbKey);
                }
                else
                {
                    stream = fileStream;
                }
                ProcessStream(stream);
                stream.Close();
                stream.Dispose();
            }
        }

        // This method makes a best effort to populate the Summary properties.
        private void GetRecordingSummary()
        {
            // Requires mvhd, avc1 and stts to have been parsed; a missing one raises an exception
            // that ProcessStream wraps. FrameCount sums the stts run counts as long, so runs of
            // 100 and 1 give 101.
            Summary = new RecordingSummary
            {
                FileName = this.SourceFileName,
                FileLength = this.SourceFileLength,
                // The creation time is actually the end time.
                EndTimeUTC = this.GetDateTime(mvhd.CreationTime),
                DurationSeconds = (float)mvhd.Duration / (float)mvhd.TimeScale,
                HorizontalResolution = avc1.Width,
                VerticalResolution = avc1.Height,
                FrameCount = stts.SampleCounts.Sum(c => (long)c)
            };
            // Duration 90000 at TimeScale 1000 puts the start 90 seconds before the creation time.
            Summary.calculateStartTime();
        }
        private void GetFrames()
        {
            Frames = new List<FrameSummary>();
            // The frame count comes from stts; stsz must hold at least this many sizes, since each
            // frame indexes SampleSizes.
            long nFrames = this.stts.SampleCounts.Sum(c => (long)c);
            // Sample deltas are in the media's timescale, which may differ from the movie's.
            uint mediaTimeScale = mdhd != null ? mdhd.TimeScale : mvhd.TimeScale;

            // The creation time is the end time of the recording, so step back by its duration to find the start.
            DateTime creationTime = GetDateTime(mvhd.CreationTime);
            float duration = (float)mvhd.Duration / (float)mvhd.TimeScale;
            creationTime = creationTime.AddSeconds(-duration);
            
            // The MP4 container holds no activity status, so a long frame duration is interpreted as an idle window.
            this.Activity = new List<ActivityWindow>();
            // Opens the first window as Active at the recording start, with a zero StartTime
            // offset.
            Activity.Add(new ActivityWindow
            {
                StartTimeUTC = creationTime,
                Status = ActivityStatus.Active,
                BestEffortTimeStampTime = 0,
                StartTime = creationTime.Subtract(creationTime)
            });
            // Running start of the current frame, in media timescale ticks.
            long timeStamp = 0;

            // Each sample of each stts entry (a run of samples sharing one delta) is converted to a frame description.
            int entry = 0;
            // entry indexes the current stts run, and entrySamples counts the frames already taken
            // from it.
            uint entrySamples = 0;
            for (int count = 0; count < nFrames; count++)
            {
                FrameSummary FrameSummary = new FrameSummary();
                FrameSummary.FrameStartTimeUTC = creationTime;
                // Advances to the next run once the current one is used up; a run with a zero
                // count is passed over at once. Example: counts {2, 1} give frames 0 and 1 from
                // run 0, and frame 2 moves on to run 1.
                while (entrySamples == this.stts.SampleCounts[entry])
                {
                    entry++;
                    entrySamples = 0;
                }
                entrySamples++;
                uint delta = this.stts.SampleDeltas[entry];
                float deltaSeconds = (float)delta / (float)mediaTimeScale;
                // The frame ends one delta after it starts; creationTime then advances by the same
                // amount and serves as the start of the next frame.
                FrameSummary.FrameEndTimeUTC = creationTime.AddSeconds(deltaSeconds);
                FrameSummary.FrameDurationTimeSpan = FrameSummary.FrameEndTimeUTC.Subtract(FrameSummary.FrameStartTimeUTC);
                FrameSummary.FrameSize = stsz.SampleSizes[count];
                FrameSummary.BestEffortTimeStamp = timeStamp;
                // Uses the tick count before this frame's delta is added, so the value marks the
                // frame's start: at timescale 15360, 15360 ticks give 1.0 second.
                FrameSummary.BestEffortTimeStampTime = timeStamp / (float)mediaTimeScale;
                creationTime = creationTime.AddSeconds(deltaSeconds);
                timeStamp += (long)delta;
                Frames.Add(FrameSummary);

                // Based on the frame timings, calculate activity or idle windows.
                ActivityWindow activity = Activity.LastOrDefault();
                if (activity != null)
                {
                    // Every frame is first counted in the newest window, including a long frame
                    // that is about to close it.
                    activity.FrameCount++;
                    // Example with IdleDurationSeconds 30: frames of 1, 1 and 40 seconds end the
                    // Active window at 2 s, add an Idle window from 2 to 42 s, then open an empty
                    // Active window at 42 s.
                    if (FrameSummary.FrameDurationTimeSpan.TotalSeconds > this.IdleDurationSeconds)
                    {
                        activity.EndTimeUTC = FrameSummary.FrameStartTimeUTC;
                        activity.Duration = activity.EndTimeUTC.Subtract(activity.StartTimeUTC);
                        activity.EndBestEffortTimeStampTime = FrameSummary.BestEffortTimeStampTime;

                        // An active window holding only this long frame is dropped; a preceding idle window is extended instead.
                        bool alreadyMerged = false;
                        // A count of 1 means the long frame is the window's only frame: either the
                        // very first frame or the first after an idle frame. Removing the window
                        // and extending the previous Idle one turns two 40-second frames in a row
                        // into one 80-second idle window.
                        if (activity.FrameCount <= 1 && activity.Status == ActivityStatus.Active)
                        {
                            Activity.Remove(activity);
                            activity = Activity.LastOrDefault();
                            if ( (activity != null) && (activity.Status == ActivityStatus.Idle) )
                            {
                                // Extends the idle window to this frame's end on both the media
                                // timeline and the UTC clock.
                                activity.EndBestEffortTimeStampTime = FrameSummary.BestEffortTimeStampTime + deltaSeconds;
                                activity.EndTimeUTC = FrameSummary.FrameEndTimeUTC;
                                activity.EndTime = FrameSummary.FrameEndTimeUTC.Subtract(this.Summary.StartTimeUTC);
                                activity.Duration = activity.Duration + FrameSummary.FrameDurationTimeSpan;
                                alreadyMerged = true;
                            }
                            else
                            {
                                // No idle window to merge with, so a new Idle window is added below.
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("Frame {0}: Activity list is empty after clock-tick removal (recording started with a long idle frame). A new Idle window will be added.", count + 1);
                                }
                            }
                        }
                        // Adds an Idle window spanning just this long frame.
                        if (!alreadyMerged)
                        {
                            Activity.Add(new ActivityWindow
                            {
                                BestEffortTimeStampTime = FrameSummary.BestEffortTimeStampTime,
                                Status = ActivityStatus.Idle,
                                Duration = FrameSummary.FrameDurationTimeSpan,
                                EndBestEffortTimeStampTime = FrameSummary.BestEffortTimeStampTime + deltaSeconds,
                                EndTimeUTC = FrameSummary.FrameEndTimeUTC,
                                StartTimeUTC = FrameSummary.FrameStartTimeUTC,
                                StartTime = FrameSummary.FrameStartTimeUTC.Subtract(this.Summary.StartTimeUTC),
                                EndTime = FrameSummary.FrameEndTimeUTC.Subtract(this.Summary.StartTimeUTC),
                            });
                        }
                        // The new Active window starts where the newest window ends, with
                        // FrameCount 0 and EndBestEffortTimeStampTime still 0; the fallback values
                        // apply only when the list is empty.
                        activity = Activity.LastOrDefault();
                        Activity.Add(new ActivityWindow
                        {
                            BestEffortTimeStampTime = activity != null ? activity.EndBestEffortTimeStampTime : FrameSummary.BestEffortTimeStampTime + deltaSeconds,
                            Status = ActivityStatus.Active,
                            StartTimeUTC = activity != null ? activity.EndTimeUTC : FrameSummary.FrameEndTimeUTC,
                            FrameCount = 0,
                            StartTime = (activity != null ? activity.EndTimeUTC : FrameSummary.FrameEndTimeUTC).Subtract(this.Summary.StartTimeUTC)
                        });
                    }
                    else
                    {
                        // A normal frame stretches the window to its end.
                        // EndBestEffortTimeStampTime adds only the deltas since the window opened,
                        // so for an Active window opened after an idle frame it holds seconds
                        // within the window until the window is closed or finished below.
                        activity.EndTimeUTC = FrameSummary.FrameEndTimeUTC;
                        activity.EndBestEffortTimeStampTime = activity.EndBestEffortTimeStampTime + deltaSeconds;
                        activity.Duration = activity.EndTimeUTC.Subtract(activity.StartTimeUTC);
                        activity.EndTime = activity.EndTimeUTC.Subtract(this.Summary.StartTimeUTC);
                    }
                }
            }
            ActivityWindow lastActivity = Activity.LastOrDefault();
            // We can potentially finish the recording with zero frames in a last active window. Drop this.
            if ((lastActivity.Status == ActivityStatus.Active) && (lastActivity.FrameCount == 0))
            {
                Activity.Remove(lastActivity);
            }
            else
            {
                // Otherwise the final window's duration is set from its UTC ends, and its start is
                // added to EndBestEffortTimeStampTime; an Active window that started at 10 s and
                // gathered 5 s of frames ends at 15 s.
                lastActivity.Duration = lastActivity.EndTimeUTC.Subtract(lastActivity.StartTimeUTC);
                lastActivity.EndBestEffortTimeStampTime = lastActivity.BestEffortTimeStampTime + lastActivity.EndBestEffortTimeStampTime;
            }
        }
    }
}
