/*
 * Calls the DllNative request builder and response extractor directly and exercises FuncLib
 * helpers, pinning frame layout, LRC coverage and return codes. Build fills every field except the
 * four it validates with fixed values, so each failing call differs from the good one in a single
 * field and its code names that field. Response builds a terminal-style frame with a good or bad
 * LRC. Extract feeds that frame back with a matching or mismatched echo.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using dotNET_ECRLIB;
using Xunit;

namespace Tests
{
    // DllNative's checks, frame and echo verification, and the FuncLib rules the jobs rest on.
    public class RulesTests
    {
        [DllImport("DllNative.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int BuildReqMsg(byte[] Txn, byte[] Msg, byte[] Rcpt, byte[] S1, byte[] A1, byte[] A2, byte[] A3, byte[] A4, byte[] A5, int log, byte[] arr, int ecrConst, byte[] CustomData, int CustomDataLn);

        [DllImport("DllNative.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ExtractResponse(byte[] InBuf, int inLen, byte[] outBfr, int ecrType, byte[] ECR_No, byte[] ECR_Recpt_No, byte[] Trans_Amt, int verifyEcrNo, byte[] Msg_ID, int log);

        private static readonly FuncLib fn = new FuncLib();

        private static int Build(string msgId, string ecrNo, string receiptNo, string amount, byte[] arr)
        {
            return BuildReqMsg(Stand.A(msgId), Stand.Z(ecrNo), Stand.Z(receiptNo), Stand.Z(amount), Stand.Z("E"), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), 1, arr, 33057, Stand.A("0110010212"), 10);
        }

        [Fact]
        public void BuildReqMsgFramesTheRequestAndRefusesBadInputs()
        {
            byte[] arr = new byte[4096];
            int len = Build("PUR", "001", "0000000042", "000000001000", arr);

            string body = "PUR;001;0000000042;000000001000;E;;;;;33057;0110010212";
            // The frame is three bytes longer than the body: STX at index 0, then ETX, then the
            // LRC. CalcLRC covers index 1 through index len-2, which is the ETX, inclusive.
            Assert.Equal(body.Length + 3, len);
            Assert.Equal("\x02" + body + "\x03", Encoding.ASCII.GetString(arr, 0, len - 1));
            Assert.Equal(fn.CalcLRC(arr, 1, len - 2), arr[len - 1]);

            // Codes 0x1001 to 0x1004 follow the message id, ECR number, receipt number and amount
            // checks. Each is tripped by one wrong character in that field only.
            Assert.Equal(0x1001, Build("P1R", "001", "0000000042", "000000001000", arr));
            Assert.Equal(0x1002, Build("PUR", "0x1", "0000000042", "000000001000", arr));
            Assert.Equal(0x1003, Build("PUR", "001", "00000 0042", "000000001000", arr));
            Assert.Equal(0x1004, Build("PUR", "001", "0000000042", "00000000100a", arr));
        }

        private static byte[] Response(string text, bool goodLrc)
        {
            byte[] body = Encoding.UTF8.GetBytes("RSP;" + text);
            byte[] frame = new byte[body.Length + 5];
            frame[0] = 0x02;
            // The two-byte big-endian body length is counted in UTF-8 bytes, so each Arabic letter
            // counts twice.
            frame[1] = (byte)(body.Length >> 8);
            frame[2] = (byte)body.Length;
            body.CopyTo(frame, 3);
            frame[frame.Length - 2] = 0x03;
            // XOR with 1 flips the low bit, giving a frame whose LRC cannot match.
            frame[frame.Length - 1] = (byte)(fn.CalcLRC(frame, 1, frame.Length - 2) ^ (goodLrc ? 0 : 1));
            return frame;
        }

        [Fact]
        public void ExtractResponseChecksTheFrameAndTheEcho()
        {
            string text = "PUR;001;0000000042;000000001000;000;شركة";
            byte[] good = Response(text, true);
            byte[] outBfr = new byte[20000];
            int Extract(byte[] frame, string receiptNo, int verify) =>
                ExtractResponse(frame, frame.Length, outBfr, 7, Stand.Z("001"), Stand.Z(receiptNo), Stand.Z("000000001000"), verify, Stand.A("PUR"), 1);

            int n = Extract(good, "0000000042", 1);
            // The 36 ASCII bytes plus 4 two-byte Arabic letters make 44, so n is 46. outBfr gets
            // the text without the RSP prefix.
            Assert.Equal(Encoding.UTF8.GetByteCount(text) + 2, n);
            Assert.Equal(text, Stand.Text(outBfr));

            // A receipt number that differs from the echo gives 2 when verification is on, and the
            // full result when verifyEcrNo is 0.
            Assert.Equal(2, Extract(good, "0000000041", 1));
            Assert.Equal(n, Extract(good, "0000000041", 0));
            Assert.Equal(0, Extract(Response(text, false), "0000000042", 1));
        }

        [Fact]
        public void FuncLibMovesNoMoreThanTheSourceHoldsAndPadsNumbers()
        {
            byte[] dst = { 9, 9, 9, 9, 9, 9, 9, 9 };
            // The length is 8 but the source has only three characters, so the remaining five
            // bytes keep their 9s.
            fn.MoveIt(dst, "\x02\x03\x0D", 0, 0, 8);
            Assert.Equal(new byte[] { 2, 3, 13, 9, 9, 9, 9, 9 }, dst);

            // The end offset is inclusive: 0 to 2 covers three bytes.
            Assert.Equal(2 ^ 3 ^ 13, fn.CalcLRC(dst, 0, 2));
            // Counting stops at the first zero byte, so the 67 after it is not counted.
            Assert.Equal(2, fn.StrLn(new byte[] { 65, 66, 0, 67 }, 0, 50));
            // Offset 1 skips the x. The shorter RE gives a nonzero result when compared over three
            // bytes.
            Assert.Equal(0, fn.CmpBuf(Stand.A("xRES"), Stand.A("RES"), 1, 0, 3));
            Assert.NotEqual(0, fn.CmpBuf(Stand.A("RE"), Stand.A("RES"), 0, 0, 3));

            fn.PadLeftZeroes(Stand.Z("42"), 10, out byte[] padded);
            Assert.Equal("0000000042", Encoding.ASCII.GetString(padded, 0, 10));

            Assert.False(fn.checkNum("12.3", 4));
            Assert.True(fn.checkHex(Stand.A("00aF"), 4));
            // Expected to be 0 because 0xD8 is outside ASCII.
            Assert.Equal(0, fn.CheckAscii(new byte[] { 65, 0xD8 }, 0, 2));
        }

        [Fact]
        public void ConfigFileGivesItsFirstBytesOnlyWhenItExists()
        {
            string name = Path.GetTempFileName();
            File.WriteAllText(name, "9");
            // A one-byte file fills the first byte and leaves the other two zero. After the file
            // is deleted, the same call returns 0.
            Assert.Equal(1, fn.GetBytesFromFile(out byte[] bytes, name, 3));
            Assert.Equal(new byte[] { (byte)'9', 0, 0 }, bytes);
            File.Delete(name);
            Assert.Equal(0, fn.GetBytesFromFile(out bytes, name, 3));
        }
    }
}
