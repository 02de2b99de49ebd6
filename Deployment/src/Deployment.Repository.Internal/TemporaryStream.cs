/*
 * Keeps data in a MemoryStream until a write or SetLength would make it longer than the threshold.
 * At that point it copies the content to a new temp file and continues on that file. Every other
 * member forwards to whichever stream is current. Disposing closes that stream and deletes the
 * file.
 */
using System.IO.Abstractions;

namespace Deployment.Repository.Internal;

/// <summary>
/// A seekable read/write stream that stays in memory up to a threshold and then moves to a temporary file,
/// which is deleted on dispose. It starts with the initial content, positioned at 0.
/// </summary>
public sealed class TemporaryStream : Stream
{
    internal const int MemoryThreshold = 1024 * 1024;
    private readonly IFileSystem _fileSystem;
    private readonly int _threshold;
    private Stream _inner;
    private string? _path;

    public TemporaryStream(byte[] initialContent, IFileSystem fileSystem, int threshold)
    {
        _fileSystem = fileSystem;
        _threshold = threshold;
        _inner = new MemoryStream();
        // Goes through the spill check, so initial content over the threshold starts out in a
        // file; the position is then reset to 0.
        Write(initialContent, 0, initialContent.Length);
        _inner.Position = 0;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;

    public override long Position
    {
        get => _inner.Position;
        set => _inner.Position = value;
    }

    public override void Flush() => _inner.Flush();

    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

    public override void SetLength(long value)
    {
        SpillIfNeeded(value);
        _inner.SetLength(value);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // The check uses the position plus count, not the current length. For example, with a 1
        // MiB threshold (1,048,576), writing 100,000 bytes at position 1,000,000 needs 1,100,000
        // and spills first.
        SpillIfNeeded(_inner.Position + count);
        _inner.Write(buffer, offset, count);
    }

    private void SpillIfNeeded(long length)
    {
        // A spill happens at most once; a set _path means the data is already in a file.
        if (_path != null || length <= _threshold)
        {
            return;
        }
        var path = _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(), _fileSystem.Path.GetRandomFileName());
        // CreateNew fails rather than overwrite an existing file with the same random name.
        var file = _fileSystem.File.Open(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // The position is carried over to the file, so the pending write lands where it would have
        // in memory.
        var position = _inner.Position;
        _inner.Position = 0;
        _inner.CopyTo(file);
        file.Position = position;
        _inner.Dispose();
        _inner = file;
        _path = path;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
            if (_path != null)
            {
                try
                {
                    _fileSystem.File.Delete(_path);
                }
                catch (IOException)
                {
                    // a temp file left behind is removed with the temp folder
                }
                // Clearing the path keeps a second Dispose from trying to delete the file again.
                _path = null;
            }
        }
        base.Dispose(disposing);
    }
}
