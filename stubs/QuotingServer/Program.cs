// Stand-in for the quoting site's upload endpoint: an HttpListener on the prefix given (for example
// http://127.0.0.1:8765/upload/). A POST with an Authorization header and a multipart file part gets
// {"fileName": ..., "bytes": ...} computed from what arrived; one without the header gets 401.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuotingServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Quoting stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    Answer(await listener.GetContextAsync());
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            string reply = "";
            if (context.Request.Headers["Authorization"] == null)
            {
                context.Response.StatusCode = 401;
            }
            else
            {
                // Latin-1 maps each byte to one character, so lengths count bytes.
                Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
                string body = new StreamReader(context.Request.InputStream, latin1).ReadToEnd();
                string boundary = "--" + Regex.Match(context.Request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
                string part = body.Split(new[] { boundary }, StringSplitOptions.None)[1];
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string fileName = Regex.Match(part.Substring(0, headerEnd), "filename=\"?([^\";\r\n]+)").Groups[1].Value;
                int bytes = part.Length - headerEnd - "\r\n\r\n".Length - "\r\n".Length;
                reply = JsonConvert.SerializeObject(new { fileName = fileName, bytes = bytes });
                Console.WriteLine($"Upload {fileName} {bytes} bytes");
            }
            byte[] buffer = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }
    }
}
