/*
 * Runs one scenario against both DataConsumer classes, EVMETOR.Common's and WCF.Server's, through
 * a helper that receives each started consumer's Produce and Stop. A further test covers, on the
 * Common one, a failing item, a null item and Produce after Dispose.
 */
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
            AssertProcessesEachItemOnceAndDrainsOnStop((action, completed, failed) =>
            {
                var consumer = new DataConsumer<object>(3, action);
                consumer.ConsumeCompleteEvent += () => completed();
                consumer.TaskOnExceptionEvent += (index, ex) => failed(ex);
                consumer.Start();
                // Method groups are returned so the helper drives either class the same way.
                return (consumer.Produce, consumer.Stop);
            });

        [Fact]
        public void ServerCopyProcessesEachItemOnceAndDrainsTheQueueOnStop() =>
            AssertProcessesEachItemOnceAndDrainsOnStop((action, completed, failed) =>
            {
                var consumer = new WCF.Server.DataConsumer<object>(3, action);
                consumer.ConsumeCompleteEvent += () => completed();
                consumer.TaskOnExceptionEvent += (index, ex) => failed(ex);
                consumer.Start();
                return (consumer.Produce, consumer.Stop);
            });

        /// <summary>
        /// Runs three started workers, given as their Produce and Stop, through one job; then stops
        /// three idle ones. No stop is reported as a failure.
        /// </summary>
        private static void AssertProcessesEachItemOnceAndDrainsOnStop(
            Func<Action<object>, Action, Action<Exception>, (Action<object> Produce, Action Stop)> start)
        {
            var failures = new ConcurrentQueue<Exception>();
            var processed = new ConcurrentBag<int>();
            var gate = new ManualResetEventSlim();
            var completed = new ManualResetEventSlim();
            var completeCount = 0;
            // Every item waits on the gate, so the queue is still full when Stop is called.
            var consumer = start(item => { gate.Wait(Wait); processed.Add((int)item); },
                () => { Interlocked.Increment(ref completeCount); completed.Set(); }, failures.Enqueue);
            for (var i = 0; i < 50; i++) consumer.Produce(i);

            consumer.Stop();
            // Stop returns while items are still blocked, and completion is not yet reported.
            Assert.False(completed.IsSet);
            gate.Set();

            Assert.True(completed.Wait(Wait));
            // Sorting removes the effect of three workers: every value from 0 to 49 was processed
            // exactly once.
            Assert.Equal(Enumerable.Range(0, 50), processed.OrderBy(i => i));
            Thread.Sleep(100);
            // A further 100 ms with the count still at 1 shows completion is raised once, not once
            // per worker.
            Assert.Equal(1, completeCount);

            var idleCompleted = new ManualResetEventSlim();
            // A consumer stopped with nothing queued still reports completion.
            var idle = start(item => { }, idleCompleted.Set, failures.Enqueue);
            Thread.Sleep(100);
            idle.Stop();
            Assert.True(idleCompleted.Wait(Wait));
            Assert.Empty(failures);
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
            // Had null reached the action it would be queued, since it is not "bad"; the expected
            // a, b shows it was skipped.
            consumer.Produce(null);
            // The ArgumentException is reported once, and the single worker goes on to "b".
            consumer.Produce("bad");
            consumer.Produce("b");
            // Dispose, like Stop, drains the queue before completion is raised.
            consumer.Dispose();

            Assert.True(completed.Wait(Wait));
            Assert.Equal(new[] { "a", "b" }, processed);
            Assert.IsType<ArgumentException>(Assert.Single(failures));
            Assert.ThrowsAny<Exception>(() => consumer.Produce("c"));
        }
    }
}
