using System;
using System.IO;
using System.Text;

namespace dotNET_ECRLIB
{
    // Byte-buffer helpers that ECRLIB and Comms use as fn.
    public class FuncLib
    {
        public bool checkNum(string s, int len)
        {
            // Non-ASCII characters encode as '?', which fails the digit test; len counts bytes,
            // which match characters only while the text is ASCII.
            return checkNum(Encoding.ASCII.GetBytes(s), len);
        }

        public bool checkNum(byte[] b, int len)
        {
            // Null, a non-positive len, or len past the array's end gives false, so an empty field
            // is never numeric; "0012" with len 4 is true, and "12a" with len 3 is false.
            if (b == null || len <= 0 || len > b.Length) return false;
            for (int i = 0; i < len; i++)
            {
                if (b[i] < '0' || b[i] > '9') return false;
            }
            return true;
        }

        public bool checkHex(byte[] b, int len)
        {
            if (b == null || len <= 0 || len > b.Length) return false;
            for (int i = 0; i < len; i++)
            {
                // Accepts 0-9, a-f and A-F.
                if (Uri.IsHexDigit((char)b[i]) == false) return false;
            }
            return true;
        }

        public void ClrIt(byte[] b, int off, int len)
        {
            Array.Clear(b, off, len);
        }

        public void ChrIt(byte[] b, char c, int off, int len)
        {
            for (int i = off; i < off + len; i++) b[i] = (byte)c;
        }

        // Copies len bytes, or fewer where the source holds fewer.
        public void MoveIt(byte[] dst, byte[] src, int dstOff, int srcOff, int len)
        {
            // Only the source side is bounded, not dst: a 5-byte source with srcOff 2 and len 10
            // copies 3 bytes.
            len = Math.Min(len, src.Length - srcOff);
            if (len > 0) Array.Copy(src, srcOff, dst, dstOff, len);
        }

        public void MoveIt(byte[] dst, string src, int dstOff, int srcOff, int len)
        {
            // Latin-1 turns each character up to U+00FF into one byte, so offsets and lengths
            // count characters; other characters become '?'.
            MoveIt(dst, Encoding.Latin1.GetBytes(src), dstOff, srcOff, len);
        }

        // 0 when equal
        public int CmpBuf(byte[] a, byte[] b, int aOff, int bOff, int len)
        {
            // A range that runs past either array counts as unequal instead of throwing; the
            // result is only ever 0 or 1.
            if (aOff + len > a.Length || bOff + len > b.Length) return 1;
            for (int i = 0; i < len; i++)
            {
                if (a[aOff + i] != b[bOff + i]) return 1;
            }
            return 0;
        }

        // XOR of buf[from..to], both included
        public byte CalcLRC(byte[] buf, int from, int to)
        {
            byte lrc = 0;
            // Example: 0x50 and 0x55 give 0x05. The terminal's frames take it over the bytes after
            // STX through ETX.
            for (int i = from; i <= to; i++) lrc ^= buf[i];
            return lrc;
        }

        // Length up to the first NUL, at most max
        public int StrLn(byte[] b, int off, int max)
        {
            int n = 0;
            while (n < max && off + n < b.Length && b[off + n] != 0) n++;
            return n;
        }

        // 1 when every byte is printable ASCII
        public int CheckAscii(byte[] b, int off, int len)
        {
            for (int i = off; i < off + len; i++)
            {
                // Printable means 0x20 through 0x7E; an empty range gives 1.
                if (b[i] < 0x20 || b[i] > 0x7E) return 0;
            }
            return 1;
        }

        public void PadLeftZeroes(byte[] src, int size, out byte[] dst)
        {
            // One byte longer than size, and that last byte stays 0 as the terminator. Example:
            // "42\0" with size 6 gives "000042\0"; a source of size bytes or more keeps only its
            // first size bytes.
            dst = new byte[size + 1];
            int len = StrLn(src, 0, size);
            ChrIt(dst, '0', 0, size - len);
            MoveIt(dst, src, size - len, 0, len);
        }

        // 1 when the file was read; bytes holds its first n bytes, zero-filled past its end
        public int GetBytesFromFile(out byte[] bytes, string name, int n)
        {
            bytes = new byte[n];
            // A missing file and an empty file both give 0 with an all-zero buffer; a longer file
            // is cut to n bytes.
            if (!File.Exists(name)) return 0;
            byte[] data = File.ReadAllBytes(name);
            MoveIt(bytes, data, 0, 0, n);
            return data.Length > 0 ? 1 : 0;
        }

        public string HexToAscString2(byte[] b, int len)
        {
            // Upper-case hex, two characters per byte.
            return Convert.ToHexString(b, 0, len);
        }

        public string ByteArrToString_utf(byte[] b, int off, int len)
        {
            return Encoding.UTF8.GetString(b, off, len);
        }
    }
}
