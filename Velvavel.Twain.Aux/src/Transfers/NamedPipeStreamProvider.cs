/*
 * Hands the native-transfer writer its stream. When the session has a pending sink, the stream is
 * a pipe connection to it; otherwise it is a fresh memory stream. Either one is registered with
 * the session before it is returned. Both are wrapped so that every write adds to the session's
 * byte count. A pipe write that would take the count past the sink's MaxBytes is refused before
 * any of its bytes go out.
 */
using System;
using System.IO;

using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {
    /// <summary>
    /// The stream a native transfer is written to: the client's pending pipe, or a memory stream
    /// when the client gave none. Either is recorded in the transfer session, which counts the
    /// bytes and keeps the memory copy.
    /// </summary>
    public sealed class NamedPipeStreamProvider : IStreamProvider {
        private readonly TransferSession _session;

        public NamedPipeStreamProvider(TransferSession session) {
            _session=session??throw new ArgumentNullException(nameof(session));
        }

        public Stream GetStream() {
            NativeSinkDto sink=_session.PendingSink;
            if(sink!=null) {
                var pipe=new CountingStream(NativePipeClientWriter.Connect(sink), _session, sink.MaxBytes);
                _session.SetPipeStream(pipe);
                return pipe;
            }
            var memory=new MemoryStream();
            _session.SetMemoryStream(memory);
            // A limit of 0 turns the size check off, so memory transfers are never refused for
            // size.
            return new CountingStream(memory, _session, 0);
        }

        private sealed class CountingStream : Stream {
            private readonly Stream _inner;
            private readonly TransferSession _session;
            private readonly long _maxBytes;

            public CountingStream(Stream inner, TransferSession session, long maxBytes) {
                _inner=inner;
                _session=session;
                _maxBytes=maxBytes;
            }

            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => _inner.CanSeek;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position=value; }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
            public override void SetLength(long value) => _inner.SetLength(value);

            public override void Write(byte[] buffer, int offset, int count) {
                // The check uses the session's running total, so with a limit of 1000 and 900
                // bytes already written, a 200-byte write is rejected whole and the total stays at
                // 900.
                if(_maxBytes>0&&_session.BytesWritten+count>_maxBytes) {
                    throw new InvalidDataException("The image exceeds the client's limit of "+_maxBytes+" bytes.");
                }
                _inner.Write(buffer, offset, count);
                // Counted only after the inner write returns, so a write that throws adds nothing.
                _session.AddBytes(count);
            }

            /// <summary>
            /// Disposing the wrapper also closes the pipe or memory stream it wraps.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if(disposing) {
                    _inner.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
