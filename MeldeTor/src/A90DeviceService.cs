/*
 * Serves ECRLIB over HTTP. Start registers the localhost prefix, starts the listener and launches
 * a background accept loop. Stop closes the listener, which makes the loop's blocking GetContext
 * throw and end. Each accepted context runs Serve on its own background thread. Serve picks the
 * work by path alone, reads the JSON body for /check and /transaction, and ends by writing one
 * status code and one JSON object built from what its branches set. Transaction chooses between
 * the two ECRLIB transaction calls and turns the terminal's length-prefixed, semicolon-separated
 * reply into named fields and a ReceiptData, with Value turning every body field into text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using dotNET_ECRLIB;

namespace MeldeTor
{
    /// <summary>
    /// The MeldeTorv2 service: puts ECRLIB at a till's disposal over HTTP on localhost:9000.
    /// POST /transaction, /check and /cancel; JSON in and out; each request on its own thread.
    /// </summary>
    public class A90DeviceService
    {
        /// <summary>
        /// HttpListener needs the trailing slash on a prefix and then takes every path under it, so
        /// unknown paths reach Serve and get its 404 answer.
        /// </summary>
        const string PREFIX = "http://localhost:9000/";

        /// <summary>
        /// Created by Start and closed by Stop; Stop has to follow Start, since the field is null
        /// until then.
        /// </summary>
        private HttpListener listener;

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(PREFIX);
            listener.Start();
            // A background thread, so the accept loop does not keep the process alive once the
            // host returns.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives; once Stop closes the listener it
                    // throws, and the catch below ends this thread.
                    HttpListenerContext context = listener.GetContext();
                    // context is declared inside the loop, so each lambda captures its own request
                    // rather than a variable that the next iteration overwrites.
                    new Thread(() => Serve(context)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was closed by Stop()
            }
        }

        private void Serve(HttpListenerContext context)
        {
            // Stays 200 unless a branch below sets 400, 404 or 502; Transaction sets 502 through
            // its ref parameter.
            int status = 200;
            object answer;
            // AbsolutePath excludes the query string, and the HTTP method is never looked at, so
            // the path alone picks the branch.
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (path == "/cancel")
                {
                    // This path needs no body or address: the body is never read here, and
                    // sendCancel is called on the class rather than on GetInstance().
                    ECRLIB.sendCancel();
                    answer = new { cancel = "sent" };
                }
                else if (path != "/transaction" && path != "/check")
                {
                    status = 404;
                    answer = new { error = "no such request: " + path };
                }
                else
                {
                    // An empty body, or one that is not a JSON object (an array, a string), throws
                    // JsonException and ends as 400 below; the literal null gives a null
                    // dictionary, which Value treats as having no fields.
                    Dictionary<string, JsonElement> body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(context.Request.InputStream);
                    string address = Value(body, "address");
                    // Value gives "" for a missing, null or empty address, so all three answer 400
                    // before any terminal call.
                    if (string.IsNullOrEmpty(address))
                    {
                        status = 400;
                        answer = new { error = "address is missing" };
                    }
                    else if (path == "/check")
                    {
                        // A null tid means no terminal answered (connected false, tid null);
                        // otherwise its bytes are shown as ASCII text.
                        byte[] tid = ECRLIB.GetInstance().checkDevice2(address);
                        answer = new { connected = tid != null, tid = tid == null ? null : Encoding.ASCII.GetString(tid) };
                    }
                    else
                    {
                        // status goes by reference because Transaction is the branch that can fail
                        // after the terminal call, with 502.
                        answer = Transaction(body, address, ref status);
                    }
                }
            }
            catch (JsonException e)
            {
                status = 400;
                answer = new { error = "the body is not JSON: " + e.Message };
            }

            // UnsafeRelaxedJsonEscaping writes non-ASCII text, such as Arabic receipt lines, as
            // UTF-8 rather than as escape sequences.
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(answer, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            try
            {
                // Status and content type are set before the first write to OutputStream, since
                // that write starts sending the headers.
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(json);
                context.Response.Close();
            }
            catch (ObjectDisposedException)
            {
                // HttpListener has answered this request itself (411 for a POST with no length)
            }
        }

        /// <summary>
        /// Returns the object to serialize and sets status to 502 when the terminal gave no reply;
        /// the receipt's field names come from ReceiptData's properties.
        /// </summary>
        private static object Transaction(Dictionary<string, JsonElement> body, string address, ref int status)
        {
            // msg_id and the additional fields go to DllNative as NUL-ended strings
            byte[] Text(string name) => Encoding.UTF8.GetBytes(Value(body, name) + "\0");
            // Numeric fields go without a NUL. A missing field gives an empty array, and a JSON
            // number such as 1250 arrives as its raw text "1250".
            byte[] Digits(string name) => Encoding.ASCII.GetBytes(Value(body, name));

            string billNo = Value(body, "bill_no");
            // An absent or empty bill_no calls StartAUCECRTran; any other value goes as ASCII
            // bytes to StartAUCECRTranWithBillNo, with the other arguments unchanged.
            byte[] response = string.IsNullOrEmpty(billNo)
                ? ECRLIB.GetInstance().StartAUCECRTran(Text("msg_id"), Digits("ecr_no"), Digits("ecr_receipt_no"), Digits("amount"),
                    Text("field1"), Text("field2"), Text("field3"), Text("field4"), Text("field5"), address, 1)
                : ECRLIB.GetInstance().StartAUCECRTranWithBillNo(Text("msg_id"), Digits("ecr_no"), Digits("ecr_receipt_no"), Digits("amount"),
                    Text("field1"), Text("field2"), Text("field3"), Text("field4"), Text("field5"), address, 1, Encoding.ASCII.GetBytes(billNo));

            // The reply starts with a two-byte big-endian text length. For example, bytes 0x01
            // 0x2C give 300, so the text is response[2..301]; 0 means the terminal sent nothing.
            int len = (response[0] << 8) | response[1];
            if (len == 0)
            {
                status = 502;
                return new { error = "no response from the terminal" };
            }

            // msg_id; ecr_no; ecr_receipt_no; amount; response_code; then the receipt fields in ReceiptData's order
            string[] fields = Encoding.UTF8.GetString(response, 2, len).Split(';');
            ReceiptData receipt = new ReceiptData();
            PropertyInfo[] properties = typeof(ReceiptData).GetProperties();
            // Fills properties in order from fields[5] and stops at whichever list ends first: 44
            // fields fill 39 properties, and with fewer fields the later properties keep their
            // defaults.
            for (int i = 0; i < properties.Length && 5 + i < fields.Length; i++)
                properties[i].SetValue(receipt, fields[5 + i]);

            return new { msg_id = fields[0], ecr_no = fields[1], ecr_receipt_no = fields[2], amount = fields[3], response_code = fields[4], receipt };
        }

        // a field of the body as text: a string as it is, a number as written
        private static string Value(Dictionary<string, JsonElement> body, string name)
        {
            // A null dictionary (the body was JSON null), a missing key and a JSON null all give
            // ""; the callers test for empty, not for null.
            if (body == null || !body.TryGetValue(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return "";
            // Other kinds come back as raw JSON: 1250 gives "1250", true gives "true", and an
            // object gives its JSON text.
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }
    }
}
