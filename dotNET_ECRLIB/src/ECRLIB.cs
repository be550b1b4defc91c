/*
 * Drives a payment exchange between a register program and a terminal reached over serial, TCP or
 * Bluetooth, through one shared ECRLIB from GetInstance and one static Comms link that SetComms
 * creates or replaces from a destination string. A transaction call pads the register number,
 * receipt number and amount, has the native DLL build the request frame, then Start_Send opens the
 * link, repeats a start command until it is ACKed, sends the request and loops over the replies.
 * Mirror frames update MIRROR_MSG for a caller polling mirrorMessage, unusable frames get a NAK or
 * a resend request, and an accepted reply is ACKed, parsed by the native ExtractResponse and
 * copied into the caller's buffer. IN_START_SEND refuses a second transaction while one is
 * running. checkDeviceFn reads the terminal ID and may push a mode change, and the Bluetooth
 * helpers open the link and start a timer that polls link status into btConnStatus every 5
 * seconds.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

namespace dotNET_ECRLIB
{
    public class ECRLIB
    {
        /// <summary>
        /// Link type codes that SetComms stores in commsType and hands to Comms: 1 serial, 2 TCP, 3
        /// Bluetooth, one for each destination form it accepts.
        /// </summary>
        const int COMMS_SERIAL = 1;
        const int COMMS_TCP = 2;
        const int COMMS_BT = 3;

        /// <summary>
        /// Frame delimiters, used to classify replies and to build the resend, check, cancel and
        /// change commands.
        /// </summary>
        const int STX = 0x02;
        const int ETX = 0x03;
        /// <summary>
        /// Fixed widths for the register number, receipt number and amount. Start_Send left-pads
        /// each input with '0' to this width and adds a zero terminator, so an input longer than
        /// its width gives a negative copy offset.
        /// </summary>
        const int S_ECR_No = 3;
        const int S_ECR_Recpt_No = 10;
        const int S_Trans_Amt = 12;
        /// <summary>
        /// Size of the request and reply buffers, and the least size a short reply array is padded
        /// to.
        /// </summary>
        const int MAX_WRITE = 4096;
        /// <summary>
        /// How many extra start-command attempts Start_Send makes before it gives up.
        /// </summary>
        const int START_CMD_TRIES = 10;

        /// <summary>
        /// Version text written as a banner at the head of each transaction and device check in
        /// both logs.
        /// </summary>
        const string ECRLIB_VER = "ver-20260204_CW00x64";

        /// <summary>
        /// These helpers and the fields below are static, so every instance and every static member
        /// share the same link, input record and mirror text.
        /// </summary>
        private static FuncLib fn = new FuncLib();
        /// <summary>
        /// Latest status text from the terminal or from Start_Send, which mirrorMessage hands to a
        /// polling caller. Each finished transaction leaves "TRANSACTION END" here, and
        /// checkDeviceFn clears it.
        /// </summary>
        private static string MIRROR_MSG = "";
        /// <summary>
        /// Raw bytes of the last mirror frame, paired with the exact string instance
        /// MirrorFromFrame built from them. mirrorMessageArabic compares by reference to tell
        /// whether MIRROR_MSG still holds that text.
        /// </summary>
        private static byte[] MIRROR_MSG_BYTES = new byte[0];
        private static string MIRROR_MSG_OF_BYTES = null;
        private static Logging logging = new Logging();
        /// <summary>
        /// Terminal type passed to ExtractResponse. checkDeviceFn compares it with the type the
        /// terminal reports and asks the terminal to switch when they differ.
        /// </summary>
        private static int ecrType = 7;
        /// <summary>
        /// Cached Bluetooth link state, refreshed by the poll timer and by the wait loops that run
        /// before a transaction or a device check.
        /// </summary>
        private static bool btConnStatus = false;
        /// <summary>
        /// The one link object, created or replaced by SetComms. It stays null until some
        /// destination has been accepted.
        /// </summary>
        private static Comms comms = null;
        /// <summary>
        /// Input record that ClearNGetInputData refills at the start of each transaction.
        /// </summary>
        private static InputData inpdt = new InputData();
        private static int txnLang = 0;
        private static int ecrType_input = 0;

        private static int INSTANCE_NO = 0;

        /// <summary>
        /// Singleton returned by GetInstance. sendCancel reads its log level and log path.
        /// </summary>
        private static ECRLIB ecrlib = null;

        /// <summary>
        /// Log level passed to every log call. SetComms overwrites it with the caller's value.
        /// </summary>
        private int log = 1;
        /// <summary>
        /// Holds -1 until SetComms accepts a destination, then one of the COMMS_ codes.
        /// </summary>
        private int commsType = -1;
        /// <summary>
        /// Dated log paths that SetComms sets. They stay empty until SetComms runs, so every
        /// logging path depends on SetComms being called first.
        /// </summary>
        private string szOutFile = "";
        private string szOutFile_rcvd = "";
        private string szOutFile_comms = "";

        /// <summary>
        /// Busy flag. Start_Send sets it to 0xf1 once the request is built, and while it is set a
        /// new call is refused with 0xf1.
        /// </summary>
        private int IN_START_SEND = 0;
        private int txnReqSent = 0;

        /// <summary>
        /// Bluetooth status poll timer. GetInstance attaches its handler once, and BtConnect starts
        /// it.
        /// </summary>
        private static System.Timers.Timer btConnTmr = new System.Timers.Timer();
        private int fnMirrorMsgCount = 0;

        [DllImport("DllNative.dll",
           CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi)]
        static extern int Test(int a, int b);

        [DllImport("DllNative.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        static extern int Test2(byte[] Txn, byte[] Msg, byte[] Rcpt, byte[] S1, byte[] A1, byte[] A2, byte[] A3, byte[] A4, byte[] A5, int log, byte[] arr, int ecrConst, byte[] CustomData, int CustomDataLn);

        /// <summary>
        /// Native request builder. It fills arr with the request frame made from the padded fields
        /// and returns the frame length, which Start_Send treats as a validation error when it is
        /// above 1000.
        /// </summary>
        [DllImport("DllNative.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        static extern int BuildReqMsg(byte[] Txn, byte[] Msg, byte[] Rcpt, byte[] S1, byte[] A1, byte[] A2, byte[] A3, byte[] A4, byte[] A5, int log, byte[] arr, int ecrConst, byte[] CustomData, int CustomDataLn);

        /// <summary>
        /// Native reply parser. It writes the parsed fields into outBfr and returns a status.
        /// Start_Send reads 2 as "not verified, read again", reads 0 as a failed check when
        /// verifyEcrNo is set, and otherwise uses the value as the number of bytes to copy.
        /// </summary>
        [DllImport("DllNative.dll",
           CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi)]
        static extern int ExtractResponse(byte[] InBuf, int inLen, byte[] outBfr, int ecrType, byte[] ECR_No, byte[] ECR_Recpt_No, byte[] Trans_Amt, int verifyEcrNo, byte[] Msg_ID, int log);

        /// <summary>
        /// Creates the shared instance on first use and attaches the timer handler only at that
        /// moment, so calling it again never attaches the handler twice.
        /// </summary>
        public static ECRLIB GetInstance()
        {
            if (ecrlib == null)
            {
                ecrlib = new ECRLIB();
                btConnTmr.Elapsed += ecrlib.btConnTmr_Elapsed;
            }
            return ecrlib;
        }

        /// <summary>
        /// The timer is stopped before the status query and restarted after it, so ticks never
        /// overlap even when the query is slow. The first tick uses the timer's default interval
        /// and every later tick 5000 ms.
        /// </summary>
        private void btConnTmr_Elapsed(Object sender, ElapsedEventArgs e)
        {
            btConnTmr.Stop();
            btConnStatus = comms.getBtConnStatus();
            btConnTmr.Interval = 5000;
            btConnTmr.Start();
        }

        /// <summary>
        /// Picks the link type from the destination and keeps the shared Comms in step with it.
        /// Three forms are accepted: a dotted value that is all digits once the dots are removed
        /// (TCP), a 17-character colon form whose 12 remaining characters pass checkHex, such as
        /// "01:23:45:67:89:AB" (Bluetooth), and a value starting with "COM" (serial). Any other
        /// value returns early and leaves commsType and comms as they were. A string shorter than
        /// three characters throws in Substring, and the catch below swallows that.
        /// </summary>
        public void SetComms(int logMsgs, string valueIPOrPort)
        {
            log = logMsgs;
            try
            {
                Test(1, 2);
                // The log names carry the date at the time of this call, so a process that runs
                // past midnight keeps writing to the earlier day's files until SetComms runs
                // again.
                szOutFile = "logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                szOutFile_rcvd = "logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + "__Rcvd.txt";
                szOutFile_comms = "logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + "__comms.txt";

                if (valueIPOrPort.Contains("."))
                {
                    // check IP addr is valid
                    string valueIPOrPort2 = valueIPOrPort.Replace(".", "");
                    if (fn.checkNum(valueIPOrPort2, valueIPOrPort2.Length))
                        commsType = COMMS_TCP;
                    else return;
                }
                else if (valueIPOrPort.Contains(":") && valueIPOrPort.Length == 17)
                {
                    // check if hex value
                    string valueIPOrPort2 = valueIPOrPort.Replace(":", "");
                    if (fn.checkHex(String2Bytes(valueIPOrPort2), valueIPOrPort2.Length))
                        commsType = COMMS_BT;
                    else return;
                }
                else if (valueIPOrPort.Substring(0, 3) == "COM")
                    commsType = COMMS_SERIAL;
                else return;

                // Handle connection based on port # & Dest
                if (comms == null)
                    comms = new Comms(commsType, valueIPOrPort, logging);
                else if (commsType != comms.GetCommsType() || valueIPOrPort != comms.GetCommsDest())
                {
                    // A change of type or destination closes the old link before replacing it.
                    // When both are unchanged the existing object is reused, so a link left open
                    // between calls survives.
                    comms.CloseConnection(log, szOutFile, 1);
                    comms = new Comms(commsType, valueIPOrPort, logging);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in SetComms: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Works like StartAUCECRTran but can carry a bill number as custom data. The bill number
        /// is used only when it has 1 to 25 bytes that checkNum accepts; otherwise the request goes
        /// out with the other constant and no custom data, exactly as StartAUCECRTran sends it. The
        /// result is the 20000-byte buffer Start_Send fills, and it stays all zeros unless a parsed
        /// reply was copied into it, because Start_Send's status code is not passed back.
        /// </summary>
        public byte[] StartAUCECRTranWithBillNo(byte[] MSGID, byte[] ECRNO,
            byte[] ECR_RCPT, byte[] AMOUNT, byte[] A1, byte[] A2,
            byte[] A3, byte[] A4, byte[] A5, string ipaddressOrPort, int log, byte[] billNo)
        {
            byte[] retBuffer = new byte[20000];

            byte[] CustomData;
            int CustomDataLn;
            int ecrConst;

            SetComms(log, ipaddressOrPort);

            try
            {
                bool useCustomData = false;
                int billNoLen = 0;
                if (billNo != null)
                {
                    billNoLen = billNo.Length;
                    if (billNo.Length > 0 && billNo.Length <= 25 && fn.checkNum(billNo, billNo.Length)) // Bill Number Length must be from 1 to 25 chars
                    {
                        useCustomData = true;
                    }
                }

                int initCommandType = 0;

                if (useCustomData)
                {
                    // The length goes in as two digits. For bill number "12345" the field is
                    // "011001" + "05" + "12345", 13 characters, so CustomData becomes 23 bytes and
                    // CustomDataLn is 13.
                    string ADD_FIELD2_STRING = "011001" + billNoLen.ToString().PadLeft(2, '0') + Encoding.ASCII.GetString(billNo);
                    int ADD_FIELD2_StringLen = ADD_FIELD2_STRING.Length;

                    ecrConst = 33057;
                    // Ten spare zero bytes follow the field. Only CustomDataLn bytes are read as
                    // custom data.
                    CustomData = new byte[ADD_FIELD2_StringLen + 10];

                    fn.ClrIt(CustomData, 0, CustomData.Length);
                    fn.MoveIt(CustomData, Encoding.ASCII.GetBytes(ADD_FIELD2_STRING), 0, 0, ADD_FIELD2_StringLen);
                    CustomDataLn = ADD_FIELD2_StringLen;
                }
                else
                {
                    // Without a bill number this passes a one-byte array with length 0, the same
                    // values StartAUCECRTran passes.
                    CustomData = new byte[1];
                    ecrConst = 32817;
                    CustomDataLn = 0;
                }

                Start_Send(MSGID, ECRNO, ECR_RCPT, AMOUNT, A1, A2, A3, A4, A5, initCommandType, log, retBuffer, ecrConst, CustomData, CustomDataLn);
            }
            catch (Exception e)
            {
                logging.WriteLog_1(log, "EXCEPTION IN TXN: " + e.Message, szOutFile);
                // An exception thrown out of Start_Send skips its own reset of the busy flag, so
                // the flag is cleared here to let the next transaction start.
                IN_START_SEND = 0;
            }
            return retBuffer;
        }


        /// <summary>
        /// Plain transaction entry. It sets the link, runs Start_Send with no custom data and
        /// returns Start_Send's output buffer.
        /// </summary>
        public byte[] StartAUCECRTran(byte[] MSGID, byte[] ECRNO,
            byte[] ECR_RCPT, byte[] AMOUNT, byte[] A1, byte[] A2,
            byte[] A3, byte[] A4, byte[] A5, string ipaddressOrPort, int log)
        {
            byte[] retBuffer = new byte[20000];

            SetComms(log, ipaddressOrPort);

            try
            {
                int initCommandType = 0;

                Start_Send(MSGID, ECRNO, ECR_RCPT, AMOUNT, A1, A2, A3, A4, A5, initCommandType, log, retBuffer, 32817, new byte[1], 0);
            }
            catch (Exception e)
            {
                logging.WriteLog_1(log, "EXCEPTION IN TXN: " + e.Message, szOutFile);
                // Same busy-flag reset as in StartAUCECRTranWithBillNo, for exceptions that escape
                // Start_Send.
                IN_START_SEND = 0;
            }
            return retBuffer;
        }

        /// <summary>
        /// Runs one whole exchange and returns a status code: 0xf1 busy, 0xf0 request or
        /// verification failure, 1 open or Bluetooth failure, 2 start command not written, 0x0a or
        /// 3 no start ACK, 4 request not written, 80 request written for "RES" or "DOW", 0x0c read
        /// failure, 6 NAK reopen or ACK write failure, 7 cancel reply, 9 no usable reply, 0xff
        /// success. Every return after the busy flag is set clears it again. Reply data reaches the
        /// caller only through oBfr, and COMMportno1 is only logged.
        /// </summary>
        public int Start_Send(byte[] Msg_ID1, byte[] ECR_No1_Tmp, byte[] ECR_Recpt_No1_Tmp, byte[] Trans_Amt1_Tmp, byte[] addfield1a, byte[] addfield2a, byte[] addfield3a, byte[] addfield4a, byte[] addfield5a, int COMMportno1, int log, byte[] oBfr, int ecrConst, byte[] CustomData, int CustomDataLn)
        {
            bool startCmdAckRcvd = false;
            bool responseReceived = false;
            // Reply timeout in seconds. Before the first reply read it is replaced by the config
            // value or by 180, and later reads use 8.
            int timeOut = 400;

            byte[] startCmd = new byte[4];
            byte[] respMsg = new byte[MAX_WRITE];
            byte[] txnACK = new byte[10000];
            byte[] response = new byte[MAX_WRITE];
            int errVal = 0;
            int len = 0;
            int txnReqLen = 0;
            int retryCnt = 0;
            int respLen = 0;
            int verifyTxnResp = 0;
            byte[] retBuffer = new byte[20000];
            int retry_5 = 0;
            int verifyEcrNo = 0;
            byte[] timeoutDigits = new byte[50];
            string configFName = "CONFIG_COMMS.txt";
            int timeOut_tmp = 0;

            // DLL Version
            if (!Directory.Exists("Logs")) Directory.CreateDirectory("Logs");
            // The banner goes to both logs before the busy check, so even a refused call leaves a
            // trace.
            logging.WriteLog_1(log, "#=============== CustomDLL: " + ECRLIB_VER + " =============# [TXN] - " + commsType.ToString(), szOutFile);
            logging.WriteLog_1(log, "#=============== CustomDLL: " + ECRLIB_VER + " =============# [TXN] - " + commsType.ToString(), szOutFile_rcvd);

            // A second call made while a transaction is running is refused without touching the
            // link.
            if (IN_START_SEND == 0xf1)
            {
                logging.WriteLog_1(log, "################ ALREADY IN TXN - REJECITNG THE NEW TXN REQUEST #####################", szOutFile);
                return 0xf1;
            }

            {
                // Logs the raw inputs before padding. A null field shows as empty because
                // Bytes2String maps null to "".
                string strLog = "ECR INPUTS -- TXN: '" + Bytes2String(Msg_ID1) + "', ECR NO: '" + Bytes2String(ECR_No1_Tmp) + "', ECR RCPT NO: '" +
                    Bytes2String(ECR_Recpt_No1_Tmp) + "', TXN AMOUNT: '" + Bytes2String(Trans_Amt1_Tmp) + "', ADD FIELD1: '" +
                    Bytes2String(addfield1a) + "', ADD FIELD2: '" + Bytes2String(addfield2a) + "', ADD FIELD3: '" + Bytes2String(addfield3a) + "', " +
                    "ADD FIELD4: '" + Bytes2String(addfield4a) + "', ADD FIELD5: '" + Bytes2String(addfield5a) + "', COM : '" + COMMportno1.ToString() + "', " +
                    "LOG : '" + log.ToString() + "', CustomData : '" + Bytes2String(CustomData) + "', CustomDataLn : '" + CustomDataLn.ToString() + "' ";
                logging.WriteLog_1(log, strLog, szOutFile);
            }

            // ECR NO.
            byte[] ECR_No1 = new byte[S_ECR_No + 1];
            // Example: ECR number "7" is copied to offset 3 - 1 = 2 of a '0'-filled 4-byte buffer,
            // giving "007" followed by a zero terminator. The receipt number and amount below are
            // padded the same way, to 10 and 12 digits.
            fn.ChrIt(ECR_No1, '0', 0, ECR_No1.Length);
            fn.MoveIt(ECR_No1, ECR_No1_Tmp, S_ECR_No - ECR_No1_Tmp.Length, 0, ECR_No1_Tmp.Length);
            ECR_No1[S_ECR_No] = 0;

            // ECR RECPT.
            byte[] ECR_Recpt_No1 = new byte[S_ECR_Recpt_No + 1];
            fn.ChrIt(ECR_Recpt_No1, '0', 0, ECR_Recpt_No1.Length);
            fn.MoveIt(ECR_Recpt_No1, ECR_Recpt_No1_Tmp, S_ECR_Recpt_No - ECR_Recpt_No1_Tmp.Length, 0, ECR_Recpt_No1_Tmp.Length);
            ECR_Recpt_No1[S_ECR_Recpt_No] = 0;

            // TXN AMOUNT
            byte[] Trans_Amt1 = new byte[S_Trans_Amt + 1];
            fn.ChrIt(Trans_Amt1, '0', 0, Trans_Amt1.Length);
            fn.MoveIt(Trans_Amt1, Trans_Amt1_Tmp, S_Trans_Amt - Trans_Amt1_Tmp.Length, 0, Trans_Amt1_Tmp.Length);
            Trans_Amt1[S_Trans_Amt] = 0;

            Test(2, 3);

            Test2(Msg_ID1, ECR_No1, ECR_Recpt_No1, Trans_Amt1, addfield1a, addfield2a, addfield3a, addfield4a, addfield5a, log, respMsg, ecrConst, CustomData, CustomDataLn);
            // respMsg receives the finished request frame, which is written unchanged once the
            // start command has been ACKed.
            txnReqLen = BuildReqMsg(Msg_ID1, ECR_No1, ECR_Recpt_No1, Trans_Amt1, addfield1a, addfield2a, addfield3a, addfield4a, addfield5a, log, respMsg, ecrConst, CustomData, CustomDataLn);
            if (txnReqLen > 1000)
            {
                logging.WriteLog_1(log, "ERROR IN VALIDATING REQUEST - CHECK LOGFILE 3", szOutFile);
                return (0xf0);
            }

            // The flag is set only after the request has been built, so a request that fails
            // validation never leaves it set.
            IN_START_SEND = 0xf1;
            txnReqSent = 0;
            fnMirrorMsgCount = 0;

            //======================== Clear n Get Input Data ========================//
            ClearNGetInputData(inpdt, Msg_ID1, ECR_No1, ECR_Recpt_No1, Trans_Amt1, addfield1a, addfield2a, addfield3a, addfield4a, addfield5a, CustomData, CustomDataLn);
            txnLang = inpdt.addfield1[0];
            ecrType_input = inpdt.addfield4[0];
            // The first byte of additional field 4 picks the input terminal type. Anything other
            // than 0x05, 0xb5, 0x07 or 0x11, for example 0x00 from an empty field, becomes 0x07.
            if (ecrType_input != 0x05 && ecrType_input != 0xb5 && ecrType_input != 0x07 && ecrType_input != 0x11)
                ecrType_input = 0x07;

            //======================== Make a header for the log string ========================//
            logging.WriteLog_1(log, PrepareHeaderForLog(inpdt), szOutFile);

            //======================== Open Communication Port Handle ========================//
            if (comms.OpenConnection(log, szOutFile) != 1)
            {
                // A failed open ends the call with 1. If no destination was ever accepted, comms
                // is null and the OpenConnection call throws instead, which the public wrappers
                // catch.
                comms.CloseConnection(log, szOutFile, 1);
                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";

                IN_START_SEND = 0;
                return 1;
            }

            // A Bluetooth link can come up after OpenConnection returns, so its status is polled
            // once a second for up to 60 tries, about a minute, before the call gives up with 1.
            if (commsType == COMMS_BT)
            {
                int i = 0;
                btConnStatus = comms.getBtConnStatus();
                while (btConnStatus == false)
                {
                    btConnStatus = comms.getBtConnStatus();
                    Thread.Sleep(1000);
                    ++i;
                    if (i >= 60) break;
                }

                btConnStatus = comms.getBtConnStatus();
                if (btConnStatus == false)
                {
                    logging.WriteLog_1(log, "BT CONNECTION FAILED", szOutFile);
                    IN_START_SEND = 0;
                    return 1;
                }
            }

            logging.WriteLog_1(log, "PORT OPENED", szOutFile);

            // Send START_COMMAND til ACK from terminal, max 10 tries
            fn.ClrIt(startCmd, 0, startCmd.Length);
            fn.MoveIt(startCmd, "", 0, 0, 4);
            len = 4; // length for start command
            // Start handshake. A failed write is retried with no pause, up to START_CMD_TRIES
            // extra times, then the call returns 2. A successful write is followed by a 3-second
            // read that expects a one-byte ACK (0x06).
            retryCnt = 0;
            while (true)
            {
                if (comms.SendData(log, szOutFile, startCmd, len) != len)
                {
                    if (retryCnt < START_CMD_TRIES)
                    {
                        logging.WriteLog_1(log, "ERROR IN SENDING START COMMAND - TRY AGAIN", szOutFile);
                        retryCnt++;
                    }
                    else
                    {
                        logging.WriteLog_1(log, "ERROR IN SENDING START COMMAND - STOP", szOutFile);
                        comms.CloseConnection(log, szOutFile, 1);

                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;

                        return 2; //0x02h
                    }
                }
                else
                {
                    logging.WriteLog_1(log, "SENT START COMMAND - RECV MSG THREAD FOR ACK OF START CMD", szOutFile);
                    logging.WriteLog_1(log, "START COMMAND SENT >>", szOutFile_rcvd);

                    // Receive Response from terminal for START CMD, Verify is expected response
                    fn.ClrIt(response, 0, response.Length);
                    // ReadData replaces response with its own array, so the clear above does not
                    // fix the array's length. The Length > 0 checks below guard against an empty
                    // result.
                    errVal = comms.ReadData(log, szOutFile, out response, 3, 0, 1);
                    if (errVal <= 0)
                    {
                        logging.WriteLog_1(log, "ERROR IN RECEIVING ACK FOR START COMMAND", szOutFile);

                        // A failed read once retries are used up ends the call with 0x0a. With
                        // retries left it falls through, and the non-ACK branch below counts the
                        // attempt.
                        if (retryCnt >= START_CMD_TRIES)
                        {
                            comms.CloseConnection(log, szOutFile, 1);

                            fnMirrorMsgCount = 0;
                            MIRROR_MSG = "TRANSACTION END";
                            IN_START_SEND = 0;

                            return 0x0a;//0x0A
                        }
                    }

                    // The first ACK seen sets startCmdAckRcvd and leaves the loop. Any other reply
                    // costs one retry and a 140 ms pause. After START_CMD_TRIES retries the loop
                    // ends with the flag still false, which leads to return 3.
                    if (startCmdAckRcvd && response.Length > 0 && response[0] == 0x06)
                    {
                        break;
                    }
                    else if (response.Length > 0 && response[0] == 0x06)
                    {
                        startCmdAckRcvd = true;
                        break;
                    }
                    else
                    {
                        if (retryCnt >= START_CMD_TRIES)
                        {
                            break;
                        }
                        retryCnt++;
                        Thread.Sleep(140);
                        logging.WriteLog_1(log, "DIDNT RECEIVE ACK FOR START COMMAND: RETRYING", szOutFile);
                    }
                }
            }

            if (startCmdAckRcvd == false)
            {
                comms.CloseConnection(log, szOutFile, 1);
                logging.WriteLog_1(log, "DIDNT RECEIVE ACK FOR START COMMAND IN 10 TRIES:  - RETURN 0x03", szOutFile);

                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;

                return 3;
            }

            // Send TXN CMD, Error handling
            if (comms.SendData(log, szOutFile, respMsg, txnReqLen) != txnReqLen)
            {
                comms.CloseConnection(log, szOutFile, 1);
                logging.WriteLog_1(log, "ERROR IN SENDING THE TXN REQUEST:  - RETURN 0x04", szOutFile);

                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;

                return 4;
            }
            else
            {
                // Marks that the whole request length was written.
                txnReqSent = 1;

                logging.WriteLog_1(log, "WAITING FOR EFTPOS TO COMPLETE THE TXN", szOutFile);
                logging.WriteLog_1(log, "TXN COMMAND SENT >>", szOutFile_rcvd);

                // For message IDs that start with "RES" or "DOW", the call ends with 80 as soon as
                // the request is written, without reading a reply.
                if (fn.CmpBuf(inpdt.Msg_ID, String2Bytes("RES"), 0, 0, 3) == 0 || fn.CmpBuf(inpdt.Msg_ID, String2Bytes("DOW"), 0, 0, 3) == 0)
                {
                    IN_START_SEND = 0;
                    return 80;
                }
            }

            // Reply loop. retry_5 counts unusable replies, and the loop stops when it reaches 5 or
            // when responseReceived is set. responseReceived is false at the top of every pass, so
            // each pass reads again, and a read that returns 0 or less ends the call at once with
            // 0x0c.
            retry_5 = 0;
            responseReceived = false;
            respLen = 0;
            int errVal2 = -99;
            do
            {
                respLen = 0;
                verifyTxnResp = 0;
                if (responseReceived == false)
                {
                    // Only the first read uses the configured timeout. Every read after a NAK, a
                    // resend request or a skipped frame waits 8 seconds.
                    if (retry_5 > 0)
                    {
                        timeOut = 8;
                        logging.WriteLog_1(log, "RCV MSG THREAD WITH 8 SEC RESPONSE TIME", szOutFile);
                    }
                    else
                    {
                        fn.ClrIt(timeoutDigits, 0, timeoutDigits.Length);
                        // The timeout comes from the first three bytes of CONFIG_COMMS.txt read as
                        // decimal digits. Example: "120" builds 1, then 12, then 120, which lies
                        // inside 60 to 240 and is used. "090" gives 90 seconds. "030" gives 30,
                        // outside the range, so 180 is used. A non-digit in any of the three
                        // bytes, or a failed file read, also gives 180.
                        if (fn.GetBytesFromFile(out timeoutDigits, configFName, 3) == 1)
                        {
                            timeOut_tmp = 0;
                            for (int i = 0; i < 3; i++)
                            {
                                if (timeoutDigits[i] - 0x30 >= 0 && timeoutDigits[i] - 0x30 <= 9)
                                {
                                    timeOut_tmp = (10 * timeOut_tmp) + (timeoutDigits[i] - 0x30);
                                }
                                else
                                {
                                    timeOut_tmp = 180;
                                    break; // ERROR - SET TIMEOUT TO 180 SEC
                                }
                            }
                            if (timeOut_tmp >= 60 && timeOut_tmp <= 240)
                            {
                                timeOut = timeOut_tmp; // 1 MIN - 4 MIN
                            }
                            else
                            {
                                timeOut = 180; // SET TIMEOUT FOR 3 MINS
                            }
                        }
                        else // FAILURE TO READ CONFIG FILE - SET TIMEOUT FOR 3 MINS
                        {
                            timeOut = 180;
                        }
                        logging.WriteLog_1(log, "RCV MSG THREAD WITH " + timeOut.ToString() + " SEC RESPONSE TIME", szOutFile);
                    }
                    // Receive Response from terminal for TXN REQ
                    respLen = errVal2 = comms.ReadData(log, szOutFile, out response, timeOut, 1, 2048);
                    if (errVal2 <= 0)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        logging.WriteLog_1(log, "ERROR IN RECEIVING RESPONSE FOR TXN REQUEST:  - RETURN 0x0C", szOutFile);

                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;

                        return 0x0c;//0x0C
                    }
                }

                if (errVal2 > 0)
                {
                    respLen = errVal2;
                    // respLen is clamped to the returned array and to txnACK. A short array is
                    // then padded to at least respLen + 64 bytes (and at least MAX_WRITE), so the
                    // fixed-offset reads below, such as response[5], response[i + 5] and
                    // response[ETX_index + 1], stay inside the array.
                    if (respLen > response.Length) respLen = response.Length;
                    if (respLen > txnACK.Length) respLen = txnACK.Length;
                    if (response.Length < respLen + 64)
                    {
                        byte[] padded = new byte[Math.Max(MAX_WRITE, respLen + 64)];
                        Array.Copy(response, padded, respLen);
                        response = padded;
                    }

                    // A lone ACK means the terminal took the request, and reading goes on. In a
                    // do-while, continue jumps straight to the loop condition, so this branch and
                    // the mirror branches skip the 500 ms pause and do not count as retries.
                    if (response[0] == 0x06 && respLen == 1)
                    {
                        logging.WriteLog_1(log, "ACK RECEIVED", szOutFile);
                        verifyTxnResp = 1;
                        continue;
                    }
                    else if (response[0] == STX && response[4] == 0x11) // 0x11 is mirror Data Identifier
                    {
                        // Mirror frame starting with STX: the 0x11 identifier sits at byte 4 and
                        // 30 bytes of display text start at byte 5. "WRONG PIN" text is shown to
                        // the caller as "ENTER PIN".
                        if (fn.CmpBuf(response, String2Bytes("WRONG PIN"), 5, 0, 9) == 0)
                        {
                            MIRROR_MSG = "ENTER PIN";
                        }
                        else
                        {
                            MIRROR_MSG = MirrorFromFrame(response, 5);
                        }

                        logging.WriteLog_1(log, "MIRROR MSG RCVD - " + MIRROR_MSG, szOutFile);

                        verifyTxnResp = 1;
                        continue;
                    }
                    else if (response[0] == 0x06 && response[1] == STX && response[5] == 0x11) // 0x11 is mirror Data Identifier
                    {
                        // The same mirror frame with an ACK in front moves every offset up by one:
                        // identifier at byte 5, text at byte 6. Here "REENTER PIN" becomes "ENTER
                        // PIN".
                        if (fn.CmpBuf(response, String2Bytes("REENTER PIN"), 6, 0, 11) == 0)
                        {
                            MIRROR_MSG = "ENTER PIN";
                        }
                        else
                        {
                            MIRROR_MSG = MirrorFromFrame(response, 6);
                        }

                        logging.WriteLog_1(log, "MIRROR MSG RCVD - " + MIRROR_MSG, szOutFile);

                        verifyTxnResp = 1;
                        continue;
                    }
                    else
                    {
                        // verify the response packet if it contains the whole correct response - LRC check
                        int STX_index = 0;
                        // Finds the start of the reply frame: the first STX followed at offsets 3
                        // to 5 by three fixed bytes. When nothing matches, STX_index stays 0.
                        for (int i = 0; i < respLen; i++)
                        {
                            if (response[i] == STX && response[i + 3] == 82 && response[i + 4] == 83 && response[i + 5] == 80)
                            {
                                STX_index = i;
                                break;
                            }
                        }

                        // Finds the last ETX, scanning back from the end. When two ETX bytes sit
                        // together it steps back to the first, so ETX_index + 1 is where the LRC
                        // byte is expected.
                        int ETX_index = respLen - 1;
                        for (; ETX_index > 0; ETX_index--)
                        {
                            if (response[ETX_index] == ETX)
                            {
                                if (response[ETX_index - 1] == ETX) ETX_index--;
                                break;
                            }
                        }

                        // Checksum over the frame, bounded by STX_index + 1 and ETX_index. It is
                        // compared below with the byte after ETX.
                        byte retVerLRC = fn.CalcLRC(response, STX_index + 1, ETX_index);

                        // A frame is taken here when it starts with STX, has ETX at ETX_index and
                        // is not "MSG" in bytes 1 to 3, and when either its LRC matches or byte 1
                        // equals 0x02.
                        if (response[0] == STX && response[ETX_index] == ETX && fn.CmpBuf(response, String2Bytes("MSG"), 1, 0, 3) != 0)
                        {
                            if (response[ETX_index + 1] == retVerLRC || response[1] == 0x02)
                            {
                                fn.ClrIt(txnACK, 0, txnACK.Length);
                                fn.MoveIt(txnACK, response, 0, 0, respLen);

                                byte[] Trans_Amt_tmp = new byte[Trans_Amt1.Length];
                                fn.MoveIt(Trans_Amt_tmp, Trans_Amt1, 0, 0, Trans_Amt_tmp.Length);

                                // Trial parse with verification on. Copies of the reply and the
                                // amount are passed in, and the final parse after the loop uses
                                // response and Trans_Amt1 themselves. A result of 2 clears both
                                // buffers and reads again without using a retry. Any other result
                                // ends the loop as received.
                                int ret = ExtractResponse(txnACK, respLen, retBuffer, ecrType, ECR_No1, ECR_Recpt_No1, Trans_Amt_tmp, 1, Msg_ID1, log);
                                if (ret == 2)
                                {
                                    logging.WriteLog_1(log, "RETRY -- RESPONSE FROM TERMINAL NOT VERIFIED", szOutFile);
                                    fn.ClrIt(txnACK, 0, txnACK.Length);
                                    fn.ClrIt(response, 0, response.Length);
                                    continue; // reissue read for another response
                                }
                                else
                                {
                                    responseReceived = true;
                                    MIRROR_MSG = "Response Received  ";
                                    logging.WriteLog_1(log, "Response Received ", szOutFile);
                                    break;
                                }
                            }
                        }

                        // Frames not taken above are sorted here. An STX frame other than "MSG",
                        // for example one with a wrong LRC, sets a waiting message, and an STX
                        // frame with 0x01 0x01 at bytes 4 and 5 is logged as junk. Both then go on
                        // to the retry handling at verifyTxnResp.
                        if (response[0] == STX && fn.CmpBuf(response, String2Bytes("MSG"), 1, 0, 3) != 0)
                        {
                            MIRROR_MSG = "Waiting for valid response ";
                            logging.WriteLog_1(log, "Invalid Response Received ", szOutFile);
                        }
                        else if (response[0] == STX && response[4] == 0x01 && response[5] == 0x01)
                        {
                            logging.WriteLog_1(log, "Junk Data Received ", szOutFile);
                        }
                        else
                        {
                            //Check if the response contains Mirror message - This is to Read the 'Is card blocked Message'
                            if (response[0] == STX && response[4] == 0x11) // 0x11 is mirror Data Identifier
                            {
                                // Mirror frames that reach this point are handled as in the first
                                // mirror branch, except that "REENTER PIN" is the text mapped to
                                // "ENTER PIN".
                                if (fn.CmpBuf(response, String2Bytes("REENTER PIN"), 5, 0, 11) == 0)
                                {
                                    MIRROR_MSG = "ENTER PIN";
                                }
                                else
                                {
                                    MIRROR_MSG = MirrorFromFrame(response, 5);
                                }
                                logging.WriteLog_1(log, "MIRROR MSG RCVD - " + MIRROR_MSG, szOutFile);
                                verifyTxnResp = 1;
                                continue;
                            }

                            // While the terminal is asking for a PIN, other data is read past with
                            // no NAK and no retry count.
                            if (MIRROR_MSG.Trim() == "ENTER PIN" && respLen > 0)
                            {
                                continue;
                            }

                            // Each of the first four unusable replies gets a NAK (0x15) plus a log
                            // of the computed LRC and the raw bytes. If the NAK cannot be written
                            // the link is reopened, and a failed reopen ends the call with 6.
                            if (retry_5 < 4)
                            {
                                errVal = comms.SendData(log, szOutFile, new byte[1] { 0x15 }, 1);
                                logging.WriteLog_1(log, "(SENT NAK)LRC ERROR IN TXN RESPONSE", szOutFile);
                                logging.WriteLog_1(log, "DLL LRC = " + fn.HexToAscString2(new byte[1] { retVerLRC }, 1) + "   DATA LEN : " + respLen.ToString(), szOutFile);
                                logging.WriteLog_1(log, "RAW DATA= " + fn.HexToAscString2(response, respLen), szOutFile);

                                if (errVal != 1)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    logging.WriteLog_1(log, "CANNOT SEND NAK - TXN END", szOutFile);
                                    if (comms.OpenConnection(log, szOutFile) != 1)
                                    {
                                        retry_5 = 5;
                                        logging.WriteLog_1(log, "CANNOT OPEN PORT AGAIN; ENDING TRANSACTION - RETURN 0x06", szOutFile);

                                        fnMirrorMsgCount = 0;
                                        MIRROR_MSG = "TRANSACTION END";
                                        IN_START_SEND = 0;

                                        return 6;
                                    }
                                }

                            }
                            else if (respLen >= 2 && response[0] == STX && response[respLen - 2] == ETX)
                            {
                                // Once retry_5 has reached 4, a reply that starts with STX and has
                                // ETX as its second-to-last byte is accepted here, even though the
                                // checks above rejected it.
                                responseReceived = true;
                                MIRROR_MSG = "Response Received ";
                                break;
                            }

                        }

                        // Every pass that gets here without continue or break counts one retry. On
                        // the first one a NAK is sent. While the count is under 5, the link is
                        // reopened if nothing was read, the resend request STX 0x0F ETX is
                        // written, and verifyEcrNo is set so that a 0 from the final parse becomes
                        // 0xf0. A failed write reopens the link, and a failed reopen sets retry_5
                        // to 5 to end the loop.
                        if (verifyTxnResp == 0)
                        {
                            logging.WriteLog_1(log, "RCVD SOME DATA; NOT GOOD RESPONSE; TRY AGAIN", szOutFile);
                            if (retry_5 == 0)
                            {
                                errVal = comms.SendData(log, szOutFile, new byte[1] { 0x15 }, 1);
                            }
                            retry_5++;
                            if (retry_5 < 5)
                            {
                                logging.WriteLog_1(log, "AS THE RETRY COUNTER IS < 5 WILL ASK THE TERMINAL TO SEND RESPONSE AGAIN", szOutFile);

                                if (respLen == 0)
                                {
                                    logging.WriteLog_1(log, "RCVD 0 BYTES; MAY BE ISSUE WITH SERIAL PORT, CLOSE N OPEN AGAIN ############", szOutFile);
                                    comms.CloseConnection(log, szOutFile, 1);
                                    comms.OpenConnection(log, szOutFile);
                                }

                                errVal = comms.SendData(log, szOutFile, new byte[3] { STX, 0x0F, ETX }, 3);
                                verifyEcrNo = 1;

                                if (errVal != 3)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    logging.WriteLog_1(log, "ERROR SENDING RETRY REQUEST TO TERMINALS; WILL TRY TO OPEN CONNECTION AGAIN", szOutFile);
                                    if (comms.OpenConnection(log, szOutFile) != 1)
                                    {
                                        retry_5 = 5;
                                        logging.WriteLog_1(log, "CANNOT OPEN COMM PORT AGAIN; ENDING TRANSACTION", szOutFile);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    retry_5++;
                    if (retry_5 < 5)
                    {
                        logging.WriteLog_1(log, "AS THE RETRY COUNTER IS < 5 (err!=2) WILL ASK THE TERMINAL TO SEND RESPONSE AGAIN", szOutFile);

                        if (respLen == 0)
                        {
                            logging.WriteLog_1(log, "RCVD 0 BYTES; MAY BE ISSUE WITH SERIAL PORT, CLOSE N OPEN AGAIN ############", szOutFile);
                            comms.CloseConnection(log, szOutFile, 1);
                            comms.OpenConnection(log, szOutFile);
                        }

                        errVal = comms.SendData(log, szOutFile, new byte[3] { STX, 0x0F, ETX }, 3);
                        verifyEcrNo = 1;

                        if (errVal != 3)
                        {
                            comms.CloseConnection(log, szOutFile, 1);
                            logging.WriteLog_1(log, "ERROR SENDING RETRY REQUEST TO TERMINALS; WILL TRY TO OPEN CONNECTION AGAIN", szOutFile);
                            if (comms.OpenConnection(log, szOutFile) != 1)
                            {
                                retry_5 = 5;
                                logging.WriteLog_1(log, "CANNOT OPEN PORT AGAIN; ENDING TRANSACTION", szOutFile);
                            }
                        }
                    }
                    else logging.WriteLog_1(log, "WAITED 2 MINS & NO RESPONSE YET; SEEMS LIKE A PROBLEM; EXITING", szOutFile);
                }
                // Pause before the next read. Only passes that neither continue nor break reach
                // it.
                Thread.Sleep(500);
            }
            while (responseReceived == false && retry_5 < 5);

            if (responseReceived == true)
            {
                if (errVal2 == 0)
                {
                    comms.CloseConnection(log, szOutFile, 1);
                    logging.WriteLog_1(log, "ERROR IN COMM PORT WHILE RECEIVING RESPONSE FOR TXN REQUEST:  - RETURN 0x05", szOutFile);

                    fnMirrorMsgCount = 0;
                    MIRROR_MSG = "TRANSACTION END";
                    IN_START_SEND = 0;

                    return 5;
                }
                else
                {
                    logging.WriteLog_1(log, "RESPONSE FOR TXN REQUEST RECEIVED OK", szOutFile);

                    // The terminal gets an ACK for its reply before parsing starts. If that write
                    // fails the call ends with 6 and nothing is copied to oBfr.
                    errVal = comms.SendData(log, szOutFile, new byte[1] { 0x06 }, 1); // Send ACK for Response
                    if (errVal != 1)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        logging.WriteLog_1(log, "ERROR IN SENDING ACK FOR TXN RESPONSE:  - RETURN 0x06", szOutFile);

                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;

                        return 6;
                    }

                    logging.WriteLog_1(log, "SENT ACK FOR TXN RESPONSE", szOutFile);

                    //STATUS
                    int ret = ExtractResponse(response, respLen, retBuffer, ecrType, ECR_No1, ECR_Recpt_No1, Trans_Amt1, verifyEcrNo, Msg_ID1, log);
                    // Final parse of the accepted reply into retBuffer. When a resend was
                    // requested, a 0 result means the resent reply did not verify, and the call
                    // ends with 0xf0 before any copy.
                    if (ret == 0 && (verifyEcrNo == 1))
                    {
                        logging.WriteLog_1(log, "RETRY RESPONSE FROM TERMINAL NOT VERIFIED", szOutFile);
                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;
                        return 0xf0;
                    }

                    // retBuffer starts with a two-byte big-endian length that is used only for the
                    // log line. For example, bytes 0x01 0x2C give 300, and logging starts at byte
                    // 2. The value is capped at 19998 so the logged range stays inside retBuffer.
                    int ret_Len = retBuffer[0];
                    ret_Len <<= 8;
                    ret_Len |= retBuffer[1];
                    if (ret_Len > retBuffer.Length - 2) ret_Len = retBuffer.Length - 2;
                    // The parse result is the number of bytes copied to oBfr, clamped to at least
                    // 0 and to both buffer sizes. For example, a result of 25000 with a 20000-byte
                    // oBfr copies 20000.
                    if (ret < 0) ret = 0;
                    if (ret > retBuffer.Length) ret = retBuffer.Length;
                    if (ret > oBfr.Length) ret = oBfr.Length;
                    logging.WriteLog_1(log, fn.ByteArrToString_utf(retBuffer, 2, ret_Len), szOutFile);
                    logging.WriteLog_1(log, "########## B4 COPYING RESPONSE BYTES (" + ret_Len.ToString() + ") TO RESPONSE BUFFER ###########", szOutFile);
                    fn.MoveIt(oBfr, retBuffer, 0, 0, ret);

                    logging.WriteLog_1(log, "COPIED RESPONSE BYTES TO RESPONSE BUFFER", szOutFile);
                    comms.CloseConnection(log, szOutFile, 1);

                    // Bytes 7 to 9 of the raw reply are compared with three fixed values that the
                    // log calls a cancel. Such a reply still has its parsed data copied, but the
                    // call returns 7 instead of 0xff.
                    if (response[7] == 0x43 && response[8] == 0x41 && response[9] == 0x4E)
                    {
                        logging.WriteLog_1(log, "RECEIVED CANCEL AS TXN RESPONSE - RETURN 0x07", szOutFile);
                        MIRROR_MSG = "RECEIVED CANCEL FROM TERMINAL";

                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;

                        return 7;
                    }
                    else
                    {
                        logging.WriteLog_1(log, "TXN RESPONSE RECEIVED OK - RETURN 0xFF", szOutFile);

                        MIRROR_MSG = "TXN RESPONSE RECEIVED OK";
                        fnMirrorMsgCount = 0;
                        MIRROR_MSG = "TRANSACTION END";
                        IN_START_SEND = 0;

                        return 0xff; //0xFF
                    }
                }
            }
            else
            {
                comms.CloseConnection(log, szOutFile, 1);
                logging.WriteLog_1(log, "ERROR IN RECEIVING TXN RESPONSE:  - RETURN 0x09", szOutFile);

                fnMirrorMsgCount = 0;
                MIRROR_MSG = "TRANSACTION END";
                IN_START_SEND = 0;

                return 9; //0x09
            }
        }

        /// <summary>
        /// Refills the shared input record used by the log header and by the field checks in
        /// Start_Send. The numbers are padded again with PadLeftZeroes to the same widths.
        /// Additional fields 2 to 5 are skipped when null and otherwise copied with the length
        /// fn.StrLn gives within 24 bytes. Field 5 is copied a second time, with a 50-byte bound,
        /// into ECR_BranchCode when CheckAscii returns 1. Custom data is copied only when
        /// CustomDataLn is positive.
        /// </summary>
        private void ClearNGetInputData(InputData inp, byte[] MsgID, byte[] ECRNo, byte[] ECRRecptNo, byte[] TxnAmt, byte[] addfld1, byte[] addfld2,
                                               byte[] addfld3, byte[] addfld4, byte[] addfld5, byte[] CustomData, int CustomDataLn)
        {
            inp.clear();
            fn.MoveIt(inp.Msg_ID, MsgID, 0, 0, 3);
            fn.PadLeftZeroes(ECRNo, S_ECR_No, out inp.ECR_No);
            fn.PadLeftZeroes(ECRRecptNo, S_ECR_Recpt_No, out inp.ECR_Recpt_No);
            fn.PadLeftZeroes(TxnAmt, S_Trans_Amt, out inp.Trans_Amt);

            int fld_len;
            fn.MoveIt(inp.addfield1, addfld1, 0, 0, fn.StrLn(addfld1, 0, 24));

            fld_len = 0;
            if (addfld2 != null)
            {
                fld_len = fn.StrLn(addfld2, 0, 24);
                if (fld_len > 0)
                {
                    fn.MoveIt(inp.addfield2, addfld2, 0, 0, fld_len);
                }
            }

            fld_len = 0;
            if (addfld3 != null)
            {
                fld_len = fn.StrLn(addfld3, 0, 24);
                if (fld_len > 0)
                {
                    fn.MoveIt(inp.addfield3, addfld3, 0, 0, fn.StrLn(addfld3, 0, 24));
                }
            }

            fld_len = 0;
            if (addfld4 != null)
            {
                fld_len = fn.StrLn(addfld4, 0, 24);
                if (fld_len > 0)
                {
                    fn.MoveIt(inp.addfield4, addfld4, 0, 0, fn.StrLn(addfld4, 0, 24));
                }
            }

            fld_len = 0;
            if (addfld5 != null)
            {
                fld_len = fn.StrLn(addfld5, 0, 24);
                if (fld_len > 0)
                {
                    fn.MoveIt(inp.addfield5, addfld5, 0, 0, fn.StrLn(addfld5, 0, 24));
                }
            }

            if (addfld5 != null)
            {
                int ret_1 = fn.StrLn(addfld5, 0, 50);
                if (ret_1 > 0)
                {
                    int ret = fn.CheckAscii(addfld5, 0, ret_1);
                    if (ret == 1)
                    {
                        fn.MoveIt(inp.ECR_BranchCode, addfld5, 0, 0, fn.StrLn(addfld5, 0, 50));
                    }
                }
            }

            if (CustomDataLn > 0)
            {
                fn.MoveIt(inp.CustomData, CustomData, 0, 0, CustomDataLn);
            }
        }

        /// <summary>
        /// Builds one log line from the record in the form "TXN: ...; ECR NO: 007; ... ADD FIELD5:
        /// NONE; ". Each additional field is measured with fn.StrLn over at most 50 bytes and
        /// printed as NONE when that length is 0.
        /// </summary>
        private string PrepareHeaderForLog(InputData inp)
        {
            string str = "TXN: ";

            str += Bytes2String(inp.Msg_ID);
            str += "; ";

            str += "ECR NO: ";
            str += Bytes2String(inp.ECR_No);
            str += "; ";

            str += "ECR RCPT NO: ";
            str += Bytes2String(inp.ECR_Recpt_No);
            str += "; ";

            str += "TXN AMOUNT: ";
            str += Bytes2String(inp.Trans_Amt);
            str += "; ";

            str += "ADD FIELD1: ";

            int fldlen = fn.StrLn(inp.addfield1, 0, 50);
            if (fldlen > 0)
            {
                str += Bytes2String(inp.addfield1, 0, fldlen);
            }
            else
            {
                str += "NONE";
            }
            str += "; ";

            str += "ADD FIELD2: ";

            fldlen = fn.StrLn(inp.addfield2, 0, 50);
            if (fldlen > 0)
            {
                str += Bytes2String(inp.addfield2, 0, fldlen);
            }
            else
            {
                str += "NONE";
            }
            str += "; ";

            str += "ADD FIELD3: ";

            fldlen = fn.StrLn(inp.addfield3, 0, 50);
            if (fldlen > 0)
            {
                str += Bytes2String(inp.addfield3, 0, fldlen);
            }
            else
            {
                str += "NONE";
            }
            str += "; ";

            str += "ADD FIELD4: ";

            fldlen = fn.StrLn(inp.addfield4, 0, 50);
            if (fldlen > 0)
            {
                str += Bytes2String(inp.addfield4, 0, fldlen);
            }
            else
            {
                str += "NONE";
            }
            str += "; ";

            str += "ADD FIELD5: ";
            fldlen = fn.StrLn(inp.addfield5, 0, 50);
            if (fldlen > 0)
            {
                str += Bytes2String(inp.addfield5, 0, fldlen);
            }
            else
            {
                str += "NONE";
            }
            str += "; ";

            return str;
        }

        /// <summary>
        /// Alias that forwards to checkDevice2.
        /// </summary>
        public byte[] checkDevice3(string ipaddressOrPort)
        {
            return checkDevice2(ipaddressOrPort);
        }

        /// <summary>
        /// Sets the link with log level 1, then runs checkDeviceFn. It returns the 16-byte terminal
        /// ID on success, and null on failure or on an exception.
        /// </summary>
        public byte[] checkDevice2(string ipaddressOrPort)
        {
            bool ret = false;
            byte[] devTid = new byte[16];
            try
            {
                SetComms(1, ipaddressOrPort);
                ret = checkDeviceFn(out devTid);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in checkDevice2: " + e.Message);
                return null;
            }

            return (ret ? devTid : null);
        }

        /// <summary>
        /// Polled by the caller while a transaction runs. It returns whatever Start_Send or
        /// checkDeviceFn stored last.
        /// </summary>
        public static string mirrorMessage()
        {
            return MIRROR_MSG;
        }

        // The mirror text as the hex of the bytes the terminal sent, so Arabic (UTF-8) survives.
        public static string mirrorMessageArabic()
        {
            // MIRROR_MSG is read once so the comparison and the encoding work on the same value.
            // If it is still the instance MirrorFromFrame produced, the raw frame bytes are used,
            // because Encoding.ASCII turns every byte above 0x7F into '?'. Any other text, such as
            // "TRANSACTION END", is ASCII-encoded.
            string msg = MIRROR_MSG;
            byte[] ret = ReferenceEquals(msg, MIRROR_MSG_OF_BYTES) ? MIRROR_MSG_BYTES : String2Bytes(msg);
            return fn.HexToAscString2(ret, ret.Length);
        }

        // Keeps the 30 bytes of mirror text at pos beside the text that MIRROR_MSG is set to.
        private static string MirrorFromFrame(byte[] response, int pos)
        {
            // MIRROR_MSG_BYTES is stored before MIRROR_MSG_OF_BYTES, and the string is returned
            // for the caller to put into MIRROR_MSG, so the pair already matches when MIRROR_MSG
            // points at it. response must hold at least pos + 30 bytes, which Start_Send's padding
            // provides.
            byte[] msgBytes = new byte[30];
            fn.MoveIt(msgBytes, response, 0, pos, 30);
            MIRROR_MSG_BYTES = msgBytes;
            MIRROR_MSG_OF_BYTES = Bytes2String(response, pos, 30);
            return MIRROR_MSG_OF_BYTES;
        }

        /// <summary>
        /// Builds STX 0x0C ETX plus an LRC over bytes 1 and 2, and writes it on the current link
        /// without opening one. It does nothing when no link or no instance exists yet.
        /// </summary>
        public static void sendCancel()
        {
            byte[] cancelCmd = new byte[4];
            fn.MoveIt(cancelCmd, "\x02\x0C\x03", 0, 0, 3);
            cancelCmd[3] = fn.CalcLRC(cancelCmd, 1, 2);
            if (comms != null && ecrlib != null) comms.SendData(ecrlib.log, ecrlib.szOutFile, cancelCmd, 4);
        }

        /// <summary>
        /// Sends a check command until the terminal ACKs. On success tid holds 16 bytes of terminal
        /// ID when the reply carries one, and "TID UNAVAILABLE " otherwise. After opening the link
        /// it waits for Bluetooth the same way Start_Send does, and each failed write, failed read
        /// or non-ACK reply costs one try.
        /// </summary>
        public bool checkDeviceFn(out byte[] tid)
        {
            int numTries = 0;
            tid = String2Bytes("TID UNAVAILABLE ");
            // numTries is tested against maxTries before each attempt, so up to 10 failed
            // attempts, counted 0 to 9, are made before it returns false.
            int maxTries = 9;
            byte[] checkDevCmd = new byte[4];
            byte[] changeEcrDevCmd = new byte[S_ECR_Recpt_No];
            byte[] respMsgBuffer = new byte[2048];
            int transmitStatus = -1;

            try
            {
                Console.WriteLine("In checkDeviceFn(): 1 ");

                if (!Directory.Exists("Logs")) Directory.CreateDirectory("Logs");

                Console.WriteLine("In checkDeviceFn(): 1 ");
                Console.WriteLine("In checkDeviceFn(): szOutFile = " + szOutFile);
                // Puts the version line at the top of a day's log file when the file does not
                // exist yet.
                if (!File.Exists(szOutFile))
                {
                    File.WriteAllText(szOutFile, ECRLIB_VER + "\n");
                }

                Console.WriteLine("In checkDeviceFn(): 2 ");
                fn.ClrIt(checkDevCmd, 0, checkDevCmd.Length);
                fn.MoveIt(checkDevCmd, "\x02\x0B\x03", 0, 0, 3);
                checkDevCmd[3] = fn.CalcLRC(checkDevCmd, 1, 2);

                // DLL Version
                logging.WriteLog_1(log, "#=============== CustomDLL: " + ECRLIB_VER + " =============# [CHECK DEVICE] - " + commsType.ToString(), szOutFile);
                logging.WriteLog_1(log, "#=============== CustomDLL: " + ECRLIB_VER + " =============# [CHECK DEVICE] - " + commsType.ToString(), szOutFile_rcvd);

                // Clears the mirror text so a caller polling during the check does not see the
                // last transaction's text.
                MIRROR_MSG = "";

                if (comms.OpenConnection(log, szOutFile) != 1)
                {
                    comms.CloseConnection(log, szOutFile, 0);
                    return false;
                }

                if (commsType == COMMS_BT)
                {
                    int i = 0;
                    btConnStatus = comms.getBtConnStatus();
                    while (btConnStatus == false)
                    {
                        btConnStatus = comms.getBtConnStatus();
                        Thread.Sleep(1000);
                        ++i;
                        if (i >= 60) break;
                    }

                    btConnStatus = comms.getBtConnStatus();
                    if (btConnStatus == false)
                    {
                        logging.WriteLog_1(log, "BT CONNECTION FAILED", szOutFile);
                        return false;
                    }
                }

                while (true)
                {
                    if (numTries > maxTries)
                    {
                        comms.CloseConnection(log, szOutFile, 1);
                        return false;
                    }
                    logging.WriteLog_1(log, "CHECK DEVICE ATTEMPT - " + numTries.ToString(), szOutFile);

                    if (comms.SendData(log, szOutFile, checkDevCmd, 4) != 4)
                    {
                        logging.WriteLog_1(log, "CHKDEVICE WRITE FAILED", szOutFile);

                        if (numTries > maxTries)
                        {
                            comms.CloseConnection(log, szOutFile, 1);
                            return false;
                        }

                        numTries++;
                    }
                    else
                    {
                        logging.WriteLog_1(log, "CHKDEVICE SCRIPT WRITE OK", szOutFile);
                        // A reply starting with ACK is judged by its length. 17 bytes carry the
                        // terminal ID in bytes 1 to 16. 19 bytes add the terminal type at byte 17
                        // and a flag byte at byte 18, where bit 0 is direct entry and bit 1 is
                        // rest mode, as the log reads them. Any other length leaves no ID.
                        transmitStatus = comms.ReadData(log, szOutFile, out respMsgBuffer, 3, 0, 18);
                        if (transmitStatus <= 0)
                        {
                            logging.WriteLog_1(log, "CHKDEVICE READ FAILED", szOutFile);
                            if (numTries > maxTries)
                            {
                                comms.CloseConnection(log, szOutFile, 1);
                                return false;
                            }

                            numTries++;
                        }
                        else
                        {
                            if (respMsgBuffer[0] == 0x06)
                            {
                                if (transmitStatus == 17)
                                {
                                    fn.MoveIt(tid, respMsgBuffer, 0, 1, 16);
                                    logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID: " + Bytes2String(tid), szOutFile);
                                }
                                else if (transmitStatus == 19)
                                {
                                    logging.WriteLog_1(log, "ECR TYPE RCVD: " + respMsgBuffer[17].ToString() + ", DIRECT ENTRY: " + (((respMsgBuffer[18] & 0x01) == 0x01) ? 1 : 0).ToString()
                                                                                            + ", REST MODE: " + (((respMsgBuffer[18] & 0x02) == 0x02) ? 1 : 0).ToString(), szOutFile);
                                    fn.MoveIt(tid, respMsgBuffer, 0, 1, 16);
                                    logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID: " + Bytes2String(tid), szOutFile);

                                    // When the reported type differs from ecrType, or direct entry
                                    // is on, an 8-byte change command goes out with ecrType at
                                    // byte 4 and an LRC over bytes 1 to 6 at byte 7. A failed
                                    // write or read costs one try and starts again from the check
                                    // command. A non-ACK reply only skips the success log line,
                                    // and the method still returns true.
                                    if (respMsgBuffer[17] != ecrType || (respMsgBuffer[18] & 0x01) == 0x01)
                                    {
                                        fn.ClrIt(changeEcrDevCmd, 0, changeEcrDevCmd.Length);
                                        fn.MoveIt(changeEcrDevCmd, "\x02\x03\x0D", 0, 0, 8);
                                        changeEcrDevCmd[4] = (byte)ecrType;
                                        changeEcrDevCmd[7] = fn.CalcLRC(changeEcrDevCmd, 0x01, 0x06);

                                        // CHANGE COMMAND TO SET THE ECR MODES TO WHAT THE DLL HAS REQUESTED
                                        transmitStatus = comms.SendData(log, szOutFile, changeEcrDevCmd, 8);
                                        if (transmitStatus != 8)
                                        {
                                            logging.WriteLog_1(log, "CHANGE CONFIG WRITE FAILED", szOutFile);
                                            if (numTries > maxTries)
                                            {
                                                comms.CloseConnection(log, szOutFile, 1);
                                                return false;
                                            }

                                            numTries++;
                                            continue;
                                        }
                                        fn.ClrIt(respMsgBuffer, 0, respMsgBuffer.Length);

                                        transmitStatus = comms.ReadData(log, szOutFile, out respMsgBuffer, 3, 0, 18);
                                        if (transmitStatus <= 0)
                                        {
                                            logging.WriteLog_1(log, "CHANGE CONFIG READ FAILED", szOutFile);
                                            if (numTries > maxTries)
                                            {
                                                comms.CloseConnection(log, szOutFile, 1);
                                                return false;
                                            }

                                            numTries++;
                                            continue;
                                        }

                                        if (respMsgBuffer[0] == 0x06)
                                        {
                                            logging.WriteLog_1(log, "CHANGE CONFIG SUCCESS", szOutFile);
                                        }
                                    }
                                }
                                else
                                {
                                    fn.MoveIt(tid, "TID UNAVAILABLE ", 0, 0, 16);
                                    logging.WriteLog_1(log, "CHKDEVICE RCVD ACK OK TID absent", szOutFile);
                                }

                                // A Bluetooth link stays open after a good check. Other link types
                                // are closed.
                                if (commsType != COMMS_BT) comms.CloseConnection(log, szOutFile, 1);
                                return true;
                            }
                            else
                            {
                                logging.WriteLog_1(log, "CHKDEVICE RCV ACK FAILED - LEN(" + transmitStatus.ToString() + ") ERR  ", szOutFile);
                                if (numTries > maxTries)
                                {
                                    comms.CloseConnection(log, szOutFile, 1);
                                    return false;
                                }
                                numTries++;
                                // A reply that does not start with ACK costs one try and a
                                // 1-second pause before the check command is sent again.
                                Thread.Sleep(1000);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in checkDeviceFn: " + e.Message);
            }

            // The loop above leaves only by returning, so this point is reached only after an
            // exception. Non-Bluetooth links are closed, and false is returned.
            if (commsType != COMMS_BT)
                comms.CloseConnection(log, szOutFile, 0);
            logging.WriteLog_1(log, "=====================================================", szOutFile);
            return false;
        }

        /// <summary>
        /// ASCII conversions used throughout. Decoding turns bytes above 0x7F into '?', and the
        /// three-argument form throws for a range outside the array.
        /// </summary>
        private static byte[] String2Bytes(string s) { return Encoding.ASCII.GetBytes(s); }
        private static string Bytes2String(byte[] b) { return b == null ? "" : Encoding.ASCII.GetString(b); }
        private static string Bytes2String(byte[] b, int pos, int ln) { return Encoding.ASCII.GetString(b, pos, ln); }

        /// <summary>
        /// Returns the cached flag. The poll timer refreshes it only after BtConnect has started
        /// the timer, and the wait loops refresh it too.
        /// </summary>
        public bool getBtConnStatus()
        {
            return btConnStatus;
        }

        /// <summary>
        /// Asks the link directly instead of reading the cache, and returns 0 when no link exists.
        /// </summary>
        public int getBtConnStatus2()
        {
            if (comms != null)
                return comms.getBtConnStatus2();
            else
                return 0;
        }

        /// <summary>
        /// Closes the link only when it is Bluetooth. Other link types are left as they are.
        /// </summary>
        public void BtDisconnect()
        {
            if (comms != null)
            {
                if (comms.GetCommsType() == COMMS_BT) comms.CloseConnection(log, szOutFile, 0);
            }
        }

        /// <summary>
        /// Sets the link the same way a transaction does. For a Bluetooth link it opens the
        /// connection and starts the poll timer, so getBtConnStatus follows the link every 5
        /// seconds. An invalid destination leaves any earlier link in place, and that link is
        /// opened here if it is Bluetooth.
        /// </summary>
        public void BtConnect(string cm)
        {
            SetComms(1, cm);
            if (comms != null)
            {
                if (comms.GetCommsType() == COMMS_BT)
                {
                    comms.OpenConnection(log, szOutFile);
                    btConnTmr.Start();
                }
            }
        }
    }
}
