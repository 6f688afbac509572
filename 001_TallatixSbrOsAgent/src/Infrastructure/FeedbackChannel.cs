/*
 * Wraps two channels as one queue in which feedback items are read ahead of normal ones. Normal
 * writes go to a bounded channel and wait while it is full; feedback writes go to an unbounded
 * channel and are not held back by that limit. Readers call WaitToReadAsync and then ReadAsync,
 * and Close completes both writers.
 */
using System.Threading.Channels;

namespace Tallatix.Sbr.OsAgent.Infrastructure;

internal class FeedbackChannel<T>
{
    private readonly Channel<T> _feedbackChannel;
    private readonly Channel<T> _channel;
    public int Size { get; }
    public int Count => _channel.Reader.Count + _feedbackChannel.Reader.Count;
    public int NormalCount => _channel.Reader.Count;
    public int FeedbackCount => _feedbackChannel.Reader.Count;

    public FeedbackChannel(int size)
    {
        Size = size;
        _feedbackChannel = Channel.CreateUnbounded<T>();
        // With Wait mode, WriteAsync suspends until a reader frees space, so Size caps only the
        // normal queue.
        _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(size)
        {
            FullMode = BoundedChannelFullMode.Wait
        });
    }

    public async Task<bool> WaitToReadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var priorityTask = _feedbackChannel.Reader.WaitToReadAsync(token).AsTask();
            var normalTask = _channel.Reader.WaitToReadAsync(token).AsTask();

            await Task.WhenAny(priorityTask, normalTask);

            // A task that is completed but canceled still has IsCompleted true, so reading its
            // Result throws an AggregateException, which the handler below unwraps.
            return priorityTask is { IsCompleted: true, Result: true } ||
                   normalTask is { IsCompleted: true, Result: true };
        }
        catch (AggregateException e) when (e.InnerException is TaskCanceledException taskCanceledException)
        {
            throw taskCanceledException;
        }
    }

    public void Close()
    {
        _channel.Writer.Complete();
        _feedbackChannel.Writer.Complete();
    }

    public async Task WriteAsync(T item, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await _channel.Writer.WriteAsync(item, token);
    }
    
    public async Task WriteFeedbackAsync(T item, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await _feedbackChannel.Writer.WriteAsync(item, token);
    }

    public async Task<T> ReadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Feedback is tried without waiting first, so a pending feedback item is always returned
        // before any normal one.
        if (_feedbackChannel.Reader.TryRead(out var item))
            return item;
        return await _channel.Reader.ReadAsync(token);
    }
}
