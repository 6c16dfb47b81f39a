// Stand-in for the TelnetExpect library, which NuGet does not serve: only the members that
// Sagem calls, written from those calls.
using System;
using System.IO;

namespace TelnetExpect
{
    public enum TelnetOption
    {
        Echo = 1
    }

    /// <summary>
    /// Telnet over another stream: Read gives the peer's data without its commands and refuses
    /// every option the peer offers or asks for; Write doubles the byte 255.
    /// </summary>
    public class TelnetStream : Stream
    {
        private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240;

        private enum State { Data, Command, Option, Sub, SubCommand }

        private readonly Stream inner;
        private State state = State.Data;
        private byte verb;

        public TelnetStream(Stream inner)
        {
            this.inner = inner;
        }

        public void SetRemoteMode(TelnetOption option, bool on)
        {
            inner.Write(new byte[] { IAC, on ? DO : DONT, (byte)option }, 0, 3);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] raw = new byte[count];
            int n = 0;
            // A chunk of commands alone gives no data, so read on rather than report end of stream.
            while (n == 0)
            {
                int got = inner.Read(raw, 0, count);
                if (got == 0)
                {
                    return 0;
                }
                for (int i = 0; i < got; i++)
                {
                    byte b = raw[i];
                    switch (state)
                    {
                        case State.Data:
                            if (b == IAC) state = State.Command;
                            else buffer[offset + n++] = b;
                            break;
                        case State.Command:
                            state = State.Data;
                            if (b == IAC) buffer[offset + n++] = b;
                            else if (b >= WILL && b <= DONT) { verb = b; state = State.Option; }
                            else if (b == SB) state = State.Sub;
                            break;
                        case State.Option:
                            state = State.Data;
                            if (verb == DO) inner.Write(new byte[] { IAC, WONT, b }, 0, 3);
                            if (verb == WILL) inner.Write(new byte[] { IAC, DONT, b }, 0, 3);
                            break;
                        case State.Sub:
                            if (b == IAC) state = State.SubCommand;
                            break;
                        case State.SubCommand:
                            state = b == SE ? State.Data : State.Sub;
                            break;
                    }
                }
            }
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            MemoryStream escaped = new MemoryStream();
            for (int i = offset; i < offset + count; i++)
            {
                if (buffer[i] == IAC) escaped.WriteByte(IAC);
                escaped.WriteByte(buffer[i]);
            }
            inner.Write(escaped.ToArray(), 0, (int)escaped.Length);
        }

        public override bool CanTimeout => inner.CanTimeout;
        public override int ReadTimeout { get => inner.ReadTimeout; set => inner.ReadTimeout = value; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
