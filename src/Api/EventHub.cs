using System.Text.Json;
using System.Threading.Channels;

namespace NorviRia.Api;

/// <summary>Fans events out to every open /api/events stream: each subscriber gets its own queue of ready-made SSE frames.</summary>
internal sealed class EventHub
{
    private readonly List<Channel<string>> _subscribers = [];

    public void Publish(string topic, object? data)
    {
        string frame = $"event: {topic}\ndata: {JsonSerializer.Serialize(data, Json.Web)}\n\n";
        lock (_subscribers)
            foreach (var s in _subscribers) s.Writer.TryWrite(frame);
    }

    /// <summary>Writes every event to the response until the client goes away.</summary>
    public async Task StreamAsync(Stream body, CancellationToken ct)
    {
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (_subscribers) _subscribers.Add(channel);
        try
        {
            await body.WriteAsync(": open\n\n"u8.ToArray(), ct);
            await body.FlushAsync(ct);
            await foreach (string frame in channel.Reader.ReadAllAsync(ct))
            {
                await body.WriteAsync(System.Text.Encoding.UTF8.GetBytes(frame), ct);
                await body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_subscribers) _subscribers.Remove(channel);
        }
    }
}
