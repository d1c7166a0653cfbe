/*
 * Runs scan jobs and chunked file uploads on top of a pool of hosts. StartAcquire registers a job
 * under a fresh id and returns at once, while a background task picks the source, calls the pool
 * and writes events into that job's channel. Callers stream those events with ReadEventsAsync
 * using the same id. Uploads go through CreateUpload, then AppendChunkAsync for each chunk, then
 * CompleteUpload, all keyed by the id from the first call.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Samples.Shared;

public sealed class HtmlAdvancedService : IAsyncDisposable {
    private readonly IAppLog _log;
    private readonly AuxHostPool _pool;
    private readonly string _uploadRoot;
    private readonly ConcurrentDictionary<string, ScanJob> _jobs = new();
    private readonly ConcurrentDictionary<string, UploadInfo> _uploads = new();
    /// <summary>
    /// Set only after the pool connects, so a failed ConnectAsync leaves it false and the next call
    /// tries again.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Starts empty; StartAcquire fetches the list on demand while it is still empty, and a
    /// request's SourceIndex indexes into this cached array.
    /// </summary>
    private AuxSourceItem[] _sources = [];

    public HtmlAdvancedService(IAppLog log) {
        _log = log;
        _pool = new(log);
        _uploadRoot = Path.Combine(AppContext.BaseDirectory, "App_Data", "uploads");
        Directory.CreateDirectory(_uploadRoot);
    }

    public IReadOnlyList<AuxHostPoolEntry> Hosts => _pool.Hosts;

    public async Task ConnectAsync() {
        if(_connected) {
            return;
        }

        await _pool.ConnectAsync();
        _connected = true;
    }

    public async Task<AuxSourceItem[]> GetSourcesAsync() {
        await ConnectAsync();
        _sources = await _pool.GetSourcesAsync();
        return _sources;
    }

    /// <summary>
    /// The job is stored before the background task starts, so GetJob and ReadEventsAsync can find
    /// the returned id straight away.
    /// </summary>
    public string StartAcquire(AcquireDto request) {
        var id = Guid.NewGuid().ToString("N");
        var job = new ScanJob();
        _jobs[id] = job;
        _ = Task.Run(async () => {
            try {
                if(_sources.Length == 0) {
                    await GetSourcesAsync();
                }

                // SourceIndex is a position in _sources, not source.Source.Index; with three
                // sources, index 3 throws here and ends up as an error event.
                if(request.SourceIndex < 0 || request.SourceIndex >= _sources.Length) {
                    throw new ArgumentOutOfRangeException(nameof(request.SourceIndex));
                }

                var source = _sources[request.SourceIndex];
                await job.WriteAsync(new("started", new { source.Source.ProductName, source.Host.Architecture }));
                await job.WriteAsync(new("progress", new { stage = "acquiring", percent = 10 }));
                // TransferMode falls back to "Native" when the request leaves it null.
                var result = await _pool.AcquireAsync(source, new() {
                    SourceIndex = source.Source.Index,
                    Dpi = request.Dpi,
                    PixelType = request.PixelType,
                    ShowUI = request.ShowUi,
                    TransferMode = request.TransferMode ?? "Native",
                    TiffCompression = request.TiffCompression
                });
                job.Complete(result);
                await job.WriteAsync(new("completed", new { result.Mode, result.PageCount, result.TiffCompression }));
            }
            catch(Exception ex) {
                job.Fail(ex);
                await job.WriteAsync(new("error", new { message = ex.Message }));
            }
            finally {
                // Completing the writer lets ReadEventsAsync's loop end after the last queued
                // event has been read.
                job.Finish();
            }
        });
        return id;
    }

    public ScanJob GetJob(string id) => _jobs.TryGetValue(id, out var job)
        ? job
        : throw new KeyNotFoundException("Scan job was not found.");

    public async Task CancelAsync() => await _pool.CancelAsync();

    public string CreateUpload(string fileName) {
        var id = Guid.NewGuid().ToString("N");
        // GetFileName drops directory parts, and the id prefix keeps same-named files apart, so
        // "a/b.tif" is stored as "<id>_b.tif".
        var safeName = Path.GetFileName(fileName);
        var path = Path.Combine(_uploadRoot, $"{id}_{safeName}");
        _uploads[id] = new(id, safeName, path);
        return id;
    }

    public async Task AppendChunkAsync(string id, int index, Stream body, long length) {
        if(!_uploads.TryGetValue(id, out var upload)) {
            throw new KeyNotFoundException("Upload was not found.");
        }

        // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, checked against the length the caller
        // passes in.
        if(length > 64L * 1024 * 1024) {
            throw new InvalidOperationException("Chunk is too large.");
        }

        // Append mode places each chunk after the bytes already written, in call order; index is
        // only recorded, not used to position data.
        await using var stream = new FileStream(upload.Path, FileMode.Append, FileAccess.Write, FileShare.Read);
        await body.CopyToAsync(stream);
        // Chunks records every index it is given, so an index sent twice counts twice in
        // CompleteUpload.
        upload.Chunks.Add(index);
    }

    public object CompleteUpload(string id) {
        if(!_uploads.TryGetValue(id, out var upload)) {
            throw new KeyNotFoundException("Upload was not found.");
        }

        // Length is read from disk at the time of the call, so it reflects every chunk appended so
        // far.
        var info = new FileInfo(upload.Path);
        return new {
            upload.Id,
            upload.Name,
            length = info.Length,
            chunks = upload.Chunks.Count
        };
    }

    public UploadInfo GetUpload(string id) => _uploads.TryGetValue(id, out var upload)
        ? upload
        : throw new KeyNotFoundException("Upload was not found.");

    /// <summary>
    /// EnumeratorCancellation routes a token given through WithCancellation into ReadAllAsync,
    /// stopping the stream early.
    /// </summary>
    public async IAsyncEnumerable<ScanEvent> ReadEventsAsync(string id, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken) {
        var job = GetJob(id);
        await foreach(var item in job.Reader.ReadAllAsync(cancellationToken)) {
            yield return item;
        }
    }

    public async ValueTask DisposeAsync() => await _pool.DisposeAsync();
}

public sealed class UploadInfo(string id, string name, string path) {
    public ConcurrentBag<int> Chunks { get; } = [];
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Path { get; } = path;
}

public sealed class ScanJob {
    private readonly Channel<ScanEvent> _channel = Channel.CreateUnbounded<ScanEvent>();
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting ResultTask from running inline inside
    /// Complete or Fail on the background task.
    /// </summary>
    private readonly TaskCompletionSource<TransferResult> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ChannelReader<ScanEvent> Reader => _channel.Reader;
    public Task<TransferResult> ResultTask => _result.Task;

    public ValueTask WriteAsync(ScanEvent item) => _channel.Writer.WriteAsync(item);
    /// <summary>
    /// Complete and Fail use Try methods, so only the first outcome set on the job takes effect.
    /// </summary>
    public void Complete(TransferResult result) => _result.TrySetResult(result);
    public void Fail(Exception exception) => _result.TrySetException(exception);
    public void Finish() => _channel.Writer.TryComplete();
}
