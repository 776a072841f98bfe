/*
 * Runs a fixed number of long-running worker tasks that take items from one shared, unbounded
 * blocking queue and pass each item to a single processing delegate. Producers call Produce from
 * any thread, and Start must run for anything to be consumed. Stop or Dispose cancels the token
 * that Produce uses and marks the queue complete. The workers then drain what is left and exit,
 * and the last one to exit raises the completion event. An error from the delegate is reported
 * through an event with the worker's index and does not stop that worker.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace EVMETOR.Common
{
    public class DataConsumer<T> : IDisposable
    {
        #region 字段属性

        private readonly BlockingCollection<T> _messageCollection;

        private readonly object _lockObj = new object();

        private readonly Task[] _consumers;

        private readonly int _concurrentLevel;

        private readonly Action<T> _processAction;

        private readonly CancellationToken _token;

        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Counts the workers that have left their loop. It changes only under _lockObj, so exactly
        /// one worker sees it reach _concurrentLevel.
        /// </summary>
        private int _completeCount;

        /// <summary>
        /// 消费完毕事件
        /// </summary>
        public event ConsumeCompletedEventHandler ConsumeCompleteEvent;

        /// <summary>
        /// Task异常事件
        /// </summary>
        public event TaskOnFaultedHandler TaskOnExceptionEvent;

        /// <summary>
        /// 当前消息队列的数量
        /// </summary>
        public int CurrentCount
        {
            get { return _messageCollection.Count; }
        }

        #endregion 字段属性

        #region 构造函数

        /// <summary>
        /// 实例化消费者
        /// </summary>
        /// <param name="concurrentLevel">任务并发数</param>
        /// <param name="action">数据消费行为方法</param>
        public DataConsumer(int concurrentLevel, Action<T> action)
        {
            _messageCollection = new BlockingCollection<T>();
            _token = _tokenSource.Token;
            _processAction = action;

            _concurrentLevel = concurrentLevel;
            // One slot per worker: with concurrentLevel 3, Start fills slots 0 to 2, and the
            // completion event fires when the counter reaches 3.
            _consumers = new Task[concurrentLevel];

        }

        #endregion 构造函数

        #region kConsumers持续工作方法组

        /// <summary>
        /// 开始消费
        /// </summary>
        public void Start()
        {
            for (var i = 0; i < _concurrentLevel; i++)
            {
                // Copied so that each lambda captures its own index and not the shared loop
                // variable.
                var taskIndex = i;
                _consumers[i] = Task.Factory.StartNew(() => Consume(taskIndex), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// 关闭消费功能
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// kConsumers工作方法
        /// </summary>
        /// <param name="taskIndex"></param>
        private void Consume(int taskIndex)
        {
            // IsCompleted becomes true only after adding is complete and the queue is empty, so
            // items queued before Stop are still processed.
            while (!_messageCollection.IsCompleted)
            {

                try
                {
                    T action;
                    // No token is passed, so the wait ends only when an item arrives, or when the
                    // queue is completed and empty (then TryTake returns false). Null items are
                    // taken and skipped.
                    if (_messageCollection.TryTake(out action, Timeout.Infinite) && action != null)
                    {
                        _processAction.Invoke(action);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // After reporting, the worker keeps looping, so one failing item does not end
                    // it. With no handler attached, the exception is dropped.
                    if (TaskOnExceptionEvent != null)
                    {
                        TaskOnExceptionEvent(taskIndex, ex);
                    }
                }
            }

            TaskComplete();
        }

        /// <summary>
        /// 完成任务
        /// </summary>
        private void TaskComplete()
        {
            //如果所有任务完成，执行任务完成动作
            lock (_lockObj)
            {
                _completeCount++;
                if (_completeCount == _concurrentLevel && ConsumeCompleteEvent != null)
                {
                    ConsumeCompleteEvent();
                }
            }
        }

        #endregion kConsumers持续工作方法组

        #region 常规方法组

        /// <summary>
        /// 生产
        /// 如果已被Disposed,会触发异常
        /// </summary>
        /// <param name="t"></param>
        public void Produce(T t)
        {
            _messageCollection.Add(t, _token);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            _tokenSource.Cancel();
            _messageCollection.CompleteAdding();
        }

        #endregion 常规方法组

        public delegate void ConsumeCompletedEventHandler();

        public delegate void TaskOnFaultedHandler(int taskIndex, Exception exception);
    }
}
