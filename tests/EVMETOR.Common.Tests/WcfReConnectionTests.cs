/*
 * Drives WcfReConnection against a service that this test opens, closes and reopens at one
 * address, reading the status and failure events from blocking collections. It then checks that
 * after Dispose the connect delegate runs no more.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using EVMETOR.Common.WCF.Client;
using Xunit;

namespace EVMETOR.Common.Tests
{
    public class WcfReConnectionTests
    {
        private const string Address = "net.tcp://127.0.0.1:47313/";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        private static ServiceHost OpenHost()
        {
            var host = new ServiceHost(new EchoService());
            host.AddServiceEndpoint(typeof(IEcho), new NetTcpBinding(SecurityMode.None), Address);
            host.Open();
            return host;
        }

        [Fact]
        public void ReportsTheServiceGoingAndComingBackAndStopsOnDispose()
        {
            var statuses = new BlockingCollection<bool>();
            var failures = new BlockingCollection<Exception>();
            var connects = 0;
            // A three-second send timeout makes the ping to a closed host fail well inside the
            // fifteen-second waits.
            var binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(3) };
            var reconnection = new WcfReConnection<IEcho>(
                () => new ChannelFactory<IEcho>(binding, Address).CreateChannel(),
                c => { Interlocked.Increment(ref connects); c.Echo("ping"); });
            reconnection.ChannelStatusChangedEvent += statuses.Add;
            reconnection.ReConnectedExceptionEvent += failures.Add;
            // The host opens before the reconnection task starts, so the first status expected is
            // online.
            var host = OpenHost();
            try
            {
                reconnection.InitReconnectionTask(1);
                Assert.True(statuses.TryTake(out var status, Wait));
                Assert.True(status);

                host.Close();
                Assert.True(statuses.TryTake(out status, Wait));
                Assert.False(status);
                Assert.True(failures.TryTake(out _, Wait));

                host = OpenHost();
                Assert.True(statuses.TryTake(out status, Wait));
                Assert.True(status);
            }
            finally
            {
                reconnection.Dispose();
                host.Close();
            }
            // The first pause lets any attempt in flight finish; an unchanged count after the
            // second pause shows no attempt was made after Dispose.
            Thread.Sleep(1500);
            var after = connects;
            Thread.Sleep(2500);
            Assert.Equal(after, connects);
        }
    }
}
