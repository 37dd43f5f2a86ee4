// Stand-in for the Google Pub/Sub service and for the central server that commands the workers.
// A gRPC server on localhost (port: first argument, default 8085; set PUBSUB_EMULATOR_HOST=localhost:<port>)
// with only what ftxWorker's clients call: publish, create and delete a subscription, streaming pull, acknowledge, ack deadline.
// Its console is the server: each typed line is published to clientQ, each message on serverQ is printed.
using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
var app = builder.Build();
app.MapGrpcService<PublisherService>();
app.MapGrpcService<SubscriberService>();
await app.StartAsync();
Console.WriteLine($"Pub/Sub stand-in on localhost:{port}");

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
        Broker.Publish("projects/galroza-server/topics/clientQ", new PubsubMessage { Data = ByteString.CopyFromUtf8(line.Trim()) });
}
await app.WaitForShutdownAsync();

class Sub
{
    public string Topic;
    public Channel<PubsubMessage> Queue = Channel.CreateUnbounded<PubsubMessage>();
    public ConcurrentDictionary<string, PubsubMessage> Outstanding = new();
}

static class Broker
{
    public static readonly ConcurrentDictionary<string, Sub> Subs = new();
    private static long _nextId;

    public static string Publish(string topic, PubsubMessage msg)
    {
        msg.MessageId = System.Threading.Interlocked.Increment(ref _nextId).ToString();
        msg.PublishTime = Timestamp.FromDateTime(DateTime.UtcNow);
        if (topic.EndsWith("/topics/serverQ"))
            Console.WriteLine(msg.Data.ToStringUtf8());
        foreach (Sub sub in Subs.Values)
        {
            if (sub.Topic == topic)
                sub.Queue.Writer.TryWrite(msg.Clone());
        }
        return msg.MessageId;
    }

    public static Sub Find(string name)
    {
        if (!Subs.TryGetValue(name, out Sub sub))
            throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist: " + name));
        return sub;
    }
}

class PublisherService : Publisher.PublisherBase
{
    public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
    {
        PublishResponse response = new PublishResponse();
        foreach (PubsubMessage msg in request.Messages)
            response.MessageIds.Add(Broker.Publish(request.Topic, msg));
        return Task.FromResult(response);
    }
}

class SubscriberService : Subscriber.SubscriberBase
{
    public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
    {
        // Topics are never created or checked, here or in Publish, whereas Pub/Sub answers
        // NotFound for a topic that does not exist.
        if (!Broker.Subs.TryAdd(request.Name, new Sub { Topic = request.Topic }))
            throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists: " + request.Name));
        return Task.FromResult(request);
    }

    public override Task<Empty> DeleteSubscription(DeleteSubscriptionRequest request, ServerCallContext context)
    {
        if (!Broker.Subs.TryRemove(request.Subscription, out Sub sub))
            throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist: " + request.Subscription));
        sub.Queue.Writer.TryComplete();
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
    {
        Sub sub = Broker.Find(request.Subscription);
        foreach (string ackId in request.AckIds)
            sub.Outstanding.TryRemove(ackId, out _);
        return Task.FromResult(new Empty());
    }

    // A deadline of 0 hands the messages back for delivery again.
    public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context)
    {
        // A nonzero deadline is ignored, and unacknowledged messages never come back on expiry,
        // unlike Pub/Sub, which redelivers them.
        Sub sub = Broker.Find(request.Subscription);
        foreach (string ackId in request.AckIds)
        {
            if (request.AckDeadlineSeconds == 0 && sub.Outstanding.TryRemove(ackId, out PubsubMessage msg))
                sub.Queue.Writer.TryWrite(msg);
        }
        return Task.FromResult(new Empty());
    }

    public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream, IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
    {
        if (!await requestStream.MoveNext())
            return;
        string name = requestStream.Current.Subscription;
        Sub sub = Broker.Find(name);
        // Later requests on the stream are drained and dropped, so acknowledgements or deadline
        // changes sent inside the stream take no effect, unlike Pub/Sub.
        _ = Task.Run(async () => { while (await requestStream.MoveNext()) { } });
        try
        {
            await foreach (PubsubMessage msg in sub.Queue.Reader.ReadAllAsync(context.CancellationToken))
            {
                string ackId = Guid.NewGuid().ToString("N");
                sub.Outstanding[ackId] = msg;
                await responseStream.WriteAsync(new StreamingPullResponse { ReceivedMessages = { new ReceivedMessage { AckId = ackId, Message = msg } } });
            }
        }
        catch (OperationCanceledException)
        {
        }
        Broker.Find(name);
    }
}
