/*
 * Tests ServiceFactoryBase through TestClient, which exposes its request-reply, duplex-by-name and
 * TCP channel forms and settles before each one. The EchoHost fixture serves one EchoService on an
 * IEcho and an IChat endpoint. Echo either answers or throws a fault, and Say answers through the
 * caller's callback channel into a ChatCallback. Contracts derived from IEcho and IChat add no
 * operations, so calls through them reach the same endpoints while the client picks its endpoint
 * by contract, configuration name or address. The assembly attribute runs every test class in the
 * assembly one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using EVMETOR.Common.WCF.Client;
using Xunit;

// Mono's configuration system is not safe for threads: hosts and factories read it one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVMETOR.Common.Tests
{
    [ServiceContract]
    public interface IEcho
    {
        [OperationContract]
        string Echo(string text);
    }

    [ServiceContract]
    public interface IEchoByName : IEcho { }

    [ServiceContract]
    public interface IEchoByAddress : IEcho { }

    [ServiceContract]
    public interface IEchoFaulting : IEcho { }

    [ServiceContract(CallbackContract = typeof(IChatCallback))]
    public interface IChat
    {
        [OperationContract]
        void Say(string text);
    }

    /// <summary>
    /// IChatByConfig is the contract the "duplex" configuration endpoint is opened with.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IChatCallback))]
    public interface IChatByConfig : IChat { }

    public interface IChatCallback
    {
        [OperationContract(IsOneWay = true)]
        void Said(string text);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EchoService : IEcho, IChat
    {
        public string Echo(string text)
        {
            // The text "fail" makes the operation throw a FaultException, which reaches the caller
            // as a fault.
            if (text == "fail") throw new FaultException(text);
            return "echo " + text;
        }

        public void Say(string text)
        {
            // Said is one-way, so the reply goes back on the caller's callback channel without
            // waiting.
            OperationContext.Current.GetCallbackChannel<IChatCallback>().Said("said " + text);
        }
    }

    /// <summary>
    /// Callbacks run on WCF threads rather than a captured synchronization context, so they can
    /// arrive while a test thread blocks in TryTake.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ChatCallback : IChatCallback
    {
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

        public void Said(string text) => Received.Add(text);
    }

    /// <summary>A caller's client, as a subclass of ServiceFactoryBase.</summary>
    public class TestClient : ServiceFactoryBase
    {
        public void Call<T>(Action<T> call) { Settle(); ClientHandler(call); }
        public void Call<T>(string endpointConfigName, Action<T> call) { Settle(); ClientHandler(endpointConfigName, call); }
        public void CallAt<T>(string address, Action<T> call) { Settle(); ClientHandler(GetEndpointAddress(address), call); }
        public T Duplex<T>(string endpointConfigName, InstanceContext context) { Settle(); return CreateChannel<T>(endpointConfigName, context); }
        public T Tcp<T>(string address, InstanceContext context) { Settle(); return GetTCPFactory<T>(null, GetEndpointAddress(address), context); }

        /// <summary>
        /// Mono's net.tcp listener can miss a connection that arrives while it is still arming its
        /// next accept after the previous one; the connection then hangs. Each new channel waits
        /// a moment first.
        /// </summary>
        public static void Settle() => System.Threading.Thread.Sleep(100);
    }

    public sealed class EchoHost : IDisposable
    {
        public const string EchoAddress = "net.tcp://127.0.0.1:47311/";
        public const string ChatAddress = "net.tcp://127.0.0.1:47312/";
        /// <summary>
        /// ServiceHost is given an instance, which the single-instance behaviour on EchoService
        /// needs.
        /// </summary>
        private readonly ServiceHost _host = new ServiceHost(new EchoService());

        public EchoHost()
        {
            _host.AddServiceEndpoint(typeof(IEcho), new NetTcpBinding(SecurityMode.None), EchoAddress);
            _host.AddServiceEndpoint(typeof(IChat), new NetTcpBinding(SecurityMode.None), ChatAddress);
            _host.Open();
        }

        public void Dispose() => _host.Close();
    }

    public class ServiceFactoryBaseTests : IClassFixture<EchoHost>
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly TestClient _client = new TestClient();

        [Fact]
        public void RequestReplyCallsGoThroughEachEndpointFormAndCloseTheChannel()
        {
            // The channel is captured inside the call so its state can be checked after the
            // handler returns.
            IEcho channel = null;
            string result = null;
            _client.Call<IEcho>(c => { channel = c; result = c.Echo("a"); });
            Assert.Equal("echo a", result);
            Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)channel).State);

            // Here the endpoint is chosen by its configuration name; the next call chooses it by
            // address.
            _client.Call<IEchoByName>("byName", c => result = c.Echo("b"));
            Assert.Equal("echo b", result);

            _client.CallAt<IEchoByAddress>(EchoHost.EchoAddress, c => result = c.Echo("c"));
            Assert.Equal("echo c", result);

            // The same contract at an address where nothing listens does not reach the first endpoint.
            Assert.ThrowsAny<Exception>(() => _client.CallAt<IEcho>("net.tcp://127.0.0.1:47316/", c => result = c.Echo("d")));
            // result still holds "echo c", so the call failed before any reply reached the lambda.
            Assert.Equal("echo c", result);
        }

        [Fact]
        public void FailedCallIsRethrownAndTheChannelAborted()
        {
            IEchoFaulting channel = null;
            // The fault comes back out of the handler unchanged, and the channel ends in Closed,
            // the state that Abort also leaves.
            Assert.Throws<FaultException>(() => _client.Call<IEchoFaulting>(c => { channel = c; c.Echo("fail"); }));
            Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)channel).State);

            channel = null;
            // An exception from the caller's own code after a good call is rethrown as it is, and
            // the channel still ends in Closed.
            Assert.Throws<InvalidOperationException>(() => _client.CallAt<IEchoFaulting>(EchoHost.EchoAddress, c =>
            {
                channel = c;
                c.Echo("a");
                throw new InvalidOperationException();
            }));
            Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)channel).State);
        }

        [Fact]
        public void DuplexChannelsDeliverTheServiceCallbacks()
        {
            var callback = new ChatCallback();
            // A null configuration name and an explicit address; the service's Said reaches the
            // callback object.
            var tcp = _client.Tcp<IChat>(EchoHost.ChatAddress, new InstanceContext(callback));
            tcp.Say("tcp");
            Assert.True(callback.Received.TryTake(out var said, Wait));
            Assert.Equal("said tcp", said);
            ((ICommunicationObject)tcp).Abort();

            var byConfig = _client.Duplex<IChatByConfig>("duplex", new InstanceContext(callback));
            byConfig.Say("config");
            Assert.True(callback.Received.TryTake(out said, Wait));
            Assert.Equal("said config", said);

            // A second channel of the same contract calls back its own InstanceContext's object.
            var other = new ChatCallback();
            var otherByConfig = _client.Duplex<IChatByConfig>("duplex", new InstanceContext(other));
            otherByConfig.Say("other");
            Assert.True(other.Received.TryTake(out said, Wait));
            Assert.Equal("said other", said);
            ((ICommunicationObject)byConfig).Abort();
            ((ICommunicationObject)otherByConfig).Abort();
        }
    }
}
