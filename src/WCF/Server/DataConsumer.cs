/*
 * A fixed pool of long-running tasks drains a shared blocking queue and passes each non-null item
 * to one action. Produce adds items, and Start must be called before anything is consumed. Stop or
 * Dispose cancels the token and completes adding, so later Produce calls throw, while the workers
 * finish the items already queued and then exit. Each worker counts its exit under a lock, and the
 * last one to exit raises the completion event. Exceptions from the action are reported with the
 * worker's index, and the worker keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace EVMETOR.Common.WCF.Server
{
    public class DataConsumer<T>: IDisposable
    {
        public delegate void ConsumeCompletedEventHandler();
        public event ConsumeCompletedEventHandler ConsumeCompleteEvent;

        public delegate void TaskOnFaultedHandler(int taskIndex,Exception exception);
        public event TaskOnFaultedHandler TaskOnExceptionEvent;
        private readonly BlockingCollection<T> _messageCollection;
        private readonly Task[] _consumers;
        private readonly int _concurrentLevel;
        private readonly Action<T> _processAction;
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private readonly CancellationToken _token;
        private int _completeCount = 0;
        private readonly object _lockObj = new object();

        public int CurrentCount => _messageCollection.Count;

        public DataConsumer(int concurrentLevel,Action<T> action)
        {
            _messageCollection = new BlockingCollection<T>();
            _token = _tokenSource.Token;
            _processAction = action;
            _concurrentLevel = concurrentLevel;
            // Sized to the worker count; Start fills one slot per worker, indexed from 0.
            _consumers = new Task[concurrentLevel];
        }

        public void Start()
        {
            for (int i = 0; i < _concurrentLevel; i++)
            {
                // Copied on each pass so that each lambda captures its own index rather than the
                // shared loop variable.
                int taskIndex = i;
                _consumers[i]= Task.Factory.StartNew(()=>Consume(taskIndex),TaskCreationOptions.LongRunning);
            }
        }

        public void Stop()
        {
            Dispose();
        }

        private void Consume(int taskIndex)
        {
            while(!_messageCollection.IsCompleted)
            {
                try
                {
                    T message;
                    // TryTake returns false, rather than throwing, if adding completes while it
                    // waits; the loop condition then ends the worker.
                    // Null items are skipped, so null can be queued to wake a worker without
                    // processing anything.
                    if (_messageCollection.TryTake(out message, Timeout.Infinite) && message != null)   
                        _processAction(message);
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // The exception is reported without being rethrown, so one failing item leaves
                    // the worker running; with no subscribers the exception is dropped.
                    if (TaskOnExceptionEvent != null)
                        TaskOnExceptionEvent(taskIndex,e);
                }
            }
            TaskComplete();
        }

        private void TaskComplete()
        {
            lock(_lockObj)
            {
                _completeCount++;
                // With concurrentLevel 3, the third exit makes the count 3 and fires the event
                // once; the lock stops two exits from both reaching the check with the same count.
                if (_completeCount == _concurrentLevel && ConsumeCompleteEvent != null)
                    ConsumeCompleteEvent();
            }
        }

        public void Produce(T t)
        {
            _messageCollection.Add(t, _token);
        }


        public  void Dispose()
        {
            _tokenSource.Cancel();
            // Workers leave their loop only once the queue is both empty and completed, so items
            // already queued are still processed.
            _messageCollection.CompleteAdding();
        }
    }
}
