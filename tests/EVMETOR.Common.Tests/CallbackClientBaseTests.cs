/*
 * Tests CallbackClientBase through RoomClient, a subclass that exposes its protected
 * CallbackProduce and CallbackChannel. The RoomHost fixture serves one RoomService on an IPv4 and
 * an IPv6 net.tcp endpoint, with RemoteEndpointBehavior supplying the remote address. Each test
 * subscribes over a fresh duplex channel; the service wraps that call's OperationContext in a
 * RoomClient and queues it, and the test takes it back from the queue. The tests check the session
 * id and address it reports, the order of its callbacks, how a failing one is reported, and which
 * way of closing raises CallbackClosedEvent.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using EVMETOR.Common.Stubs;
using EVMETOR.Common.WCF.Server;
using Xunit;

namespace EVMETOR.Common.Tests
{
    [ServiceContract(CallbackContract = typeof(IChatCallback))]
    public interface IRoom
    {
        /// <summary>
        /// Returns the session id so a test can compare it with what the RoomClient reports.
        /// </summary>
        [OperationContract]
        string Subscribe();
    }

    /// <summary>A service's own callback client, as a subclass of CallbackClientBase.</summary>
    public class RoomClient : CallbackClientBase<IChatCallback>
    {
        public RoomClient(OperationContext currentOc) : base(currentOc) { }

        public void Send(Action<IChatCallback> callback) => CallbackProduce(callback);

        public void CloseCallbackChannel() => CallbackChannel.Close();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RoomService : IRoom
    {
        /// <summary>
        /// Subscribe runs on a WCF thread; the blocking collection lets the test wait for the
        /// RoomClient it adds.
        /// </summary>
        public readonly BlockingCollection<RoomClient> Clients = new BlockingCollection<RoomClient>();

        public string Subscribe()
        {
            // The RoomClient is built inside the operation, while OperationContext.Current is the
            // subscriber's own.
            Clients.Add(new RoomClient(OperationContext.Current));
            return OperationContext.Current.SessionId;
        }
    }

    public sealed class RoomHost : IDisposable
    {
        public const string Address = "net.tcp://127.0.0.1:47314/";
        public const string IPv6Address = "net.tcp://[::1]:47315/";
        public readonly RoomService Service = new RoomService();
        private readonly ServiceHost _host;

        public RoomHost()
        {
            _host = new ServiceHost(Service);
            _host.AddServiceEndpoint(typeof(IRoom), new NetTcpBinding(SecurityMode.None), Address);
            _host.AddServiceEndpoint(typeof(IRoom), new NetTcpBinding(SecurityMode.None), IPv6Address);
            _host.Description.Behaviors.Add(new RemoteEndpointBehavior());
            _host.Open();
        }

        public void Dispose() => _host.Close();
    }

    public class CallbackClientBaseTests : IClassFixture<RoomHost>
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly RoomHost _host;
        /// <summary>
        /// xUnit builds this class anew for each test, so each test's callbacks land in a fresh
        /// ChatCallback shared by all of that test's subscriptions.
        /// </summary>
        private readonly ChatCallback _callback = new ChatCallback();

        public CallbackClientBaseTests(RoomHost host)
        {
            _host = host;
        }

        private RoomClient Subscribe(string address, out string sessionId, out IRoom channel)
        {
            TestClient.Settle();
            channel = new DuplexChannelFactory<IRoom>(new InstanceContext(_callback), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
            sessionId = channel.Subscribe();
            // Each Subscribe adds one client and takes one, so the fixture's queue is empty
            // between calls.
            Assert.True(_host.Service.Clients.TryTake(out var client, Wait));
            return client;
        }

        [Fact]
        public void KnowsTheSessionAndTheClientAddress()
        {
            var client = Subscribe(RoomHost.Address, out var sessionId, out var channel);
            Assert.Equal(sessionId, client.SessionId);
            Assert.True(client.IsCallBackOpening);
            Assert.Equal("127.0.0.1", client.IPAddress);
            ((ICommunicationObject)channel).Abort();

            client = Subscribe(RoomHost.IPv6Address, out sessionId, out channel);
            Assert.Equal(sessionId, client.SessionId);
            Assert.Equal("127.0.0.1", client.IPAddress);
            ((ICommunicationObject)channel).Abort();
        }

        [Fact]
        public void CallbacksArriveInOrderAndAFailingOneIsReported()
        {
            var client = Subscribe(RoomHost.Address, out _, out var channel);
            var failures = new BlockingCollection<Exception>();
            client.TaskOnExceptionEvent += failures.Add;
            client.Send(c => c.Said("1"));
            client.Send(c => c.Said("2"));
            // The third queued action throws; the callbacks after it must still arrive.
            client.Send(c => throw new InvalidOperationException("boom"));
            client.Send(c => c.Said("3"));

            // The exact order 1, 2, 3 shows the failure neither stopped nor reordered the queue.
            foreach (var expected in new[] { "1", "2", "3" })
            {
                Assert.True(_callback.Received.TryTake(out var said, Wait));
                Assert.Equal(expected, said);
            }
            Assert.True(failures.TryTake(out var failure, Wait));
            Assert.Equal("boom", failure.Message);
            ((ICommunicationObject)channel).Abort();
        }

        [Fact]
        public void ClosingTheCallbackChannelRaisesCallbackClosedButDisposeDoesNot()
        {
            var client = Subscribe(RoomHost.Address, out var sessionId, out var channel);
            var closed = new BlockingCollection<string>();
            client.CallbackClosedEvent += closed.Add;
            client.CloseCallbackChannel();
            // Closing the service side of the callback channel raises the event with that
            // session's id.
            Assert.True(closed.TryTake(out var closedId, Wait));
            Assert.Equal(sessionId, closedId);
            Assert.False(client.IsCallBackOpening);
            ((ICommunicationObject)channel).Abort();

            client = Subscribe(RoomHost.Address, out _, out channel);
            client.CallbackClosedEvent += closed.Add;
            // Dispose marks the callback closed, but the test expects no CallbackClosedEvent
            // within half a second.
            client.Dispose();
            Assert.False(client.IsCallBackOpening);
            Assert.False(closed.TryTake(out _, TimeSpan.FromMilliseconds(500)));
            ((ICommunicationObject)channel).Abort();
        }
    }
}
