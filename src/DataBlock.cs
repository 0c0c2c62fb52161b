using System;
using System.Collections.Generic;
using System.IO;

namespace Roundabout
{
    /// <summary>
    /// Frames one message for a stream or a datagram: the block's number (int), the length of the
    /// data (int), then the data.
    /// </summary>
    class DataBlock
    {
        public const int HeaderSize = 8;
        private int mNumber;
        private MemoryStream mData = new MemoryStream();

        public DataBlock(int aNumber)
        {
            mNumber = aNumber;
        }

        public void AddData(byte[] aData)
        {
            mData.Write(aData, 0, aData.Length);
        }

        public byte[] Encode()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(mNumber);
            writer.Write((int)mData.Length);
            writer.Write(mData.ToArray());
            writer.Flush();
            return stream.ToArray();
        }
    }

    class DataBlockBufferItem
    {
        public byte[] Data;
    }

    /// <summary>
    /// Collects received bytes and gives back the whole blocks among them; a block may arrive in
    /// pieces, and its rest is kept until it is complete.
    /// </summary>
    class DataBlockBuffer
    {
        private List<byte> mBuffer = new List<byte>();

        /// <summary>
        /// True when no bytes are kept, not even the start of a block
        /// </summary>
        public bool IsEmpty { get { return mBuffer.Count == 0; } }

        public void AddData(byte[] aData, int aLength)
        {
            for (int i = 0; i < aLength; ++i)
            {
                mBuffer.Add(aData[i]);
            }
        }

        /// <summary>
        /// The whole blocks received so far, or null when there is none
        /// </summary>
        public List<DataBlockBufferItem> ReadBlocks()
        {
            List<DataBlockBufferItem> ret = null;
            int pos = 0;
            while (mBuffer.Count - pos >= DataBlock.HeaderSize)
            {
                int length = BitConverter.ToInt32(mBuffer.GetRange(pos + 4, 4).ToArray(), 0);
                if (mBuffer.Count - pos - DataBlock.HeaderSize < length)
                {
                    break;
                }
                DataBlockBufferItem item = new DataBlockBufferItem();
                item.Data = mBuffer.GetRange(pos + DataBlock.HeaderSize, length).ToArray();
                if (ret == null)
                {
                    ret = new List<DataBlockBufferItem>();
                }
                ret.Add(item);
                pos += DataBlock.HeaderSize + length;
            }
            mBuffer.RemoveRange(0, pos);
            return ret;
        }
    }
}
