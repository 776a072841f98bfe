/*
 * Gives derived WCF client classes channels built from ChannelFactory instances, which are opened
 * once and kept in a static dictionary shared by every subclass and thread. The CreateChannel and
 * GetChannelFactory overloads fill in defaults (the "*" configuration name, no address, no
 * callback context) and all end in the full GetChannelFactory overload. GetTCPFactory uses the
 * same cache and key format. ClientHandler wraps one call: it gets a channel, runs the caller's
 * action on it and closes it, and aborts it instead if anything throws. Duplex channels are
 * created with the caller's own InstanceContext even when the cached factory was built with
 * another one.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.Xml;

namespace EVMETOR.Common.WCF.Client
{
    public abstract class ServiceFactoryBase
    {
        // 默认endpoint配置
        private const string DefaultEndpointConfigName = "*";

        // channel缓存
        protected static ConcurrentDictionary<string, ChannelFactory> ChannelFactories = new ConcurrentDictionary<string, ChannelFactory>();
        #region static Endpoint Address
        /// <summary>
        /// 获取客户端节点信息
        /// </summary>
        /// <returns></returns>
        protected EndpointAddress GetEndpointAddress(string endpointAddress)
        {
            // Returns null for null, empty or whitespace input. The factory overloads pass that
            // null on, and it appears as an empty address segment in the cache key.
            EndpointAddress result = null;
            if (!string.IsNullOrWhiteSpace(endpointAddress))
            {
                result = new EndpointAddress(endpointAddress);
            }
            return result;
        }

        #endregion static Endpoint Address

        #region WCF标准客户端服务调用统一管理

        /// <summary>
        /// WCF客户端服务调用统一管理,自动关闭服务连接
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpointAddress"></param>
        /// <param name="callMethod"></param>
        protected void ClientHandler<T>(EndpointAddress endpointAddress, Action<T> callMethod)
        {
            // The channel is created inside the wrapped ClientHandler, not here, so a failure
            // while creating it also goes through that method's catch.
            ClientHandler(() => CreateChannel<T>(endpointAddress), callMethod);
        }
        /// <summary>
        /// WCF客户端服务调用统一管理,自动关闭服务连接
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="callMethod"></param>
        protected void ClientHandler<T>(Action<T> callMethod)
        {
            // The method group resolves to the parameterless CreateChannel, which uses the cached
            // "*" factory with no address.
            ClientHandler(CreateChannel<T>, callMethod);
        }

        /// <summary>
        /// WCF客户端服务调用统一管理,自动关闭服务连接
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="callMethod"></param>
        protected void ClientHandler<T>(string endpointConfigName, Action<T> callMethod)
        {
            ClientHandler(() => CreateChannel<T>(endpointConfigName), callMethod);
        }

        /// <summary>
        /// WCF客户端服务调用统一管理,自动关闭服务连接
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="endpointAddress"></param>
        /// <param name="callMethod"></param>
        protected void ClientHandler<T>(string endpointConfigName, string endpointAddress, Action<T> callMethod)
        {
            // 获取channel
            ClientHandler(() => CreateChannel<T>(endpointConfigName, endpointAddress), callMethod);
        }

        /// <summary>
        /// WCF客户端服务调用统一管理,自动关闭服务连接
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="getChannelFunc"></param>
        /// <param name="callMethod"></param>
        protected void ClientHandler<T>(Func<T> getChannelFunc, Action<T> callMethod)
        {
            // Starts as default so that, if getChannelFunc itself throws, the catch finds no
            // communication object and only rethrows.
            T channel = default(T);
            try
            {
                // 获取channel
                channel = getChannelFunc();
                // Close runs only after the action returns normally. If Close throws, that also
                // lands in the catch and the channel is aborted.
                callMethod(channel);
                if (channel is ICommunicationObject)
                {
                    (channel as ICommunicationObject).Close();
                }
            }
            catch (Exception)
            {
                // Abort drops the channel without the graceful close exchange. This matters for a
                // faulted channel, on which Close would throw again. The original exception is
                // then rethrown unchanged.
                if (channel is ICommunicationObject)
                {
                    (channel as ICommunicationObject).Abort();
                }
                throw;
            }
        }


        #endregion WCF标准客户端服务调用统一管理

        #region 客户端创建Channel的方法组

        /// <summary>
        /// 创建Channel
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointAddress"></param>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(EndpointAddress endpointAddress)
        {
            // Uses the "*" configuration but supplies its own address, so each distinct address
            // gets its own cache entry.
            return GetChannelFactory<TChannel>(DefaultEndpointConfigName, endpointAddress, null).CreateChannel();
        }

        /// <summary>
        /// 创建Channel
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointAddress"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(EndpointAddress endpointAddress, InstanceContext instanceContext)
        {
            return CreateChannel(GetChannelFactory<TChannel>(DefaultEndpointConfigName, endpointAddress, instanceContext), instanceContext);
        }

        /// <summary>
        /// 创建Channel(可复用)
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>()
        {
            return GetChannelFactory<TChannel>().CreateChannel();
        }

        /// <summary>
        /// 创建Channel(可复用)
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(InstanceContext instanceContext)
        {
            return CreateChannel(GetChannelFactory<TChannel>(instanceContext), instanceContext);
        }

        /// <summary>
        /// 创建Channel(可复用)
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(string endpointConfigName)
        {
            // Every call creates a new channel, but all of them come from the one factory cached
            // for this contract and configuration name.
            return GetChannelFactory<TChannel>(endpointConfigName).CreateChannel();
        }

        /// <summary>
        /// 创建Channel(可复用)
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(string endpointConfigName, InstanceContext instanceContext)
        {
            return CreateChannel(GetChannelFactory<TChannel>(endpointConfigName, instanceContext), instanceContext);
        }

        /// <summary>
        /// 创建Channel(创建新的channel，非复用)
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="endpointAddress"></param>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(string endpointConfigName, string endpointAddress)
        {
            // The factory comes from the shared cache, so repeated calls with the same
            // configuration name and address reuse one factory; only the channel is new.
            return GetChannelFactory<TChannel>(endpointConfigName, endpointAddress).CreateChannel();
        }

        /// <summary>
        /// 创建Channel(创建新的channel，非复用)
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="endpointAddress"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected TChannel CreateChannel<TChannel>(string endpointConfigName, string endpointAddress, InstanceContext instanceContext)
        {
            return CreateChannel(GetChannelFactory<TChannel>(endpointConfigName, endpointAddress, instanceContext), instanceContext);
        }

        /// <summary>
        /// 用调用者的回调实例创建Channel（缓存的双工ChannelFactory可能由另一个回调实例创建）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="channelFactory"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        private static TChannel CreateChannel<TChannel>(ChannelFactory<TChannel> channelFactory, InstanceContext instanceContext)
        {
            // The cache key leaves out the InstanceContext. The cached factory may therefore have
            // been built with another callback object, or it may be a plain ChannelFactory if the
            // first caller passed no context. In that case, or when the context here is null, the
            // factory's own CreateChannel is used.
            var duplexChannelFactory = channelFactory as DuplexChannelFactory<TChannel>;
            return duplexChannelFactory != null && instanceContext != null ? duplexChannelFactory.CreateChannel(instanceContext) : channelFactory.CreateChannel();
        }

        #endregion 客户端创建Channel的方法组

        #region ChannelFactory的获取方法组

        /// <summary>
        /// 获取ChannelFactory（可复用，并缓存）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>()
        {
            return GetChannelFactory<TChannel>(DefaultEndpointConfigName);
        }

        /// <summary>
        /// 获取ChannelFactory（可复用，并缓存）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>(InstanceContext instanceContext)
        {
            return GetChannelFactory<TChannel>(DefaultEndpointConfigName, instanceContext);
        }

        /// <summary>
        /// 获取ChannelFactory（可复用，并缓存）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>(string endpointConfigName)
        {
            // GetEndpointAddress turns string.Empty into a null address, so this call shares the
            // cache entry of every other call with the same name and no address.
            return GetChannelFactory<TChannel>(endpointConfigName, string.Empty);
        }


        /// <summary>
        /// 获取ChannelFactory（可复用，并缓存）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>(string endpointConfigName, InstanceContext instanceContext)
        {
            return GetChannelFactory<TChannel>(endpointConfigName, string.Empty, instanceContext);
        }

        /// <summary>
        /// 获取ChannelFactory（创建新的channelfactory，非复用）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="endpointAddress"></param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>(string endpointConfigName, string endpointAddress)
        {
            return GetChannelFactory<TChannel>(endpointConfigName, endpointAddress, null);
        }

        /// <summary>
        /// 获取ChannelFactory（创建新的channelfactory，非复用）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="endpointAddress"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>(string endpointConfigName, string endpointAddress, InstanceContext instanceContext)
        {
            return GetChannelFactory<TChannel>(endpointConfigName, GetEndpointAddress(endpointAddress), instanceContext);
        }

        /// <summary>
        /// 获取ChannelFactory（可复用，并缓存）
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="endpointConfigName"></param>
        /// <param name="endpointAddress"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> GetChannelFactory<TChannel>(string endpointConfigName, EndpointAddress endpointAddress, InstanceContext instanceContext)
        {
            // 缓存键：通道类型Full名称、endpoint配置名与地址
            var cacheKey = typeof(TChannel).FullName + "|" + endpointConfigName + "|" + endpointAddress;
            // Example key: for a contract N.IOrder with name "*" and no address, the key is
            // "N.IOrder|*|". The key is built before a blank name is replaced by "*", so a blank
            // name and "*" get separate entries for the same configuration. This first check runs
            // without the lock, so cache hits avoid locking.
            if (ChannelFactories.ContainsKey(cacheKey))
            {
                return ChannelFactories[cacheKey] as ChannelFactory<TChannel>;
            }

            lock (ChannelFactories)
            {
                // Checked again inside the lock because another thread may have added the key
                // between the first check and taking the lock. Without this second check, two
                // factories could be opened for one key.
                if (ChannelFactories.ContainsKey(cacheKey))
                {
                    return ChannelFactories[cacheKey] as ChannelFactory<TChannel>;
                }

                if (string.IsNullOrWhiteSpace(endpointConfigName))
                {
                    endpointConfigName = DefaultEndpointConfigName; //使用默认吧
                }

                ChannelFactory<TChannel> channelFactory;

                if (instanceContext != null)
                {
                    // The duplex factory keeps this InstanceContext as its default callback. Later
                    // callers that share the cached factory pass their own context through the
                    // private CreateChannel.
                    channelFactory = new DuplexChannelFactory<TChannel>(instanceContext, endpointConfigName, endpointAddress);
                }
                else
                {
                    channelFactory = new ChannelFactory<TChannel>(endpointConfigName, endpointAddress);
                }
                // Opened before it is stored, so a factory stored here is already open. If Open
                // throws, nothing is cached and the exception reaches the caller.
                channelFactory.Open();
                ChannelFactories[cacheKey] = channelFactory;

                return channelFactory;
            }
        }

        #endregion ChannelFactory的获取方法组

        #region TCP连接部分

        /// <summary>
        /// 创建TCP
        /// </summary>        
        /// <param name="instanceContext">实例</param>
        /// <param name="endpointAddress">uri</param>
        /// <returns></returns>
        protected TChannel GetTCPFactory<TChannel>(string endpointConfigName, EndpointAddress endpointAddress, InstanceContext instanceContext)
        {
            // 缓存键：通道类型Full名称、endpoint配置名与地址
            var cacheKey = typeof(TChannel).FullName + "|" + endpointConfigName + "|" + endpointAddress;
            // 直接从缓存提取
            if (ChannelFactories.ContainsKey(cacheKey))
            {
                // Unlike GetChannelFactory, this returns a channel, created from the cached
                // factory with the caller's InstanceContext. Because it uses the same dictionary
                // and key format, a factory cached by either method under a given key is returned
                // by both.
                return CreateChannel(ChannelFactories[cacheKey] as ChannelFactory<TChannel>, instanceContext);
            }

            lock (ChannelFactories)
            {
                // 直接从缓存提取
                if (ChannelFactories.ContainsKey(cacheKey))
                {
                    return CreateChannel(ChannelFactories[cacheKey] as ChannelFactory<TChannel>, instanceContext);
                }

                if (string.IsNullOrWhiteSpace(endpointConfigName))
                {
                    endpointConfigName = DefaultEndpointConfigName; //使用默认吧
                }

                ChannelFactory<TChannel> channelFactory;

                if (instanceContext != null)
                {
                    // With a callback context, the configuration name is not used. The factory is
                    // built from the NetTcpBinding defined in code below and the given address.
                    channelFactory = CreateTCPChannel<TChannel>(instanceContext, endpointAddress);
                }
                else
                {
                    // Without a context, this falls back to the configuration-based plain factory,
                    // exactly as GetChannelFactory does.
                    channelFactory = new ChannelFactory<TChannel>(endpointConfigName, endpointAddress);
                }
                channelFactory.Open();
                ChannelFactories[cacheKey] = channelFactory;

                return CreateChannel(channelFactory, instanceContext);
            }
        }

        /// <summary>
        /// 创建TCP
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="instanceContext">实例</param>
        /// <param name="endpointAddress">uri</param>
        /// <returns></returns>
        protected ChannelFactory<TChannel> CreateTCPChannel<TChannel>(InstanceContext instanceContext, EndpointAddress endpointAddress)
        {
            // Each TimeSpan is (hours, minutes, seconds): (0, 1, 10) is 70 seconds, and the
            // SendTimeout of (0, 1, 30) is 90 seconds.
            NetTcpBinding tcpBinding = new NetTcpBinding()
            {
                OpenTimeout = new TimeSpan(0, 1, 10),   // 连接建立打开可导致的 超时时间间隔的时间跨度。 超过该时间后该连接将自动放弃
                SendTimeout = new TimeSpan(0, 1, 30),   // 连接发送数据可导致的时间跨度超时。 超过该时间后该连接将自动放弃            
                ReceiveTimeout = new TimeSpan(0, 1, 10),// 连接等待后续传入消息的可导致的时间跨度
                CloseTimeout = new TimeSpan(0, 1, 10),  // 连接关闭的时间跨度超时后的跨度， 超过该时间后该连接将自动中止                         
                MaxReceivedMessageSize = int.MaxValue,  // 通道上所接受的消息的大小, 即维护完整的消息可能为单个缓冲区分配最大内存量                                                                                           

                MaxBufferPoolSize = int.MaxValue,
                ReaderQuotas = new XmlDictionaryReaderQuotas(), //表示tcp通道能传输的二进制数据最大大小
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                MaxBufferSize = int.MaxValue,
                TransferMode = TransferMode.Buffered
            };
            // The fresh XmlDictionaryReaderQuotas then has every limit raised to int.MaxValue.
            // This makes depth, string, array, read and name-table limits as wide as
            // MaxReceivedMessageSize and MaxBufferSize.
            tcpBinding.ReaderQuotas.MaxDepth = int.MaxValue;
            tcpBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            tcpBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            tcpBinding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            tcpBinding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            // Security mode None sends messages with no transport or message protection and no
            // client credentials. The service's binding has to use the same mode for the
            // connection to be accepted.
            tcpBinding.Security.Mode = SecurityMode.None;
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            tcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.None;
            tcpBinding.Security.Message.AlgorithmSuite = SecurityAlgorithmSuite.Default;

            // Returned unopened; GetTCPFactory opens it before caching it.
            return new DuplexChannelFactory<TChannel>(instanceContext, tcpBinding, endpointAddress);
        }
        #endregion
    }
}
