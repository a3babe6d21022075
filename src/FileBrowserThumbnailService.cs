using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace Desktop.WinForms;

/// <summary>
/// One completed thumbnail request. A null <see cref="Image"/> is a per-file failure;
/// service-level cancellation/faults use the indexer task rather than flooding the UI with
/// hundreds of individually expected completion messages when a very large folder is cancelled.
/// </summary>
internal sealed record FileBrowserThumbnailResult(
    BrowserThumbnailTile Placeholder,
    Bitmap? Image,
    Exception? Error);

/// <summary>
/// Decodes thumbnails on bounded thread-pool tasks and returns bitmap ownership over a bounded
/// channel. The owning document disposes the service from its close path, so no background
/// worker, task, handle, event, or bitmap is permitted to outlive the owning browser.
/// </summary>
internal sealed class FileBrowserThumbnailService : IAsyncDisposable
{
    /// <summary>
    /// Process-wide ceiling for GDI decode work. Each browser additionally caps itself at four
    /// tasks; this prevents dozens of open Explorer tabs from turning the same nominal setting
    /// into an unbounded multiple of one large user's file tree.
    /// </summary>
    private static readonly SemaphoreSlim DecodeConcurrency = new(4, 4);
    /// <summary>
    /// Capacity 32 with Wait lets the enumerating caller run at most 32 tiles ahead of the workers;
    /// ProcessAsync is the only writer.
    /// </summary>
    private readonly Channel<BrowserThumbnailTile> _requests = Channel.CreateBounded<BrowserThumbnailTile>(
        new BoundedChannelOptions(32)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = true,
            SingleReader = false,
        });

    /// <summary>
    /// Capacity 16 limits how many decoded bitmaps can wait for the UI; several workers write while
    /// one consumer reads.
    /// </summary>
    private readonly Channel<FileBrowserThumbnailResult> _results = Channel.CreateBounded<FileBrowserThumbnailResult>(
        new BoundedChannelOptions(16)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = false,
            SingleReader = true,
        });

    private readonly CancellationTokenSource _shutdown;
    private readonly CancellationToken _cancellationToken;
    private readonly Task[] _workers;
    // Guard shutdown state with a field, not `this`, so unrelated callers cannot take an
    // accidental synchronization lock on the public service object.
    private readonly object _disposeLock = new();
    private Task? _disposeTask;
    private bool _shutdownDisposed;
    /// <summary>
    /// Set to 1 by the first ProcessAsync call through Interlocked.Exchange, so requests can be
    /// submitted only once.
    /// </summary>
    private int _started;

    /// <summary>
    /// Creates a service whose background work ends when either the caller or the service shuts
    /// it down. Linking the external token lets the owning document abort an in-flight scan
    /// before it asks this service to dispose, avoiding an unnecessary cancellation timeout.
    /// </summary>
    public FileBrowserThumbnailService(CancellationToken cancellationToken, int workerCount = 4)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(workerCount, 1);
        _shutdown = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cancellationToken = _shutdown.Token;
        // Workers start at once and wait on the request channel until ProcessAsync feeds it or the
        // channel completes.
        _workers = Enumerable.Range(0, workerCount)
            .Select(_ => Task.Run(ProcessRequestsAsync))
            .ToArray();
    }

    /// <summary>Cancels pending and in-flight decoding for the owning browser.</summary>
    public CancellationToken CancellationToken => _cancellationToken;

    /// <summary>
    /// Bitmaps ready for the single MainDocument consumer. MainDocument reads results
    /// independently of enumeration, so streaming a folder enumerator cannot deadlock this write.
    /// </summary>
    public ChannelReader<FileBrowserThumbnailResult> Results => _results.Reader;

    /// <summary>Queues every tile and completes once every bitmap has been delivered or discarded.</summary>
    public async Task ProcessAsync(IEnumerable<BrowserThumbnailTile> placeholders)
    {
        ArgumentNullException.ThrowIfNull(placeholders);
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("Thumbnail requests have already been submitted.");
        }

        try
        {
            // Stop blocking on Channel.Writer.WriteAsync as soon as the service is cancelled or
            // disposed; otherwise a bounded request queue can hold the enumerator hostage.
            foreach (BrowserThumbnailTile placeholder in placeholders)
            {
                await _requests.Writer.WriteAsync(placeholder, _shutdown.Token);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // The owning browser is closing. Still let the workers drain and dispose any
            // already-decoded bitmap before the result channel completes.
        }
        finally
        {
            // Completing the writer in finally lets each worker's ReadAllAsync end, on normal exit
            // as well as on cancellation or an enumerator exception.
            _requests.Writer.TryComplete();
        }

        try
        {
            await Task.WhenAll(_workers);
        }
        finally
        {
            // The results writer completes only after every worker has stopped, so no worker can
            // write to a closed channel and the reader sees the end just once.
            _results.Writer.TryComplete();
        }
    }

    /// <summary>Requests cancellation from the UI thread without waiting for bitmap workers.</summary>
    public void Cancel()
    {
        lock (_disposeLock)
        {
            // After dispose the token source is gone and Cancel would throw, so the flag is read
            // under the same lock that dispose sets it in.
            if (_shutdownDisposed || _shutdown.IsCancellationRequested) return;
            _shutdown.Cancel();
        }
    }

    private async Task ProcessRequestsAsync()
    {
        CancellationToken token = _shutdown.Token;
        try
        {
            await foreach (BrowserThumbnailTile placeholder in _requests.Reader.ReadAllAsync(token))
            {
                Bitmap? image = null;
                bool decodeGateHeld = false;
                try
                {
                    // Waiting for the process-wide gate comes before decoding, so all browsers
                    // together run at most four decodes.
                    await DecodeConcurrency.WaitAsync(token);
                    decodeGateHeld = true;
                    // The gate is held until the result is written, so a slow UI consumer also
                    // throttles decoding across every browser.
                    image = await Task.Run(() => BrowserThumbnailTile.CreateThumbnail(placeholder.Entry.Path, 300), token);
                    await _results.Writer.WriteAsync(new FileBrowserThumbnailResult(placeholder, image, null), token);

                    // The receiving MainDocument owns disposal after ApplyThumbnail.
                    image = null;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or ExternalException or OutOfMemoryException)
                {
                    // A per-file failure becomes a result with a null image, so one bad file does
                    // not stop the worker; this write can still throw on cancellation.
                    await _results.Writer.WriteAsync(new FileBrowserThumbnailResult(placeholder, null, exception), token);
                }
                finally
                {
                    // Not null only when the result write did not succeed, so an undelivered
                    // bitmap is disposed here.
                    image?.Dispose();
                    if (decodeGateHeld)
                    {
                        DecodeConcurrency.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Normal shutdown path. Any completed bitmap already has been transferred or disposed.
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_disposeLock)
        {
            // ??= under the lock starts the shutdown once; repeated or concurrent calls await the
            // same task.
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        lock (_disposeLock)
        {
            if (!_shutdown.IsCancellationRequested) _shutdown.Cancel();
            _requests.Writer.TryComplete();
        }

        try
        {
            await Task.WhenAll(_workers);
        }
        finally
        {
            // The single consumer deliberately stops reading once cancellation is requested.
            // Release anything it could not observe so the last worker result cannot hold a
            // GDI bitmap behind a completed-but-unread channel until process exit.
            while (_results.Reader.TryRead(out FileBrowserThumbnailResult? result))
            {
                // Any result still queued owns its bitmap, which only this drain can release.
                result.Image?.Dispose();
            }

            _results.Writer.TryComplete();
            lock (_disposeLock)
            {
                _shutdownDisposed = true;
                // Disposal happens under the lock so a concurrent Cancel cannot touch a disposed
                // token source.
                _shutdown.Dispose();
            }
        }
    }
}
