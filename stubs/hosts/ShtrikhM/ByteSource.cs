// Stand-in for a Shtrikh-M fiscal printer (not the product): the bytes coming in from the host,
// read on a thread of their own so that the protocol can wait for the next byte with a timeout.
using System.Collections.Concurrent;

namespace ShtrikhMHost
{
    public sealed class ByteSource
    {
        public const int TimedOut = -1;
        public const int Ended = -2;

        private readonly BlockingCollection<byte[]> chunks = new BlockingCollection<byte[]>();
        private byte[] current;
        private int position;

        public ByteSource(Stream input)
        {
            var reader = new Thread(() =>
            {
                var buffer = new byte[4096];
                try
                {
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        chunks.Add(buffer[..count]);
                    }
                }
                catch (Exception)
                {
                    // A closed connection or device ends the input like end of stream.
                }
                chunks.CompleteAdding();
            })
            { IsBackground = true };
            reader.Start();
        }

        /// <summary>The next byte, TimedOut when none came within timeoutMs, Ended after the last one.</summary>
        public int Read(int timeoutMs)
        {
            if (current == null || position >= current.Length)
            {
                try
                {
                    if (!chunks.TryTake(out current, timeoutMs))
                    {
                        return chunks.IsCompleted ? Ended : TimedOut;
                    }
                }
                catch (InvalidOperationException)
                {
                    return Ended;
                }
                position = 0;
            }
            return current[position++];
        }
    }
}
