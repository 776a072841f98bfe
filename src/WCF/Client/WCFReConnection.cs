/*
 * Keeps a client proxy connected through a background loop. Every few seconds, the loop calls a
 * caller-supplied connect action on the current proxy and checks whether its channel is open. If
 * the channel is not open, or the connect action throws, the proxy is closed or aborted and
 * replaced through the create function. In the throwing case the connect action is retried at
 * once. A status event is raised only when the online flag flips, and failures are passed on
 * through the reconnection exception event. Dispose clears the loop flag and closes the current
 * proxy.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace EVMETOR.Common.WCF.Client
{
    public class WcfReConnection<T> where T : class
    {
        #region 字段属性
        private readonly Func<T> _createChannelFunc;
        private readonly Action<T> _connectServerAction; 

        /// <summary>
        /// 重连异常事件
        /// </summary>
        public event ReConnectedExceptionHandler ReConnectedExceptionEvent;

        public delegate void ReConnectedExceptionHandler(Exception exception);

        /// <summary>
        /// channel状态改变事件
        /// </summary>
        public event ChannelStatusChangedHandler ChannelStatusChangedEvent;

        public delegate void ChannelStatusChangedHandler(bool status);

        /// <summary>
        /// Starts false, so the first successful check raises ChannelStatusChangedEvent(true).
        /// </summary>
        private bool _isOnline;

        /// <summary>
        /// Marked volatile because Dispose writes it from another thread while the background loop
        /// reads it on every pass.
        /// </summary>
        private volatile bool _canReconnection = true; 

        private T _clientProxy;

        #endregion 字段属性


        #region 构造函数

        /// <summary>
        /// 实例化WCF重连类
        /// </summary>
        /// <param name="createChannelFunc"></param>
        /// <param name="connectServerAction"></param>
        public WcfReConnection(Func<T> createChannelFunc, Action<T> connectServerAction)
        {
            _createChannelFunc = createChannelFunc;
            _connectServerAction = connectServerAction;
        }

        #endregion 构造函数


        #region 私有函数

        /// <summary>
        /// 触发重连异常事件
        /// </summary>
        /// <param name="ex"></param>
        private void OnReConnectedException(Exception ex)
        {
            if (ReConnectedExceptionEvent != null)
            {
                ReConnectedExceptionEvent(ex);
            }
        }

        /// <summary>
        /// 触发连接通道状态改变事件
        /// </summary>
        /// <param name="status"></param>
        private void OnChannelStatusChanged(bool status)
        {
            // Only transitions raise the event; repeated equal results, such as true on every
            // healthy tick, are suppressed. Handlers run on the loop's thread.
            if (_isOnline != status)
            {
                _isOnline = status;
                if (ChannelStatusChangedEvent != null)
                {
                    ChannelStatusChangedEvent(status);
                }
            }
        }

        #endregion 私有函数

        #region public方法组
        public void Dispose()
        {
            _canReconnection = false;
            CloseProxy(_clientProxy);
        }


        #region private方法组
        /// <summary>
        /// 关闭客户端代理
        /// </summary>
        /// <param name="proxy"></param>
        private void CloseProxy(T proxy)
        {
            // Close is tried first for a graceful shutdown. If it throws, as it does on a faulted
            // channel, Abort releases the proxy instead.
            if (proxy is ICommunicationObject)
            {
                try
                {
                    (proxy as ICommunicationObject).Close();
                }
                catch (Exception)
                {
                    (proxy as ICommunicationObject).Abort();
                }
                proxy = null;
            }
        }

        /// <summary>
        /// 获取客户端代理通道状态
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns></returns>
        private CommunicationState GetCommunicationState(T proxy)
        {
            // A proxy that is not a communication object counts as Faulted, so it is replaced on
            // every tick.
            return proxy is ICommunicationObject ? (proxy as ICommunicationObject).State : CommunicationState.Faulted;
        }
        #endregion
        /// <summary>
        /// 初始化重连机制
        /// </summary>
        /// <param name="interval">侦测时间间隔</param>
        public void InitReconnectionTask(int interval = 5)
        {
            // The first proxy is created on the caller's thread, so an exception from the create
            // function reaches the caller and no loop is started.
            _clientProxy = _createChannelFunc();
            //尝试重连
            var reconnectTask = Task.Factory.StartNew(() =>
            {
                while (_canReconnection)
                {
                    try
                    {
                        // 检查并连接
                        _connectServerAction(_clientProxy);

                        if (GetCommunicationState(_clientProxy) == CommunicationState.Opened)
                        {
                            OnChannelStatusChanged(true);
                        }
                        else
                        {
                            // In this branch the connect action is not retried right away; the new
                            // proxy gets its first try on the next tick.
                            CloseProxy(_clientProxy);
                            //获取实例并连接
                            OnChannelStatusChanged(false);
                            _clientProxy = _createChannelFunc();
                        }

                    }
                    catch (Exception)
                    {
                        // Here the retry is immediate: the old proxy is closed, and a new one is
                        // created and connected. Only a successful connect marks the connection
                        // online.
                        try
                        {
                            CloseProxy(_clientProxy);
                            //获取实例并连接
                            _clientProxy = _createChannelFunc();
                            _connectServerAction(_clientProxy);
                            OnChannelStatusChanged(true);
                        }
                        catch (Exception exception)
                        {
                            OnChannelStatusChanged(false);
                            OnReConnectedException(new Exception("重连异常", exception));
                        }
                    }
                    // interval is in seconds. With the default of 5, checks run 5 seconds apart,
                    // and after Dispose the loop can take about that long to notice the cleared
                    // flag.
                    Thread.Sleep(TimeSpan.FromSeconds(interval));
                }
                // Dispose可能发生在重连过程中，关闭循环最后创建的代理
                CloseProxy(_clientProxy);

            }, TaskCreationOptions.LongRunning);

            // Only exceptions that escape the loop body fault the task, for example one thrown by
            // an event handler inside the catch. The resulting AggregateException is then reported
            // through the same event.
            reconnectTask.ContinueWith(
                t => OnReConnectedException(t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        #endregion

    }
}
