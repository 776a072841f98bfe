/*
 * Server-side wrapper for one duplex session. It is built inside a service operation and takes the
 * caller's callback proxy, session id and remote IP from the OperationContext. Derived classes
 * queue callback calls with CallbackProduce. A single-worker DataConsumer runs them one at a time,
 * in queue order, on a background thread, so the operation that queues a call does not wait for
 * the client. When the callback channel faults it is aborted; the resulting Closed event disposes
 * the wrapper and raises CallbackClosedEvent with the session id.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace EVMETOR.Common.WCF.Server
{
    public abstract class CallbackClientBase<T> : IDisposable
    {

        #region 字段属性

        private DataConsumer<Action<T>> _callbackQueue;

        protected T CallbackContract;

        /// <summary>
        /// The same proxy as CallbackContract, seen as a channel. Disposal clears both.
        /// </summary>
        protected IChannel CallbackChannel;

        private readonly string _sessionId;

        private readonly string _ipAddress;

        /// <summary>
        /// Task异常事件
        /// </summary>
        public event Action<Exception> TaskOnExceptionEvent;

        /// <summary>
        /// 注销事件
        /// </summary>
        public event CallbackClosedEventHandler CallbackClosedEvent;

        public delegate void CallbackClosedEventHandler(string sessionId);

        public string SessionId
        {
            get { return _sessionId; }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
        }

        /// <summary>
        /// 回调通道是否处于打开状态
        /// </summary>
        public bool IsCallBackOpening
        {
            get { return CallbackChannel != null && CallbackChannel.State == CommunicationState.Opened; }
        }

        #endregion

        #region 构造函数

        protected CallbackClientBase(OperationContext currentOc)
        {
            try
            {
                CallbackContract = currentOc.GetCallbackChannel<T>();
                _ipAddress = GetClientIp(currentOc);
                _sessionId = currentOc.SessionId;
                // The callback proxy also implements IChannel, which exposes its state and its
                // Closed and Faulted events.
                CallbackChannel = (IChannel)CallbackContract;
                CallbackChannel.Closed += callbackChannel_Closed;
                CallbackChannel.Faulted += callbackChannel_Faulted;

                // A concurrency level of 1 keeps callbacks in the order they were produced. The
                // null check skips actions still queued after Dispose has cleared
                // CallbackContract, because the queue keeps draining after it is completed.
                _callbackQueue = new DataConsumer<Action<T>>(1, method =>
                {
                    if (CallbackContract != null)
                    {
                        method(CallbackContract);
                    }
                });
                _callbackQueue.TaskOnExceptionEvent += _callbackQueue_TaskOnExceptionEvent;
                _callbackQueue.Start();
            }
            catch (Exception)
            {
                // Undoes whatever was set up before the failure. Both disposal helpers skip parts
                // that are still null.
                Dispose();
                throw;
            }
        }

        private void OnTaskOnExceptionEvent(Exception obj)
        {
            if (TaskOnExceptionEvent != null)
            {
                TaskOnExceptionEvent(obj);
            }
        }

        #endregion

        #region IDispose

        private void OnCallbackClosed()
        {
            if (CallbackClosedEvent != null)
            {
                CallbackClosedEvent(SessionId);
            }
        }

        #endregion IDispose

        #region private方法组

        /// <summary>
        /// 获取客户端IP
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private string GetClientIp(OperationContext context)
        {
            var messageProperties = context.IncomingMessageProperties;
            var endpointProperty = messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            var ipAddress = endpointProperty.Address;
            // The IPv6 loopback is reported as the IPv4 loopback; all other addresses are returned
            // unchanged.
            if (ipAddress.Equals("::1"))
            {
                ipAddress = "127.0.0.1";
            }
            return ipAddress;
        }

        void callbackChannel_Faulted(object sender, EventArgs e)
        {
            var comObj = sender as ICommunicationObject;
            if (comObj != null)
            {
                // Abort moves the channel to Closed, which raises Closed and runs
                // callbackChannel_Closed. This is how a faulted client session gets cleaned up.
                comObj.Abort();
            }
        }

        void callbackChannel_Closed(object sender, EventArgs e)
        {
            // SessionId is a readonly field, so it is still readable after Dispose and the event
            // carries it.
            Dispose();
            OnCallbackClosed();
        }

        void _callbackQueue_TaskOnExceptionEvent(int taskIndex, Exception exception)
        {
            OnTaskOnExceptionEvent(exception);
        }

        #endregion private方法组

        #region CallbackImp私有方法组

        /// <summary>
        /// 回调生产
        /// </summary>
        /// <param name="action"></param>
        protected void CallbackProduce(Action<T> action)
        {
            _callbackQueue.Produce(action);
        }

        #endregion CallbackImp私有方法组

        #region 常规方法组

        public virtual void Dispose()
        {
            // The channel is released first so that CallbackContract is cleared before the queue
            // is completed. Actions left in the queue are then skipped by the null check in the
            // constructor's delegate.
            DisposeCallbackChannel();
            DisposeCallbackQueue();
        }

        private void DisposeCallbackQueue()
        {
            if (_callbackQueue != null)
            {
                _callbackQueue.TaskOnExceptionEvent -= _callbackQueue_TaskOnExceptionEvent;
                _callbackQueue.Dispose();
                _callbackQueue = null;
            }
        }

        private void DisposeCallbackChannel()
        {
            if (CallbackChannel != null)
            {
                // Handlers are removed before Close so that closing here does not run
                // callbackChannel_Closed again. As a result, an explicit Dispose does not raise
                // CallbackClosedEvent.
                CallbackChannel.Closed -= callbackChannel_Closed;
                CallbackChannel.Faulted -= callbackChannel_Faulted;

                try
                {
                    CallbackChannel.Close();
                }
                catch (Exception)
                {
                    CallbackChannel.Abort();
                }
                CallbackChannel = null;
                CallbackContract = default(T);
            }
        }

        #endregion 常规方法组


    }
}
