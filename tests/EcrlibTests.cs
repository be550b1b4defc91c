using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using dotNET_ECRLIB;
using StandInTerminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One stand-in terminal for all tests, on ECRLIB's ECR port.
    public static class Stand
    {
        /// <summary>
        /// A static readonly field, set when Stand is first used, so the terminal starts when the
        /// first test instance reads Stand.Terminal in its field initializer.
        /// </summary>
        public static readonly Terminal Terminal = Start();

        private static Terminal Start()
        {
            Terminal terminal = new Terminal();
            terminal.Start(Comms.ECR_PORT);
            return terminal;
        }

        /// <summary>
        /// ASCII bytes with no NUL, the form that the numeric inputs take.
        /// </summary>
        public static byte[] A(string s) => Encoding.ASCII.GetBytes(s);

        // a NUL-ended field, as DllNative reads it
        public static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");

        /// <summary>
        /// Reads the length the same way A90DeviceService does: bytes 0x00 0x05 give the 5 bytes
        /// from [2].
        /// </summary>
        public static string Text(byte[] buffer) => Encoding.UTF8.GetString(buffer, 2, (buffer[0] << 8) | buffer[1]);

        public static string LastRequest()
        {
            // Locks the same list that the terminal locks when it records a request; gives null
            // when nothing was recorded.
            lock (Terminal.Requests) return Terminal.Requests.LastOrDefault();
        }
    }

    public class EcrlibTests
    {
        private readonly ECRLIB ecr = ECRLIB.GetInstance();
        private readonly Terminal terminal = Stand.Terminal;

        private byte[] Purchase(string receiptNo, string lang)
        {
            // "1250" is the amount in minor units, which the terminal shows as 12.50.
            return ecr.StartAUCECRTran(Stand.A("PUR"), Stand.A("7"), Stand.A(receiptNo), Stand.A("1250"), Stand.Z(lang), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), "127.0.0.1", 1);
        }

        [Fact]
        public void TransactionReturnsTheEchoedNumbersAndTheReceipt()
        {
            string[] fields = Stand.Text(Purchase("31", "E")).Split(';');

            // The numbers come back zero-padded: "7" to 3 digits, "31" to 10 and "1250" to 12.
            Assert.Equal(new[] { "PUR", "007", "0000000031", "000000001250", "000" }, fields.Take(5));
            // The 5 echoed fields plus the 39 receipt fields that the terminal sends.
            Assert.Equal(5 + 39, fields.Length);
            // fields[21] is receipt field 16; the terminal divides 000000001250 by 100 and formats
            // the result as 12.50.
            Assert.Equal("SAR 12.50", fields[5 + 16]);
            Assert.Equal("12.50 ريال", fields[5 + 14]);
        }

        [Fact]
        public void BillNumberReachesTheTerminalInTheCustomData()
        {
            byte[] buffer = ecr.StartAUCECRTranWithBillNo(Stand.A("PUR"), Stand.A("7"), Stand.A("32"), Stand.A("500"), Stand.Z("E"), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), "127.0.0.1", 1, Stand.A("4711"));

            Assert.StartsWith("PUR;007;0000000032;000000000500;000;", Stand.Text(buffer));
            // The bill number is checked in the request text that the terminal recorded, not in
            // the reply.
            Assert.EndsWith(";33057;011001044711", Stand.LastRequest());
        }

        [Fact]
        public void CheckDeviceReturnsTheTidAndSetsTheEcrTypeOnce()
        {
            // Resets EcrType so that the change is visible, and compares ConfigChanges as a
            // difference because earlier tests may already have raised it.
            terminal.EcrType = 5;
            int changes = terminal.ConfigChanges;

            Assert.Equal("1234567890123456", Encoding.ASCII.GetString(ecr.checkDevice2("127.0.0.1")));
            // checkDevice2 sent one configuration command, which the terminal stored as EcrType 7.
            Assert.Equal(7, terminal.EcrType);
            Assert.Equal(changes + 1, terminal.ConfigChanges);

            Assert.Equal("1234567890123456", Encoding.ASCII.GetString(ecr.checkDevice3("127.0.0.1")));
            // checkDevice3 returns the TID without another configuration command.
            Assert.Equal(changes + 1, terminal.ConfigChanges);
        }

        [Fact]
        public void MirrorShowsTheTerminalsTextDuringTheTransactionAndTransactionEndAfter()
        {
            string seen = null, seenArabic = null;
            // Samples the static mirror text while Purchase blocks. mirrorMessageArabic gives the
            // hex of UTF-8 bytes, and D8 is the lead byte of Arabic letters U+0600–U+063F, so it
            // spots the Arabic prompt.
            Thread poll = new Thread(() =>
            {
                while (seenArabic == null)
                {
                    if (ECRLIB.mirrorMessageArabic().StartsWith("D8"))
                    {
                        seen = ECRLIB.mirrorMessage();
                        seenArabic = ECRLIB.mirrorMessageArabic();
                    }
                    Thread.Sleep(20);
                }
            }) { IsBackground = true };
            poll.Start();
            // The language field "A" makes the terminal send its Arabic prompt.
            Purchase("33", "A");
            // Bounds the wait; if the prompt was never seen, seenArabic stays null and the first
            // assertion fails.
            poll.Join(1000);

            Assert.Equal("أدخل البطاقة", Encoding.UTF8.GetString(Convert.FromHexString(seenArabic)).TrimEnd());
            // The terminal pads the prompt to 30 UTF-8 bytes, and mirrorMessage gives a
            // 30-character string for it.
            Assert.Equal(30, seen.Length);
            // After the transaction, both getters read TRANSACTION END, the Arabic one as hex.
            Assert.Equal("TRANSACTION END", ECRLIB.mirrorMessage());
            Assert.Equal("TRANSACTION END", Encoding.ASCII.GetString(Convert.FromHexString(ECRLIB.mirrorMessageArabic())));
        }

        [Fact]
        public void CancelDuringTheTransactionEndsItWithCan()
        {
            byte[] buffer = new byte[20000];
            // Waits for the INSERT CARD prompt, then cancels while the terminal is still in its
            // 2-second wait for the reply.
            Thread cancel = new Thread(() =>
            {
                while (!ECRLIB.mirrorMessage().StartsWith("INSERT CARD")) Thread.Sleep(20);
                ECRLIB.sendCancel();
            }) { IsBackground = true };
            cancel.Start();
            ecr.SetComms(1, "127.0.0.1");
            int ret = ecr.Start_Send(Stand.A("PUR"), Stand.A("7"), Stand.A("34"), Stand.A("100"), Stand.Z("E"), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), 0, 1, buffer, 32817, new byte[1], 0);

            Assert.Equal(7, ret);
            // CAN is what the terminal puts in place of the transaction type when it saw the
            // cancel.
            Assert.StartsWith("CAN;007;0000000034;", Stand.Text(buffer));
        }

        [Fact]
        public void RefusedInputsAndAMissingTerminalGiveNoResponse()
        {
            // Kept so that the test can show the refused call sent the terminal nothing.
            string last = Stand.LastRequest();
            ecr.SetComms(1, "127.0.0.1");
            // The amount "12a" is not all digits.
            int ret = ecr.Start_Send(Stand.A("PUR"), Stand.A("7"), Stand.A("35"), Stand.A("12a"), Stand.Z("E"), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), 0, 1, new byte[20000], 32817, new byte[1], 0);

            Assert.Equal(0xF0, ret);
            Assert.Equal(last, Stand.LastRequest());

            byte[] buffer = ecr.StartAUCECRTran(Stand.A("PUR"), Stand.A("7"), Stand.A("36"), Stand.A("100"), Stand.Z("E"), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), "127.0.0.2", 1);
            Assert.All(buffer, b => Assert.Equal(0, b));
            Assert.Null(ecr.checkDevice2("127.0.0.2"));
        }

        [Fact]
        public void NullFieldsNeitherFailNorBlockTheTransaction()
        {
            // Null additional fields still give a normal reply.
            byte[] buffer = ecr.StartAUCECRTran(Stand.A("PUR"), Stand.A("7"), Stand.A("38"), Stand.A("100"), Stand.Z("E"), null, null, null, null, "127.0.0.1", 1);
            Assert.StartsWith("PUR;007;0000000038;", Stand.Text(buffer));

            // a null language field throws once the transaction has begun; the next one still runs
            ecr.StartAUCECRTran(Stand.A("PUR"), Stand.A("7"), Stand.A("39"), Stand.A("100"), null, null, null, null, null, "127.0.0.1", 1);
            Assert.StartsWith("PUR;007;0000000040;", Stand.Text(Purchase("40", "E")));
        }

        [Fact]
        public void AReplyThatIsNoFrameIsAnsweredWithNak()
        {
            MemoryStream sent = new MemoryStream();
            // Frees the port for a listener that answers with a byte that is not a frame.
            terminal.Stop();
            TcpListener garbled = new TcpListener(IPAddress.Loopback, Comms.ECR_PORT);
            garbled.Start();
            Thread serve = new Thread(() =>
            {
                using (TcpClient client = garbled.AcceptTcpClient())
                {
                    NetworkStream s = client.GetStream();
                    s.ReadExactly(new byte[4]); // start command
                    s.WriteByte(0x06);
                    while (s.ReadByte() != 0x03) { } // the request, up to ETX
                    // The LRC that follows ETX.
                    s.ReadByte();
                    // A lone byte that is not STX; the test expects ECRLIB's next byte to be NAK
                    // (0x15).
                    s.WriteByte(0x00); // a reply that is no frame
                    int b;
                    while ((b = s.ReadByte()) >= 0 && b != 0x0F) sent.WriteByte((byte)b); // up to the retry request
                }
            }) { IsBackground = true };
            try
            {
                serve.Start();
                Purchase("41", "E");
                serve.Join(5000);
            }
            finally
            {
                // Frees the port and restarts the shared terminal even when the call failed, so
                // the later tests still find it.
                garbled.Stop();
                terminal.Start(Comms.ECR_PORT);
            }

            // The first byte after the non-frame must be NAK.
            Assert.Equal(0x15, sent.ToArray().First());
        }
    }
}
