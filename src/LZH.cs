using System;
using System.Collections.Generic;
using System.IO;

namespace AYPlayer
{
    /// <summary>
    /// LHA level-0 header, as it stands before the packed data of a YM file.
    /// </summary>
    struct LZH_Header
    {
        public byte HSize, ChkSum, FileNameLen, Level;
        public byte[] Method;
        public uint CompSize, UCompSize, Dos_DT;
        public ushort Attr;
    }

    /// <summary>
    /// LHA -lh5- packing: 8 KB window, blocks of static Huffman codes, bits highest first.
    /// </summary>
    class LZH
    {
        // Canonical Huffman code: codes per length (0 to 16) and the symbols by code
        class Table
        {
            public int[] count = new int[17];
            public int[] symbol;
        }

        byte[] src;
        long bitPos, bitEnd;
        List<byte> packed;
        int bitBuf, bitCount;

        // Unpacks srcLen bytes of src from srcOffset into the first dstLen bytes of dst; false when
        // the data is cut short or invalid
        public bool LzUnpack(ref byte[] src, int srcOffset, int srcLen, ref byte[] dst, int dstLen)
        {
            this.src = src;
            bitPos = 8L * srcOffset;
            bitEnd = 8L * Math.Min(src.Length, (long)srcOffset + srcLen);
            try
            {
                Table c = null, p = null;
                int blockSize = 0;
                int pos = 0;
                while (pos < dstLen)
                {
                    if (blockSize == 0)
                    {
                        blockSize = GetBits(16);
                        c = ReadCLen(ReadPtLen(19, 5, 3));
                        p = ReadPtLen(14, 4, -1);
                    }
                    blockSize--;
                    int code = Decode(c);
                    if (code < 256)
                    {
                        dst[pos++] = (byte)code;
                        continue;
                    }
                    // 256 and up are matches of 3 bytes and more
                    int len = code - 253;
                    int dist = Decode(p);
                    if (dist > 0)
                        dist = (1 << (dist - 1)) + GetBits(dist - 1);
                    int from = pos - dist - 1;
                    if (from < 0)
                        return false;
                    while (len-- > 0 && pos < dstLen)
                        dst[pos++] = dst[from++];
                }
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }

        // The plainest -lh5- stream: every byte a literal of 8 bits, code b for byte b
        public byte[] LzPack(byte[] data)
        {
            packed = new List<byte>();
            bitBuf = bitCount = 0;
            for (int start = 0; start < data.Length; start += 65535)
            {
                int size = Math.Min(65535, data.Length - start);
                PutBits(16, size);
                // T table: one code of no bits, standing for length 8
                PutBits(5, 0);
                PutBits(5, 10);
                // C table: 256 lengths, each the T code for 8
                PutBits(9, 256);
                // P table: one code of no bits
                PutBits(4, 0);
                PutBits(4, 0);
                for (int i = 0; i < size; i++)
                    PutBits(8, data[start + i]);
            }
            if (bitCount > 0)
                packed.Add((byte)(bitBuf << (8 - bitCount)));
            return packed.ToArray();
        }

        void PutBits(int n, int value)
        {
            for (int i = n - 1; i >= 0; i--)
            {
                bitBuf = (bitBuf << 1) | ((value >> i) & 1);
                if (++bitCount == 8)
                {
                    packed.Add((byte)bitBuf);
                    bitBuf = bitCount = 0;
                }
            }
        }

        int GetBits(int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++)
            {
                if (bitPos >= bitEnd)
                    throw new InvalidDataException();
                v = (v << 1) | ((src[bitPos >> 3] >> (7 - (int)(bitPos & 7))) & 1);
                bitPos++;
            }
            return v;
        }

        int Decode(Table t)
        {
            int code = 0, first = 0, index = 0;
            for (int len = 0; len <= 16; len++)
            {
                // a table of one symbol has it at length 0, read with no bits
                code |= GetBits(len == 0 ? 0 : 1);
                if (code - first < t.count[len])
                    return t.symbol[index + code - first];
                index += t.count[len];
                first = (first + t.count[len]) << 1;
                code <<= 1;
            }
            throw new InvalidDataException();
        }

        Table MakeTable(int[] lens)
        {
            Table t = new Table();
            List<int> symbols = new List<int>();
            for (int len = 1; len <= 16; len++)
                for (int s = 0; s < lens.Length; s++)
                    if (lens[s] == len)
                    {
                        t.count[len]++;
                        symbols.Add(s);
                    }
            t.symbol = symbols.ToArray();
            return t;
        }

        Table OneSymbol(int symbol)
        {
            Table t = new Table();
            t.count[0] = 1;
            t.symbol = new int[] { symbol };
            return t;
        }

        // Code lengths of the T and P tables; after the special-th length, 2 bits count zeros
        Table ReadPtLen(int nn, int nbit, int special)
        {
            int n = GetBits(nbit);
            if (n == 0)
                return OneSymbol(GetBits(nbit));
            int[] lens = new int[nn];
            int i = 0;
            while (i < n)
            {
                int c = GetBits(3);
                if (c == 7)
                    while (GetBits(1) == 1)
                        c++;
                lens[i++] = c;
                if (i == special)
                {
                    c = GetBits(2);
                    while (c-- > 0)
                        lens[i++] = 0;
                }
            }
            return MakeTable(lens);
        }

        // Code lengths of the C table, coded with the T table; T codes 0 to 2 stand for runs of zeros
        Table ReadCLen(Table t)
        {
            int n = GetBits(9);
            if (n == 0)
                return OneSymbol(GetBits(9));
            int[] lens = new int[510];
            int i = 0;
            while (i < n)
            {
                int c = Decode(t);
                if (c <= 2)
                {
                    c = c == 0 ? 1 : c == 1 ? GetBits(4) + 3 : GetBits(9) + 20;
                    while (c-- > 0)
                        lens[i++] = 0;
                }
                else
                    lens[i++] = c - 2;
            }
            return MakeTable(lens);
        }
    }
}
