/*
 * Turns each image of a TWAIN acquisition into a TransferResult by reacting to the host's transfer
 * hooks, with the path chosen by the TransferMode captured in BeginAcquire. Native and the two
 * TIFF modes read the image from a named pipe server whose sink is handed to the host. Memory and
 * MemoryFile assemble the chunks with MemoryTransferAssembler, and File reads the file the host
 * wrote. BeginAcquire must run first because it resets per-acquisition state, and the hooks must
 * arrive in order, since one hook creates the pipe or assembler that a later one reads. Every
 * outcome, success or error, goes through SetResult.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Transfers;

namespace Velvavel.Twain.Aux.Client {
    internal sealed class AutomaticTransferCoordinator : IClientTransferCoordinator, IAsyncDisposable {
        private readonly TwainAuxClientOptions _options;
        private readonly ITwainHost _host;
        /// <summary>
        /// Default target for File and MemoryFile outputs, created on demand before writing, and
        /// the boundary outside which transferred files are never deleted.
        /// </summary>
        private readonly String _transferDirectory;
        /// <summary>
        /// Passed to every pipe server created here.
        /// </summary>
        private readonly String _hostSid;
        /// <summary>
        /// Used only to fill TransferOptions.ClientUserSid when the request leaves it null.
        /// </summary>
        private readonly String _clientSid;
        private TransferMode _mode;
        private NativeImageFormat _format;
        /// <summary>
        /// The caller's TransferOptions as given, possibly null; limits and timeouts fall back to
        /// _options when it or the field is null.
        /// </summary>
        private TransferOptions _transfer;
        /// <summary>
        /// One pipe server at a time, shared by Native, MemoryTiff and MemoryMultipageTiff, and
        /// disposed and cleared when its image or acquisition finishes.
        /// </summary>
        private NativePipeServer _nativeServer;
        /// <summary>
        /// Pending pipe read; null means no read was started for the current image.
        /// </summary>
        private Task<TransferResult> _nativeRead;
        private MemoryTransferAssembler _assembler;
        /// <summary>
        /// Set only when native pipe setup throws; OnEndXferAsync then asks the host for the image
        /// bytes instead of reading a pipe.
        /// </summary>
        private Boolean _nativeFallback;
        private Boolean _disposed;

        public AutomaticTransferCoordinator(TwainAuxClientOptions options,ITwainHost host,String transferDirectory,String hostSid,String clientSid) {
            this._options=options;
            this._host=host;
            this._transferDirectory=transferDirectory;
            this._hostSid=hostSid;
            this._clientSid=clientSid;
        }

        public event EventHandler<TransferResult> TransferCompleted;
        public TransferResult LastTransfer { get; private set; }

        /// <summary>
        /// Resets per-image state and completes request.Transfer before it goes to the host.
        /// _format is read before any defaulting, so a request without Transfer takes
        /// _options.NativeFormat. _transfer keeps the original reference, so when the caller passed
        /// none it stays null and later lookups use _options, not the TransferOptions created
        /// below.
        /// </summary>
        public void BeginAcquire(AcquireRequest request) {
            this._mode=request.Mode;
            this._format=request.Transfer?.NativeFormat??this._options.NativeFormat;
            this._transfer=request.Transfer;
            this._assembler=null;
            this._nativeFallback=false;
            this.LastTransfer=null;
            // Directory and SID are filled only when left null, while NativeFormat is always
            // overwritten so the host and this coordinator agree on the format.
            request.Transfer??=new TransferOptions();
            request.Transfer.TransferDirectory??=this._transferDirectory;
            request.Transfer.ClientUserSid??=this._clientSid;
            request.Transfer.NativeFormat=this._format;
        }

        public Task OnXferDoneAsync(XferDoneEventArgs args) {
            if(this._mode==TransferMode.Native) {
                // A sink already supplied elsewhere is left alone; no pipe is made, so neither
                // this hook nor OnEndXferAsync reports a result for that image.
                if(args.NativeSink!=null) {
                    return Task.CompletedTask;
                }

                try {
                    // The name is unique per image, e.g. "velvavel.twain.aux.<32 hex digits>.4"
                    // for image index 4.
                    String pipeName="velvavel.twain.aux."+Guid.NewGuid().ToString("N")+"."+args.Dto.ImageIndex;
                    Int64 maximumBytes=this._options.MaxNativeImageBytes;
                    Int32 connectTimeout=this._transfer?.PipeConnectTimeoutMs??this._options.PipeConnectTimeoutMs;
                    this._nativeServer=NativePipeServer.Create(pipeName,this._hostSid,this._format,maximumBytes,connectTimeout,true);
                    // Reading starts before the sink is handed to the host; OnEndXferAsync awaits
                    // this task.
                    this._nativeRead=this._nativeServer.StartRead();
                    args.NativeSink=this._nativeServer.Sink;
                }
                catch(Exception ex) {
                    // An error result is reported now; OnEndXferAsync then fetches the bytes from
                    // the host and that result replaces LastTransfer.
                    this._nativeFallback=true;
                    args.NativeSink=null;
                    this.SetResult(new TransferResult {
                        Mode=TransferMode.Native,
                        Format=this._format,
                        Error="Native pipe setup failed: "+ex.Message
                    });
                }

                return Task.CompletedTask;
            }

            if(this._mode==TransferMode.MemoryTiff) {
                // For MemoryTiff, OnSetupMemXferAsync creates the pipe and reading starts only here.
                // OnMemTiffCompletedAsync reports the result.
                if(this._nativeServer==null) {
                    this.SetResult(new TransferResult {
                        Mode=TransferMode.MemoryTiff,
                        Format=NativeImageFormat.Tiff,
                        Error="MemXfer TIFF pipe was not created during SetupMemXfer."
                    });
                    return Task.CompletedTask;
                }

                this._nativeRead=this._nativeServer.StartRead();
                return Task.CompletedTask;
            }

            // Multi-page reading starts in OnMemMultipageTiffReadyAsync, once for the whole
            // document, so nothing happens per page here.
            if(this._mode==TransferMode.MemoryMultipageTiff) {
                return Task.CompletedTask;
            }

            if(this._mode==TransferMode.Memory||this._mode==TransferMode.MemoryFile) {
                // Without an assembler, for example when SetupMemXfer never came, no result is
                // reported for this image.
                if(this._assembler!=null) {
                    TransferResult result=this._assembler.Build();
                    result.Mode=this._mode;
                    result.Format=this._format;
                    // Info from the transfer event is used only when the assembler produced none.
                    result.ImageInfo??=args.Dto.ImageInfo;
                    if(this._mode==TransferMode.MemoryFile) {
                        Byte[] data=result.Data;
                        // Empty data writes no file and leaves FilePath null; for image 4 the name
                        // looks like memfile-4-<32 hex>.bin, the GUID keeping repeated scans of
                        // one index apart.
                        if(data!=null&&data.Length>0) {
                            Directory.CreateDirectory(this._transferDirectory);
                            String path=Path.Combine(this._transferDirectory,"memfile-"+args.Dto.ImageIndex+"-"+Guid.NewGuid().ToString("N")+".bin");
                            File.WriteAllBytes(path,result.Data);
                            result.FilePath=path;
                        }
                    }

                    this.SetResult(result);
                }
            }

            return Task.CompletedTask;
        }

        public async Task OnEndXferAsync(EndXferEventArgs args) {
            // Only Native reads end here; the other modes report from their own hooks.
            if(this._mode!=TransferMode.Native) {
                return;
            }

            if(this._nativeRead!=null) {
                try {
                    TransferResult result=await this._nativeRead.ConfigureAwait(false);
                    // Mode and Format are stamped over whatever the pipe reader set.
                    result.Mode=TransferMode.Native;
                    result.Format=this._format;
                    this.SetResult(result);
                }
                catch(Exception ex) {
                    // A read failure turns into the host fallback only after a setup failure;
                    // otherwise it is reported as an error.
                    if(this._nativeFallback) {
                        await this.TryFetchMemoryFallbackAsync(args.Dto.ImageIndex).ConfigureAwait(false);
                    }
                    else {
                        this.SetResult(new TransferResult {
                            Mode=TransferMode.Native,
                            Format=this._format,
                            Error="Native pipe read failed: "+ex.Message
                        });
                    }
                }
                finally {
                    // Cleared and disposed whatever the outcome, so the next image's
                    // OnXferDoneAsync starts with a new server.
                    this._nativeRead=null;
                    if(this._nativeServer!=null) {
                        await this._nativeServer.DisposeAsync().ConfigureAwait(false);
                        this._nativeServer=null;
                    }
                }

                return;
            }

            // This is reached when pipe setup failed before any read was started. A server that
            // was created before the failure is disposed here.
            if(this._nativeFallback) {
                await this.DisposeNativeServerAsync().ConfigureAwait(false);
                await this.TryFetchMemoryFallbackAsync(args.Dto.ImageIndex).ConfigureAwait(false);
            }
        }

        public Task OnSetupMemXferAsync(SetupMemXferEventArgs args) {
            // One server serves every page: it is created on the first SetupMemXfer and reused
            // afterwards, so all pages receive the same sink.
            if(this._mode==TransferMode.MemoryMultipageTiff) {
                if(this._nativeServer==null) {
                    try {
                        String pipeName="velvavel.twain.aux.multitiff."+Guid.NewGuid().ToString("N");
                        // The size limit prefers the request's MaxTiffBytes, then the options'
                        // MaxNativeImageBytes.
                        Int64 maximumBytes=this._transfer?.MaxTiffBytes??this._options.MaxNativeImageBytes;
                        Int32 connectTimeout=this._transfer?.PipeConnectTimeoutMs??this._options.PipeConnectTimeoutMs;
                        this._nativeServer=NativePipeServer.Create(pipeName,this._hostSid,NativeImageFormat.Tiff,maximumBytes,connectTimeout,false);
                    }
                    catch(Exception ex) {
                        args.Cancel=true;
                        this.SetResult(new TransferResult {
                            Mode=TransferMode.MemoryMultipageTiff,
                            Format=NativeImageFormat.Tiff,
                            Error="MemXfer multi-page TIFF pipe setup failed: "+ex.Message
                        });
                        // Returning here matters, because _nativeServer is still null and the sink
                        // assignment below would throw.
                        return Task.CompletedTask;
                    }
                }

                args.NativeSink=this._nativeServer.Sink;
                return Task.CompletedTask;
            }

            if(this._mode==TransferMode.MemoryTiff) {
                try {
                    // A new pipe per image, named with the image index; reading starts later in
                    // OnXferDoneAsync.
                    String pipeName="velvavel.twain.aux.memtiff."+Guid.NewGuid().ToString("N")+"."+args.Dto.ImageIndex;
                    Int64 maximumBytes=this._transfer?.MaxTiffBytes??this._options.MaxNativeImageBytes;
                    Int32 connectTimeout=this._transfer?.PipeConnectTimeoutMs??this._options.PipeConnectTimeoutMs;
                    this._nativeServer=NativePipeServer.Create(pipeName,this._hostSid,NativeImageFormat.Tiff,maximumBytes,connectTimeout,false);
                    args.NativeSink=this._nativeServer.Sink;
                }
                catch(Exception ex) {
                    args.Cancel=true;
                    this.SetResult(new TransferResult {
                        Mode=TransferMode.MemoryTiff,
                        Format=NativeImageFormat.Tiff,
                        Error="MemXfer TIFF pipe setup failed: "+ex.Message
                    });
                }
                return Task.CompletedTask;
            }

            if(this._mode==TransferMode.Memory||this._mode==TransferMode.MemoryFile) {
                // Missing ImageInfo becomes an empty ImageInfoDto so the assembler always gets an
                // instance, together with the MemoryFile flag, the size limit and the palette.
                ImageInfoDto info=args.Dto.ImageInfo??new ImageInfoDto();
                Int64 maximumBytes=this._transfer?.MaxMemoryBytes??this._options.MaxMemoryImageBytes;
                this._assembler=new MemoryTransferAssembler(info,this._mode==TransferMode.MemoryFile,maximumBytes,args.Dto.Palette);
            }

            return Task.CompletedTask;
        }

        public Task OnMemXferAsync(MemXferEventArgs args) {
            if(this._mode==TransferMode.Memory||this._mode==TransferMode.MemoryFile) {
                // Chunks that arrive with no assembler are ignored; when Add returns false the
                // transfer is cancelled and an error result is reported.
                if(this._assembler!=null&&!this._assembler.Add(args.Dto)) {
                    args.Cancel=true;
                    this.SetResult(new TransferResult {
                        Mode=this._mode,
                        Format=this._format,
                        Error="Memory transfer exceeds the configured size limit."
                    });
                }
            }

            return Task.CompletedTask;
        }

        public Task OnMemMultipageTiffReadyAsync(MemTiffReadyDto dto) {
            if(this._mode!=TransferMode.MemoryMultipageTiff) {
                return Task.CompletedTask;
            }

            if(this._nativeServer==null) {
                this.SetResult(new TransferResult {
                    Mode=TransferMode.MemoryMultipageTiff,
                    Format=NativeImageFormat.Tiff,
                    Error="MemXfer multi-page TIFF pipe was not created."
                });
                return Task.CompletedTask;
            }

            // The read of the shared pipe starts here; OnMemTiffCompletedAsync awaits it.
            this._nativeRead=this._nativeServer.StartRead();
            return Task.CompletedTask;
        }

        public async Task OnMemTiffCompletedAsync(MemTiffCompletedDto dto) {
            if(this._mode!=TransferMode.MemoryTiff&&this._mode!=TransferMode.MemoryMultipageTiff) {
                return;
            }

            // An error from the host wins: the pending read is not awaited, only the server is
            // disposed.
            if(!String.IsNullOrWhiteSpace(dto.Error)) {
                this.SetResult(new TransferResult {
                    Mode=this._mode,
                    Format=NativeImageFormat.Tiff,
                    PageCount=Math.Max(1,dto.PageCount),
                    Error=dto.Error
                });
                await this.DisposeNativeServerAsync().ConfigureAwait(false);
                return;
            }

            Task<TransferResult> read=this._nativeRead;
            if(read==null) {
                this.SetResult(new TransferResult {
                    Mode=this._mode,
                    Format=NativeImageFormat.Tiff,
                    PageCount=Math.Max(1,dto.PageCount),
                    Error="MemXfer TIFF read was not started."
                });
                await this.DisposeNativeServerAsync().ConfigureAwait(false);
                return;
            }

            try {
                TransferResult result=await read.ConfigureAwait(false);
                result.Mode=this._mode;
                result.Format=NativeImageFormat.Tiff;
                // PageCount is at least 1 in every branch, so a reported 0 becomes 1.
                result.PageCount=Math.Max(1,dto.PageCount);
                result.TiffCompression=dto.TiffCompression;
                this.SetResult(result);
            }
            catch(Exception ex) {
                this.SetResult(new TransferResult {
                    Mode=this._mode,
                    Format=NativeImageFormat.Tiff,
                    PageCount=Math.Max(1,dto.PageCount),
                    Error="MemXfer TIFF read failed: "+ex.Message
                });
            }
            finally {
                // The pipe is closed after each completed TIFF, so for MemoryTiff the next image's
                // SetupMemXfer creates a new one.
                this._nativeRead=null;
                await this.DisposeNativeServerAsync().ConfigureAwait(false);
            }
        }

        public async Task OnAcquireCompletedAsync(AcquireCompletedDto dto) {
            // Handles TIFF acquisitions that end with the pipe still open. LastTransfer is reset
            // only in BeginAcquire, so any result reported earlier in the acquisition suppresses
            // the error; the server is released either way.
            if((this._mode==TransferMode.MemoryTiff||this._mode==TransferMode.MemoryMultipageTiff)&&this._nativeServer!=null) {
                if(this.LastTransfer==null) {
                    this.SetResult(new TransferResult {
                        Mode=this._mode,
                        Format=NativeImageFormat.Tiff,
                        Error="MemXfer TIFF was not completed before AcquireCompleted."
                    });
                }

                this._nativeRead=null;
                await this.DisposeNativeServerAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; it does nothing once the server is cleared.
        /// </summary>
        private async Task DisposeNativeServerAsync() {
            if(this._nativeServer!=null) {
                await this._nativeServer.DisposeAsync().ConfigureAwait(false);
                this._nativeServer=null;
            }
        }

        public Task OnSetupFileXferAsync(SetupFileXferEventArgs args) {
            // Only supplies a name when none was given, e.g. scan-4-<32 hex>.img for image 4,
            // creating the transfer directory first.
            if(this._mode==TransferMode.File&&String.IsNullOrWhiteSpace(args.FileName)) {
                Directory.CreateDirectory(this._transferDirectory);
                args.FileName=Path.Combine(this._transferDirectory,"scan-"+args.Dto.ImageIndex+"-"+Guid.NewGuid().ToString("N")+".img");
            }

            return Task.CompletedTask;
        }

        public async Task OnFileXferAsync(FileXferEventArgs args) {
            if(this._mode!=TransferMode.File) {
                return;
            }

            try {
                // The path comes from the event's Dto, the file the host reports it wrote, not
                // from the name set during setup.
                String path=args.Dto.FileName;
                if(String.IsNullOrWhiteSpace(path)||!File.Exists(path)) {
                    this.SetResult(new TransferResult {
                        Mode=TransferMode.File,
                        Format=this._format,
                        FilePath=path,
                        Error="Transferred file is missing."
                    });
                    return;
                }

                // The file is read on a pool thread through Task.Run.
                Byte[] data=await Task.Run(()=>File.ReadAllBytes(path)).ConfigureAwait(false);
                TransferResult result=new TransferResult {
                    Mode=TransferMode.File,
                    Format=this._format,
                    FilePath=path,
                    Data=data,
                    Image=ImageDataMaterializer.TryCreateImage(data)
                };
                this.SetResult(result);

                // The request setting wins over the option, and files outside the transfer
                // directory, such as a caller-chosen name, are kept.
                if((this._transfer?.DeleteAfterTransfer??this._options.DeleteTransferredFiles)&&this.IsInsideTransferDirectory(path)) {
                    try {
                        File.Delete(path);
                    }
                    catch {
                        // Cleanup must not report an otherwise successful image transfer as failed.
                    }
                }
            }
            catch(Exception ex) {
                this.SetResult(new TransferResult {
                    Mode=TransferMode.File,
                    Format=this._format,
                    Error="File transfer failed: "+ex.Message
                });
            }
        }

        /// <summary>
        /// Releases only the pipe server; later calls return at once.
        /// </summary>
        public async ValueTask DisposeAsync() {
            if(this._disposed) {
                return;
            }

            this._disposed=true;
            if(this._nativeServer!=null) {
                await this._nativeServer.DisposeAsync().ConfigureAwait(false);
                this._nativeServer=null;
            }
        }

        /// <summary>
        /// Not cancellable; a host error becomes an error result rather than an exception.
        /// </summary>
        private async Task TryFetchMemoryFallbackAsync(Int32 imageIndex) {
            try {
                Byte[] data=await this._host.GetImageBytesAsync(new ImageIndexRequest {
                    Index=imageIndex
                },System.Threading.CancellationToken.None).ConfigureAwait(false);
                this.SetResult(new TransferResult {
                    Mode=TransferMode.Native,
                    Format=this._format,
                    Data=data,
                    Image=ImageDataMaterializer.TryCreateImage(data)
                });
            }
            catch(Exception ex) {
                this.SetResult(new TransferResult {
                    Mode=TransferMode.Native,
                    Format=this._format,
                    Error="Native fallback failed: "+ex.Message
                });
            }
        }

        /// <summary>
        /// Appending the separator keeps sibling folders out: with directory C:\T, C:\T\a.img
        /// matches, C:\Tx\a.img does not. The comparison ignores case, and a path that cannot be
        /// resolved counts as outside.
        /// </summary>
        private Boolean IsInsideTransferDirectory(String path) {
            try {
                String fullPath=Path.GetFullPath(path);
                String fullDirectory=Path.GetFullPath(this._transferDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
                return fullPath.StartsWith(fullDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// LastTransfer is set before handlers run, so a handler reading it sees this result;
        /// handlers run synchronously on the hook's thread.
        /// </summary>
        private void SetResult(TransferResult result) {
            this.LastTransfer=result;
            this.TransferCompleted?.Invoke(this,result);
        }
    }
}
