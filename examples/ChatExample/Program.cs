/*
 * Runs a chat service and its client in one process. The host serves a single ChatService from the
 * endpoints in configuration. The client keeps a duplex channel to the first of them through
 * WcfReConnection, which subscribes each new channel, and sends the command-line arguments as
 * messages through a separate request-reply call. The service fans each message out to every
 * Subscriber, and the client's ChatCallback hands what comes back to a one-worker DataConsumer
 * that prints and counts it. Main waits up to ten seconds to come online and ten more for the
 * messages, then shuts down either way.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using EVMETOR.Common.Stubs;
using EVMETOR.Common.WCF.Client;
using EVMETOR.Common.WCF.Server;

namespace ChatExample
{
    /// <summary>Sends messages to the room; a plain request-reply contract.</summary>
    [ServiceContract]
    public interface IChatSender
    {
        [OperationContract]
        void Send(string[] messages);
    }

    /// <summary>The room's duplex contract: a subscriber gets every message sent.</summary>
    [ServiceContract(CallbackContract = typeof(IChatCallback))]
    public interface IChat : IChatSender
    {
        [OperationContract]
        void Subscribe();
    }

    /// <summary>
    /// Receive is one-way, so the service's callback does not wait for the client to process the
    /// message.
    /// </summary>
    public interface IChatCallback
    {
        [OperationContract(IsOneWay = true)]
        void Receive(string message);
    }

    /// <summary>The service's side of one subscriber: its callbacks go out in order on one worker.</summary>
    public class Subscriber : CallbackClientBase<IChatCallback>
    {
        public Subscriber(OperationContext currentOc) : base(currentOc) { }

        public void Receive(string message) => CallbackProduce(callback => callback.Receive(message));
    }

    /// <summary>
    /// One ChatService serves every session and its operations may run at the same time, hence the
    /// concurrent dictionary below.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ChatService : IChat
    {
        private readonly ConcurrentDictionary<string, Subscriber> _subscribers = new ConcurrentDictionary<string, Subscriber>();

        public void Subscribe()
        {
            // A second Subscribe on the same session returns here, so each session keeps one
            // Subscriber.
            if (_subscribers.ContainsKey(OperationContext.Current.SessionId)) return;
            var subscriber = new Subscriber(OperationContext.Current);
            // When the callback channel closes, the handler drops that session's entry, so later
            // Send calls stop reaching it.
            subscriber.CallbackClosedEvent += sessionId => _subscribers.TryRemove(sessionId, out _);
            _subscribers[subscriber.SessionId] = subscriber;
            Console.WriteLine("service: {0} subscribed", subscriber.IPAddress);
        }

        public void Send(string[] messages)
        {
            // Messages go out in array order, each to every current subscriber: for ["a","b"] and
            // two subscribers, both get "a" queued before "b".
            foreach (var message in messages)
                foreach (var subscriber in _subscribers.Values)
                    subscriber.Receive(message);
        }
    }

    /// <summary>The client's callback object: hands each message to a consumer.</summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class ChatCallback : IChatCallback
    {
        private readonly EVMETOR.Common.DataConsumer<string> _consumer;

        public ChatCallback(EVMETOR.Common.DataConsumer<string> consumer) { _consumer = consumer; }

        public void Receive(string message) => _consumer.Produce(message);
    }

    /// <summary>The client: a duplex channel through the TCP factory, requests through the App.config endpoint.</summary>
    public class ChatClient : ServiceFactoryBase
    {
        public IChat Open(EndpointAddress address, InstanceContext context) => GetTCPFactory<IChat>(null, address, context);

        public void Send(string[] messages) => ClientHandler<IChatSender>(sender => sender.Send(messages));
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new ServiceHost(new ChatService());
            host.Description.Behaviors.Add(new RemoteEndpointBehavior());
            host.Open();
            // No endpoint is added in code, so this is the first endpoint read from configuration;
            // the duplex client dials its address.
            var address = host.Description.Endpoints[0].Address;

            var received = 0;
            // Starts set when there are no arguments, because the count below starts at one and
            // could never equal zero.
            var allReceived = new ManualResetEventSlim(args.Length == 0);
            var consumer = new EVMETOR.Common.DataConsumer<string>(1, message =>
            {
                Console.WriteLine("client: received {0}", message);
                // With two arguments, the second message raises the count to 2, which equals
                // args.Length and releases the wait.
                if (Interlocked.Increment(ref received) == args.Length) allReceived.Set();
            });
            consumer.Start();

            var client = new ChatClient();
            // One InstanceContext serves every channel the reconnection opens, so all callbacks
            // reach the same consumer.
            var context = new InstanceContext(new ChatCallback(consumer));
            var online = new ManualResetEventSlim();
            var reconnection = new WcfReConnection<IChat>(() => client.Open(address, context), chat => chat.Subscribe());
            reconnection.ChannelStatusChangedEvent += status =>
            {
                Console.WriteLine("client: {0}", status ? "online" : "offline");
                if (status) online.Set();
            };
            reconnection.ReConnectedExceptionEvent += ex => Console.WriteLine("client: {0}", ex.InnerException?.Message ?? ex.Message);
            reconnection.InitReconnectionTask(1);

            // If the channel is not online within ten seconds nothing is sent; the allReceived
            // result is ignored, so shutdown follows either way.
            if (online.Wait(TimeSpan.FromSeconds(10)))
            {
                client.Send(args);
                allReceived.Wait(TimeSpan.FromSeconds(10));
            }

            // Dispose ends the reconnection loop and closes the proxy; under Mono, closing a duplex
            // channel waits out a timeout, so that Close is not waited for here.
            Task.Run(() => reconnection.Dispose());
            consumer.Stop();
            host.Close();
        }
    }
}
