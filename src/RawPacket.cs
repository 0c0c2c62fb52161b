/*
 * Builds and parses packets made of typed properties. Add appends properties, and Data writes them
 * all, in order, into a new byte array on each call; the byte-array constructor reads them back,
 * and GetType finds one by its type. A Property stores a value's bytes and reads them back as an
 * int or a UTF-8 string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Roundabout
{
    /// <summary>
    /// A packet of typed properties. Each property is written as its type (int), the length of its
    /// value (int) and the value's bytes.
    /// </summary>
    class RawPacket
    {
        public class Property
        {
            internal int mType;
            private byte[] mData;

            public Property(int aType, int aValue) : this(aType, BitConverter.GetBytes(aValue))
            {
            }

            public Property(int aType, long aValue) : this(aType, BitConverter.GetBytes(aValue))
            {
            }

            public Property(int aType, string aValue) : this(aType, Encoding.UTF8.GetBytes(aValue))
            {
            }

            /// <summary>
            /// Copies the slice, so the property does not share the source array; the private
            /// constructor keeps the array it is given.
            /// </summary>
            public Property(int aType, byte[] aData, int aOffset, int aLength)
            {
                mType = aType;
                mData = new byte[aLength];
                Array.Copy(aData, aOffset, mData, 0, aLength);
            }

            private Property(int aType, byte[] aData)
            {
                mType = aType;
                mData = aData;
            }

            public int ValueInt
            {
                // Reads the first four bytes of the value in the machine's byte order.
                get { return BitConverter.ToInt32(mData, 0); }
            }

            public string ValueString
            {
                get { return Encoding.UTF8.GetString(mData); }
            }

            public byte[] Data
            {
                get { return mData; }
            }

            public int DataLength
            {
                get { return mData.Length; }
            }
        }

        private List<Property> mProperties = new List<Property>();

        public RawPacket()
        {
        }

        public RawPacket(byte[] aData)
        {
            int pos = 0;
            // Parsing stops at the first header that does not fit whole, or whose length is
            // negative or runs past the end, and ignores the rest. 12 bytes holding type 0, length
            // 4 and a 4-byte value give one property, while 11 bytes with the same header give
            // none.
            while (pos + 8 <= aData.Length)
            {
                int type = BitConverter.ToInt32(aData, pos);
                int length = BitConverter.ToInt32(aData, pos + 4);
                pos += 8;
                if (length < 0 || length > aData.Length - pos)
                {
                    break;
                }
                mProperties.Add(new Property(type, aData, pos, length));
                pos += length;
            }
        }

        public void Add(Property aProperty)
        {
            mProperties.Add(aProperty);
        }

        /// <summary>
        /// The first property of the given type, or null when the packet has none
        /// </summary>
        public Property GetType(int aType)
        {
            // When a type appears more than once, the property added or parsed first is returned.
            foreach (Property prop in mProperties)
            {
                if (prop.mType == aType)
                {
                    return prop;
                }
            }
            return null;
        }

        public byte[] Data
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                foreach (Property prop in mProperties)
                {
                    writer.Write(prop.mType);
                    writer.Write(prop.DataLength);
                    writer.Write(prop.Data);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
