using System;
using System.Collections.Generic;
using System.IO;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// A read-only stream that reads the added streams one after another, as one request body (WebApiCore.ImportStream: the
    /// parameter header, then the data).
    /// </summary>
    public class MultiStream : Stream
    {
        private readonly Queue<Stream> _streams = new Queue<Stream>();

        /// <summary>
        /// Adds a stream to read after the ones added before. A memory stream is read from its start, also when its writer has
        /// closed it already.
        /// </summary>
        public void AddStream(Stream stream)
        {
            _streams.Enqueue(stream is MemoryStream memoryStream ? new MemoryStream(memoryStream.ToArray(), false) : stream);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_streams.Count > 0)
            {
                var read = _streams.Peek().Read(buffer, offset, count);
                if (read > 0)
                    return read;
                _streams.Dequeue();
            }
            return 0;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
