/*
 * Holds plain data classes for the named boxes of an MP4/QuickTime file, all nested inside
 * AtomDefinitions and all deriving from the base atom record. Most subclasses have a constructor
 * that takes an existing atom and copies its name, size, start and isContainer values, so a caller
 * can first read a generic atom and then turn it into a specific one. Those constructors set only
 * the inherited values and, for two classes, an empty list. Every other field stays at its default
 * (zero, null or empty) until outside code fills it. The only behaviour beyond storage is
 * freeAtom.GetDataString.
 */
using System.Collections.Generic;
using System.Text;

namespace Mp4Header
{
    /// <summary>
    /// Acts only as a container, so every type here is referred to as AtomDefinitions followed by
    /// the nested class name.
    /// </summary>
    public class AtomDefinitions
    {

        // https://developer.apple.com/library/content/documentation/QuickTime/QTFF/QTFFAppenG/QTFFAppenG.html#//apple_ref/doc/uid/TP30000538-TPXREF110


        public class atom
        {
            public string name { get; set; }
            /// <summary>
            /// Being a uint, the size can hold at most a 32-bit value, while start is a long and
            /// can hold offsets past that range.
            /// </summary>
            public uint size { get; set; }
            public long start { get; set; }
            /// <summary>
            /// Nothing in these classes reads this flag; it is only carried across by the copy
            /// constructors.
            /// </summary>
            public bool isContainer { get; set; }
        }

        public class mvhdAtom : atom
        {
            // Movie Header Atom
            public int version { get; set; }
            public byte[] flags { get; set; }
            public uint CreationTime { get; set; }
            public uint ModificationTime { get; set; }
            public uint TimeScale { get; set; }
            public uint Duration { get; set; }
            public uint Rate { get; set; }
            public ushort Volume { get; set; }
            public byte[] Reserved1 { get; set; }
            public byte[] Matrix { get; set; }
            public uint NextTrack { get; set; }

            /// <summary>
            /// Copies the four base values one by one. A new field added to atom must also be
            /// copied here and in every sibling constructor, or it will read as its default on the
            /// specific atom.
            /// </summary>
            public mvhdAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        public class ftypAtom : atom
        {
            /// <summary>
            /// This Size is a separate property from the inherited lower-case size. The copy
            /// constructor sets only size, so Size stays 0 until something assigns it.
            /// </summary>
            public uint Size { get; set; }
            public string MajorBrand { get; set; }
            public uint MinorVersion { get; set; }
            public List<string> CompatibleBrands { get; set; }

            /// <summary>
            /// Unlike the other atom types, ftypAtom can be built with no source atom; name, size
            /// and start then keep their defaults. The list is created here so that brands can be
            /// added straight away.
            /// </summary>
            public ftypAtom()
            {
                CompatibleBrands = new List<string>();
            }

            public ftypAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                // Without this, CompatibleBrands would be null for an ftypAtom built from an atom,
                // and adding to it would throw.
                CompatibleBrands = new List<string>();
                isContainer = a.isContainer;
            }

        }


        public class freeAtom : atom
        {
            /// <summary>
            /// DataLength is a separate long that nothing here links to Data.Length; whoever fills
            /// one must keep the other consistent.
            /// </summary>
            public long DataLength { get; set; }
            public byte[] Data { get; set; }
            //  https://stackoverflow.com/questions/18487923/byte-array-to-string-without-number

            public freeAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

            /// <summary>
            /// Turns the raw payload into text with a fixed code page. The result has no meaning
            /// until Data has been assigned.
            /// </summary>
            public string GetDataString()
            {
                // A null Data makes Encoding.GetString throw ArgumentNullException, so call this
                // only after the payload has been read in.
                return System.Text.Encoding.GetEncoding(28591).GetString(Data);
            }
        }

        public class tkhdAtom : atom
        {
            public int version { get; set; }
            public byte[] flags { get; set; }
            public uint CreationTime { get; set; }
            public uint ModificationTime { get; set; }
            public uint TrackID { get; set; }
            public byte[] Reserved1 { get; set; }
            public uint Duration { get; set; }
            public byte[] Reserved2 { get; set; }
            public ushort Layer { get; set; }
            public ushort AlternativeGroup { get; set; }
            public ushort Volume { get; set; }
            public ushort Reserved3 { get; set; }
            public byte[] Matrix { get; set; }
            public uint Width { get; set; }
            public uint Height { get; set; }

            /// <summary>
            /// The track's values, from TrackID to Width and Height, are all left at zero or null
            /// here and must be set by the code that reads the atom body.
            /// </summary>
            public tkhdAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        public class mdhdAtom : atom
        {
            // Media Header Atom
            public int version { get; set; }
            public byte[] flags { get; set; }
            public uint CreationTime { get; set; }
            public uint ModificationTime { get; set; }
            public uint TimeScale { get; set; }
            public uint Duration { get; set; }
            public ushort Language { get; set; }
            public byte[] Predefined { get; set; }

            /// <summary>
            /// Sets only the inherited values, so TimeScale stays 0 until it is filled. Any later
            /// division of Duration by TimeScale needs that value set first.
            /// </summary>
            public mdhdAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        public class hdlrAtom : atom
        {
            // Handler Component Atom
            public int version { get; set; }
            public byte[] flags { get; set; }
            /// <summary>
            /// The four text properties are independent strings; nothing here fills one from
            /// another.
            /// </summary>
            public string handler { get; set; }
            public string ComponentType { get; set; }
            public string ComponentSubType { get; set; }
            public string ComponentName { get; set; }

            public hdlrAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }
        public class iodsAtom : atom
        {
            // https://wiki.multimedia.cx/index.php/MPEG-4_Audio
            // https://wiki.multimedia.cx/index.php/ISO_14496-1_Systems

            public int version { get; set; }
            public byte[] flags { get; set; }
            /// <summary>
            /// Keeps the body as raw bytes without splitting it into fields, so any reading of its
            /// contents happens outside this class.
            /// </summary>
            public byte[] data { get; set; }

            public iodsAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }
        }

        public class stsdAtom : atom
        {
            // https://mpeg4ip.sourceforge.io/documentation/isomedia_module.html#idm46218997478432
            public int version { get; set; }
            public byte[] flags { get; set; }
            public byte[] data { get; set; }
            /// <summary>
            /// SampleCount sits next to the raw data array and gets no value from it here. Both are
            /// assigned separately.
            /// </summary>
            public uint SampleCount { get; set; }

            public stsdAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }
        }

        public class avcCAtom : atom
        {
            // https://mpeg4ip.sourceforge.io/documentation/isomedia_module.html#idm46218997478432
            public int version { get; set; }
            public byte[] flags { get; set; }
            public byte[] data { get; set; }
            public int ConfigurationVersion { get; set; }
            public int AVCProfileIndication { get; set; }
            public int ProfileCompatibility { get; set; }
            public int AVCLevelIndication { get; set; }
            /// <summary>
            /// The ints from ConfigurationVersion to nbPPSnalus start at 0 after construction. A 0
            /// here can mean either an unread value or a real zero.
            /// </summary>
            public int LengthSizeMinusOne { get; set; }
            public int nbSPSnalus { get; set; }
            public int nbPPSnalus { get; set; }

            public avcCAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }
        }

        public class sttsAtom : atom
        {
            // https://mpeg4ip.sourceforge.io/documentation/isomedia_module.html#idm46218997478432
            public int version { get; set; }
            public byte[] flags { get; set; }
            /// <summary>
            /// Like the other array-backed tables below, the count fields and the arrays are
            /// separate properties. Nothing ties an array's length to EntryCount, so the code that
            /// fills them must keep them in step.
            /// </summary>
            public uint SampleNumbers { get; set; }
            public uint EntryCount { get; set; }
            /// <summary>
            /// Both arrays stay null after construction, so reading them before they are filled
            /// throws NullReferenceException.
            /// </summary>
            public uint[] SampleCounts { get; set; }
            public uint[] SampleDeltas { get; set; }

            public sttsAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        public class stssAtom : atom
        {
            // https://mpeg4ip.sourceforge.io/documentation/isomedia_module.html#idm46218997478432
            public int version { get; set; }
            public byte[] flags { get; set; }
            public uint EntryCount { get; set; }
            /// <summary>
            /// Stays null until filled. An atom with EntryCount 0 may still leave this null rather
            /// than empty.
            /// </summary>
            public uint[] SampleNumbers { get; set; }

            public stssAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        public class stscAtom : atom
        {
            // https://mpeg4ip.sourceforge.io/documentation/isomedia_module.html#idm46218997478432
            public int version { get; set; }
            public byte[] flags { get; set; }

            public uint EntryCount { get; set; }
            /// <summary>
            /// FirstChunk, SamplesPerChunk and SampleDescriptionIndex are three separate arrays
            /// that the constructor leaves null.
            /// </summary>
            public uint[] FirstChunk { get; set; }
            public uint[] SamplesPerChunk { get; set; }
            public uint[] SampleDescriptionIndex { get; set; }

            public stscAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        public class stszAtom : atom
        {
            // https://mpeg4ip.sourceforge.io/documentation/isomedia_module.html#idm46218997478432
            public int version { get; set; }
            public byte[] flags { get; set; }

            public uint SampleSize { get; set; }
            public uint SampleCount { get; set; }
            /// <summary>
            /// Stays null after construction, just like SampleSize and SampleCount stay 0, until
            /// the body is read.
            /// </summary>
            public uint[] SampleSizes { get; set; }

            public stszAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }

        }

        /// <summary>
        /// Has no version or flags properties, unlike most sibling types, so callers cannot treat
        /// every atom subclass as having them.
        /// </summary>
        public class avc1Atom : atom
        {
            public ushort DataRefIndex { get; set; }
            public ushort Width { get; set; }
            public ushort Height { get; set; }
            public uint hResolution { get; set; }
            public uint vResolution { get; set; }
            public ushort FrameCount { get; set; }
            /// <summary>
            /// A plain string with no length or encoding rule applied here.
            /// </summary>
            public string CompressorName { get; set; }
            public ushort Depth { get; set; }

            public avc1Atom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }
        }

        public class vmhdAtom : atom
        {
            public int version { get; set; }
            public byte[] flags { get; set; }
            public ushort GraphicsMode { get; set; }
            /// <summary>
            /// Created empty by the constructor, so colour values are added with Add rather than
            /// assigned by index.
            /// </summary>
            public List<ushort> OpColor { get; set; } // rgb

            public vmhdAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                OpColor = new List<ushort>();
                isContainer = a.isContainer;
            }
        }
        public class drefAtom : atom
        {
            public int version { get; set; }
            public byte[] flags { get; set; }

            /// <summary>
            /// Copies only the base values. The version and flags stay at 0 and null.
            /// </summary>
            public drefAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }
        }
        public class urlAtom : atom
        {
            public int version { get; set; }
            public byte[] flags { get; set; }

            /// <summary>
            /// Follows the same copy pattern as drefAtom, with no fields of its own beyond version
            /// and flags.
            /// </summary>
            public urlAtom(atom a)
            {
                size = a.size;
                name = a.name;
                start = a.start;
                isContainer = a.isContainer;
            }
        }
    }
}
