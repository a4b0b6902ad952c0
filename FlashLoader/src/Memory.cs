using System.Collections.Generic;

namespace Memory
{
    /// <summary>
    /// Sparse byte image of a program, one byte per address.
    /// </summary>
    public class Memory
    {
        private SortedDictionary<int, byte> bytes = new SortedDictionary<int, byte>();

        internal byte this[int address]
        {
            set
            {
                bytes[address] = value;
            }
        }

        internal ICollection<KeyValuePair<int, byte>> Bytes
        {
            get
            {
                return bytes;
            }
        }

        /// <summary>
        /// Drops the addresses from..to, both ends included.
        /// </summary>
        public void ExcludeRange(int from, int to)
        {
            for (int address = from; address <= to; address++)
            {
                bytes.Remove(address);
            }
        }
    }

    /// <summary>
    /// Bytes at consecutive addresses, starting at Offset.
    /// </summary>
    public class Block
    {
        private int offset;
        private byte[] data;

        public Block(int offset, byte[] data)
        {
            this.offset = offset;
            this.data = data;
        }

        public int Offset
        {
            get
            {
                return offset;
            }
        }

        public byte[] Read()
        {
            return data;
        }
    }

    /// <summary>
    /// Reads a Memory in address order, block by block.
    /// </summary>
    public class MemoryReader
    {
        private KeyValuePair<int, byte>[] bytes;
        private int position;

        public MemoryReader(Memory memory)
        {
            this.bytes = new KeyValuePair<int, byte>[memory.Bytes.Count];
            memory.Bytes.CopyTo(this.bytes, 0);
            this.position = 0;
        }

        /// <summary>
        /// Returns the next block of at most max bytes; a gap in the addresses ends a block. Null
        /// when all is read.
        /// </summary>
        public Block Read(int max)
        {
            if (position >= bytes.Length)
                return null;

            int start = bytes[position].Key;
            List<byte> data = new List<byte>();
            while (position < bytes.Length && data.Count < max
                   && bytes[position].Key == start + data.Count)
            {
                data.Add(bytes[position].Value);
                position++;
            }
            return new Block(start, data.ToArray());
        }
    }
}
