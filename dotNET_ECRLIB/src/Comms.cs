/*
 * Holds one link to the terminal, opened as TCP, serial or Bluetooth according to the type given
 * at construction. Every later send and read goes through the single stream field, so the rest of
 * the class does not depend on the link type. OpenConnection does nothing while a stream is set,
 * and CloseConnection clears the stream before it closes and drops whichever client objects exist.
 * ReadData builds a message from ReadByte, which gives each read only the time left before a
 * deadline, and hands back a copy at least as large as the caller asks.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace dotNET_ECRLIB
{
    // The link to the terminal: TCP (an IP address), serial (COMn) or Bluetooth (a MAC address).
    public class Comms
    {
        /// <summary>
        /// Used only for the TCP link; serial and Bluetooth destinations carry no port.
        /// </summary>
        public const int ECR_PORT = 7800;
        public const int BAUD_RATE = 115200;
        const int COMMS_SERIAL = 1;
        const int COMMS_TCP = 2;
        const int COMMS_BT = 3;
        const int STX = 0x02;
        const int ETX = 0x03;
        /// <summary>
        /// In mode 0 each byte after the first must arrive within this gap, so a reply ends 200 ms
        /// after its last byte.
        /// </summary>
        const int READ_GAP_MS = 200;

        private static FuncLib fn = new FuncLib();
        private int commsType;
        private string commsDest;
        private Logging logging;
        private TcpClient tcp = null;
        private SerialPort serial = null;
        private BluetoothClient bt = null;
        /// <summary>
        /// Set as the last step of opening and cleared first on closing; sending and reading test
        /// it for null.
        /// </summary>
        private Stream stream = null;

        public Comms(int type, string dest, Logging logging)
        {
            commsType = type;
            commsDest = dest;
            this.logging = logging;
        }

        public int GetCommsType()
        {
            return commsType;
        }

        public string GetCommsDest()
        {
            return commsDest;
        }

        // 1 when the link is open
        public int OpenConnection(int log, string file)
        {
            // Already open: returns 1 without reconnecting or logging.
            if (stream != null) return 1;
            try
            {
                if (commsType == COMMS_TCP)
                {
                    tcp = new TcpClient();
                    // The wait caps a TCP connect at 5 seconds; a timeout and a refused connection
                    // (an AggregateException from Wait) both reach the catch.
                    if (!tcp.ConnectAsync(commsDest, ECR_PORT).Wait(5000)) throw new IOException("connect timed out");
                    stream = tcp.GetStream();
                }
                else if (commsType == COMMS_SERIAL)
                {
                    // 8 data bits, no parity and one stop bit, at 115200 baud.
                    serial = new SerialPort(commsDest, BAUD_RATE, Parity.None, 8, StopBits.One);
                    serial.Open();
                    stream = serial.BaseStream;
                }
                else if (commsType == COMMS_BT)
                {
                    bt = new BluetoothClient();
                    // BluetoothService.SerialPort is the Serial Port Profile service, so the
                    // terminal is reached as a serial link over RFCOMM.
                    bt.Connect(BluetoothAddress.Parse(commsDest), BluetoothService.SerialPort);
                    stream = bt.GetStream();
                }
                logging.WriteLog_1(log, "CONNECTION OPENED: " + commsDest, file);
                return 1;
            }
            catch (Exception e)
            {
                logging.WriteLog_1(log, "CANNOT OPEN CONNECTION " + commsDest + ": " + e.Message, file);
                // Releases any client created before the failure, such as a TcpClient whose
                // connect timed out, so the next OpenConnection starts fresh.
                CloseConnection(log, file, 0);
                return 0;
            }
        }

        public void CloseConnection(int log, string file, int mode)
        {
            if (stream != null) logging.WriteLog_1(log, "CONNECTION CLOSED: " + commsDest, file);
            // Cleared before the clients close, so a send or read that checks afterwards sees no
            // link; one that took its copy earlier hits the closed stream and catches the
            // exception.
            stream = null;
            if (tcp != null) tcp.Close();
            if (serial != null) serial.Close();
            if (bt != null) bt.Close();
            tcp = null;
            serial = null;
            bt = null;
        }

        // bytes sent
        public int SendData(int log, string file, byte[] buf, int len)
        {
            // A local copy, so a CloseConnection on another thread between the null test and the
            // write cannot cause a NullReferenceException.
            Stream s = stream;
            if (s == null) return 0;
            try
            {
                s.Write(buf, 0, len);
                s.Flush();
                logging.WriteLog_1(log, "SENT: " + fn.HexToAscString2(buf, len), file);
                // Returns either len on success or 0 on any failure, never a partial count.
                return len;
            }
            catch (Exception e)
            {
                logging.WriteLog_1(log, "SEND FAILED: " + e.Message, file);
                return 0;
            }
        }

        // Mode 0: what arrives within the timeout, until the line is quiet for READ_GAP_MS. Mode 1: one
        // terminal message, a lone byte (ACK) or a frame from STX through ETX and the LRC (an ETX is
        // looked for from [3] on, past a response's two length bytes). Bytes read, <= 0 on timeout or failure.
        public int ReadData(int log, string file, out byte[] buf, int timeoutSeconds, int mode, int len)
        {
            MemoryStream got = new MemoryStream();
            // One overall deadline: in mode 1 every byte waits against it, while in mode 0 only
            // the first byte does.
            DateTime deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            int b;
            while ((b = ReadByte(mode == 1 || got.Length == 0 ? deadline : DateTime.Now.AddMilliseconds(READ_GAP_MS))) >= 0)
            {
                got.WriteByte((byte)b);
                // Mode 1 stops on a first byte that is not STX. Otherwise, once more than four
                // bytes are in, it stops when the second-to-last byte is ETX, leaving the LRC
                // last; a length byte of 0x03 at [2] cannot end the frame early.
                if (mode == 1 && ((got.Length == 1 && b != STX) || (got.Length > 4 && got.GetBuffer()[got.Length - 2] == ETX))) break;
            }
            // A mode 1 frame cut off by the timeout counts as nothing (0). A lone STX followed by
            // silence returns 1, and mode 0 returns whatever arrived.
            int n = (mode == 1 && got.Length > 1 && b < 0) ? 0 : (int)got.Length;
            // At least len bytes, so the caller's expected size fits; bytes past n stay zero.
            buf = new byte[Math.Max(len, n)];
            // GetBuffer exposes the stream's internal array, which can be longer than Length, so
            // only n bytes are copied.
            Array.Copy(got.GetBuffer(), buf, n);
            logging.WriteLog_1(log, "RCVD (" + n.ToString() + "): " + fn.HexToAscString2(buf, n), file);
            return n;
        }

        // the next byte, or -1 when none comes before the deadline or the link fails
        private int ReadByte(DateTime deadline)
        {
            Stream s = stream;
            // Time left before the deadline; with none left, -1 is returned without touching the
            // stream.
            int ms = (int)(deadline - DateTime.Now).TotalMilliseconds;
            if (s == null || ms <= 0) return -1;
            try
            {
                // Setting ReadTimeout before each byte keeps every read within the remaining time.
                // A timed-out read throws (IOException on a NetworkStream, TimeoutException on a
                // serial port) and ends as -1; a closed peer also yields -1, from ReadByte itself.
                s.ReadTimeout = ms;
                return s.ReadByte();
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public bool getBtConnStatus()
        {
            // False for TCP and serial links, where bt stays null.
            return bt != null && bt.Connected;
        }

        public int getBtConnStatus2()
        {
            return getBtConnStatus() ? 1 : 0;
        }
    }
}
