/*
 * Tracks the output stream of one native image transfer, either an in-memory buffer or a pipe, and
 * keeps the results of the last finished transfer. Set one of the streams first and call AddBytes
 * as data is written. Then call Complete, which closes the stream and, for memory transfers,
 * copies the buffer into LastNativeBytes. Reset additionally clears those kept results.
 */
using System.IO;

using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {

    /// <summary>
    /// Holds state for a single native or file image transfer.
    /// </summary>
    public sealed class TransferSession {

        private Stream _currentStream;
        private MemoryStream _memoryStream;

        public NativeImageFormat Format { get; set; }
        public NativeSinkDto PendingSink { get; set; }

        /// <summary>Last completed native stream, kept alive after sink release.</summary>
        public byte[] LastNativeBytes { get; private set; }
        public FileInfoDto LastFile { get; set; }

        /// <summary>Whether the last native transfer used the named pipe writer.</summary>
        public bool LastTransferUsedPipe { get; private set; }
        public long BytesWritten { get; private set; }

        /// <summary>
        /// LastNativeBytes is not cleared here, so it keeps the previous transfer's bytes until
        /// Complete replaces them.
        /// </summary>
        public void SetMemoryStream(MemoryStream stream) {
            _currentStream = stream;
            _memoryStream = stream;
            LastTransferUsedPipe = false;
            BytesWritten = 0;
        }

        /// <summary>
        /// With _memoryStream null, Complete leaves LastNativeBytes unchanged after a pipe
        /// transfer.
        /// </summary>
        public void SetPipeStream(Stream stream) {
            _currentStream = stream;
            _memoryStream = null;
            LastTransferUsedPipe = true;
            BytesWritten = 0;
        }

        public void Complete() {
            Stream stream = _currentStream;
            _currentStream = null;
            if(stream!=null) {
                // Flush and dispose errors are swallowed so that the snapshot and the clearing of
                // the sink still run.
                try { stream.Flush(); } catch { }
                try { stream.Dispose(); } catch { }
            }

            if(_memoryStream!=null) {
                // MemoryStream.ToArray still works after disposal, so this snapshot holds the
                // bytes that were written.
                try { LastNativeBytes=_memoryStream.ToArray(); }
                catch { LastNativeBytes=null; }
                _memoryStream=null;
            }

            PendingSink=null;
        }

        public void Reset() {
            Complete();
            LastNativeBytes=null;
            LastFile=null;
            BytesWritten=0;
        }

        /// <summary>
        /// BytesWritten grows only through this call, which adds the caller's count as given.
        /// </summary>
        public void AddBytes(int count) {
            BytesWritten+=count;
        }
    }
}
