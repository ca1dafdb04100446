/*
 * Copies each character or string written through it to two writers, serializing writes to the
 * second writer with a lock on it.
 */
using System.IO;
using System.Text;

namespace SyleRio.Tests
{
    /// <summary>
    /// Writes what the app logs both to the console and to a test's own capture.
    /// </summary>
    internal class TeeWriter : TextWriter
    {
        private readonly TextWriter _a;
        private readonly TextWriter _b;

        public TeeWriter(TextWriter a, TextWriter b)
        {
            _a = a;
            _b = b;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            _a.Write(value);
            // Only the second writer is locked; the first is written without any lock.
            lock (_b)
            {
                _b.Write(value);
            }
        }

        public override void Write(string value)
        {
            _a.Write(value);
            lock (_b)
            {
                _b.Write(value);
            }
        }

        public override void WriteLine(string value)
        {
            // Appends a bare "\n" rather than NewLine, and sends text plus newline as one Write,
            // so each writer gets it in a single call.
            Write(value + "\n");
        }
    }
}
