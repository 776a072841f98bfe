using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace EVMETOR.Common.Tests
{
    public class DataConsumerTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void ProcessesEachItemOnceAndDrainsTheQueueOnStop() =>
            AssertProcessesEachItemOnceAndDrainsOnStop((action, completed) =>
            {
                var consumer = new DataConsumer<object>(3, action);
                consumer.ConsumeCompleteEvent += () => completed();
                consumer.Start();
                return (consumer.Produce, consumer.Stop);
            });

        [Fact]
        public void ServerCopyProcessesEachItemOnceAndDrainsTheQueueOnStop() =>
            AssertProcessesEachItemOnceAndDrainsOnStop((action, completed) =>
            {
                var consumer = new WCF.Server.DataConsumer<object>(3, action);
                consumer.ConsumeCompleteEvent += () => completed();
                consumer.Start();
                return (consumer.Produce, consumer.Stop);
            });

        /// <summary>Runs three started workers, given as their Produce and Stop, through one job.</summary>
        private static void AssertProcessesEachItemOnceAndDrainsOnStop(
            Func<Action<object>, Action, (Action<object> Produce, Action Stop)> start)
        {
            var processed = new ConcurrentBag<int>();
            var gate = new ManualResetEventSlim();
            var completed = new ManualResetEventSlim();
            var completeCount = 0;
            var consumer = start(item => { gate.Wait(Wait); processed.Add((int)item); },
                () => { Interlocked.Increment(ref completeCount); completed.Set(); });
            for (var i = 0; i < 50; i++) consumer.Produce(i);

            consumer.Stop();
            Assert.False(completed.IsSet);
            gate.Set();

            Assert.True(completed.Wait(Wait));
            Assert.Equal(Enumerable.Range(0, 50), processed.OrderBy(i => i));
            Thread.Sleep(100);
            Assert.Equal(1, completeCount);
        }

        [Fact]
        public void FailingItemIsReportedNullIsSkippedAndProduceAfterStopThrows()
        {
            var processed = new ConcurrentQueue<string>();
            var failures = new ConcurrentQueue<Exception>();
            var completed = new ManualResetEventSlim();
            var consumer = new DataConsumer<string>(1, item =>
            {
                if (item == "bad") throw new ArgumentException(item);
                processed.Enqueue(item);
            });
            consumer.TaskOnExceptionEvent += (index, ex) => failures.Enqueue(ex);
            consumer.ConsumeCompleteEvent += completed.Set;
            consumer.Start();
            consumer.Produce("a");
            consumer.Produce(null);
            consumer.Produce("bad");
            consumer.Produce("b");
            consumer.Dispose();

            Assert.True(completed.Wait(Wait));
            Assert.Equal(new[] { "a", "b" }, processed);
            Assert.Single(failures.OfType<ArgumentException>());
            Assert.ThrowsAny<Exception>(() => consumer.Produce("c"));
        }
    }
}
