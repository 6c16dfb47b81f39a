// Stand-in for the TelnetExpect library, which NuGet does not serve: only the members that
// Sagem calls, written from those calls.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace TelnetExpect
{
    /// <summary>
    /// Waits for text from a stream and sends lines to it. What came after a match is kept for the
    /// next Expect.
    /// </summary>
    public class Expector : IDisposable
    {
        private readonly Stream stream;
        private string received = "";

        public TimeSpan ExpectTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public Expector(Stream stream)
        {
            this.stream = stream;
        }

        public void Expect(string text)
        {
            DateTime end = DateTime.UtcNow + ExpectTimeout;
            byte[] bytes = new byte[1024];
            int at;
            try
            {
                while ((at = received.IndexOf(text, StringComparison.Ordinal)) < 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        throw new TimeoutException("Expected text did not arrive: " + text);
                    }
                    stream.ReadTimeout = left;
                    int n = stream.Read(bytes, 0, bytes.Length);
                    if (n == 0)
                    {
                        throw new EndOfStreamException("Stream ended before the expected text: " + text);
                    }
                    received += Encoding.ASCII.GetString(bytes, 0, n);
                }
            }
            finally
            {
                stream.ReadTimeout = Timeout.Infinite;
            }
            received = received.Substring(at + text.Length);
        }

        public void SendLine(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>The stream stays open: it belongs to the caller.</summary>
        public void Dispose()
        {
        }
    }
}
