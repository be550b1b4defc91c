// STAND-IN for the card-payment terminal, a device these machines cannot have: a plain program that
// listens on 127.0.0.1 at ECRLIB's ECR port and answers ECRLIB as ../shared/PROTOCOL.md says, with a
// made-up TID and receipt. It is not a terminal: no card, no host, every transaction is approved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using dotNET_ECRLIB;

namespace StandInTerminal
{
    public class Terminal
    {
        const byte STX = 0x02;
        const byte ETX = 0x03;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const int RESPONSE_DELAY_MS = 2000;
        const string TID = "1234567890123456";

        private static FuncLib fn = new FuncLib();
        private TcpListener listener;

        public int EcrType = 5;
        public int ConfigChanges = 0;
        public List<string> Requests = new List<string>();

        static void Main()
        {
            new Terminal().Start(Comms.ECR_PORT);
            Console.WriteLine("Stand-in terminal listening on 127.0.0.1:" + Comms.ECR_PORT + "; Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream s = client.GetStream();
                byte[] last = new byte[0];
                int zeros = 0;
                int b;
                try
                {
                    while ((b = s.ReadByte()) >= 0)
                    {
                        zeros = (b == 0) ? zeros + 1 : 0;
                        if (zeros == 4)
                        {
                            zeros = 0;
                            s.WriteByte(ACK); // start command
                        }
                        if (b != STX) continue; // the ECR's ACK, NAK or a start command's byte
                        int cmd = s.ReadByte();
                        if (cmd == 0x0B)
                        {
                            ReadN(s, 2);
                            s.Write(Encoding.Latin1.GetBytes("\x06" + TID + (char)EcrType + "\x00"));
                        }
                        else if (cmd == 0x03)
                        {
                            EcrType = ReadN(s, 6)[2];
                            ConfigChanges++;
                            s.WriteByte(ACK);
                        }
                        else if (cmd == 0x0F)
                        {
                            ReadN(s, 1);
                            s.Write(last);
                        }
                        else if (cmd == 0x0C)
                        {
                            ReadN(s, 2); // a cancel with no transaction waiting
                        }
                        else if (cmd > 0)
                        {
                            MemoryStream req = new MemoryStream();
                            req.WriteByte(STX);
                            for (b = cmd; b >= 0 && b != ETX; b = s.ReadByte()) req.WriteByte((byte)b);
                            req.WriteByte(ETX);
                            byte[] frame = req.ToArray();
                            if (s.ReadByte() != fn.CalcLRC(frame, 1, frame.Length - 1))
                            {
                                s.WriteByte(NAK);
                                continue;
                            }
                            string text = Encoding.UTF8.GetString(frame, 1, frame.Length - 2);
                            lock (Requests) Requests.Add(text);
                            Console.WriteLine("REQUEST: " + text);
                            string[] f = text.Split(';');
                            if (f.Length < 11 || f[0] == "RES" || f[0] == "DOW") continue;

                            s.WriteByte(ACK);
                            bool arabic = f[4] == "A";
                            string mirror = arabic ? "أدخل البطاقة" : "INSERT CARD";
                            byte[] mirrorText = Encoding.UTF8.GetBytes(mirror.PadRight(30 - Encoding.UTF8.GetByteCount(mirror) + mirror.Length));
                            s.Write(Frame(Encoding.ASCII.GetBytes("MSG\x11"), mirrorText));

                            bool cancelled = client.Client.Poll(RESPONSE_DELAY_MS * 1000, SelectMode.SelectRead) && ReadN(s, 4)[1] == 0x0C;
                            last = Response(f, cancelled);
                            s.Write(last);
                            Console.WriteLine(cancelled ? "CANCELLED" : "APPROVED");
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadN(NetworkStream s, int n)
        {
            byte[] buf = new byte[n];
            s.ReadExactly(buf, 0, n);
            return buf;
        }

        // STX head body ETX LRC
        private static byte[] Frame(byte[] head, byte[] body)
        {
            byte[] frame = new byte[head.Length + body.Length + 3];
            frame[0] = STX;
            head.CopyTo(frame, 1);
            body.CopyTo(frame, 1 + head.Length);
            frame[frame.Length - 2] = ETX;
            frame[frame.Length - 1] = fn.CalcLRC(frame, 1, frame.Length - 2);
            return frame;
        }

        // msg_id; ecr_no; ecr_receipt_no; amount; response_code; then the 39 receipt fields
        private static byte[] Response(string[] f, bool cancelled)
        {
            DateTime now = DateTime.Now;
            string date = now.ToString("dd/MM/yyyy");
            string time = now.ToString("HH:mm:ss");
            string amount = (long.TryParse(f[3], out long minor) ? minor / 100m : 0m).ToString("0.00");
            string[] type = f[0] == "REF" ? new[] { "استرداد", "REFUND" } : f[0] == "PUR" ? new[] { "شراء", "PURCHASE" } : new[] { f[0], f[0] };
            string[] resp = cancelled ? new[] { "ملغاة", "CANCELLED" } : new[] { "مقبولة", "APPROVED" };
            string[] fields =
            {
                cancelled ? "CAN" : f[0], f[1], f[2], f[3], cancelled ? "017" : "000",
                "متجر التجربة", "TEST SHOP", "شارع الملك فهد", "KING FAHD ROAD", "الرياض", "RIYADH",
                date, time, f[1] + f[2], "بطاقة مدى", "DEBIT CARD",
                type[0], type[1], "مبلغ " + type[0], amount + " ريال", type[1] + " AMOUNT", "SAR " + amount,
                resp[0], resp[1], "شكرا لكم", "THANK YOU",
                "لا حاجة للتوقيع", "NO SIGNATURE REQUIRED", "PIN VERIFIED", "تم التحقق من الرقم السري", "PIN VERIFIED",
                "رمز الموافقة", "APPROVAL CODE", now.ToString("HHmmss"), now.ToString("HHmmss"),
                date, time, "شكرا لاستخدامكم", "THANK YOU FOR USING", "يرجى الاحتفاظ بالإيصال", "PLEASE KEEP YOUR RECEIPT",
                "نسخة التاجر", "RETAILER COPY", "A0000002281010"
            };
            byte[] body = Encoding.UTF8.GetBytes(string.Join(";", fields));
            int len = 4 + body.Length; // from [3] up to ETX
            return Frame(new byte[] { (byte)(len >> 8), (byte)len, (byte)'R', (byte)'S', (byte)'P', (byte)';' }, body);
        }
    }
}
