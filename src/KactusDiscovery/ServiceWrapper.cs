using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a client channel for the contract T on net.tcp://{host}:{port}/{name of T}, the
    /// application server's host name and TCP port. The binding carries the session that the
    /// contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
            KnownTypesBehavior.AddTo(factory.Endpoint);
            this.Channel = (T)new ChannelProxy<T>(factory).GetTransparentProxy();
        }

        public T Channel { get; private set; }
    }

    /// <summary>
    /// Hands each operation's own known types (the ServiceKnownType attributes of the contract) to
    /// its serializer, which Mono's message formatter leaves out for synchronous operations.
    /// Client and server endpoints both need it.
    /// </summary>
    public class KnownTypesBehavior : DataContractSerializerOperationBehavior
    {
        private OperationDescription operation;

        public KnownTypesBehavior(OperationDescription operation) : base(operation)
        {
            this.operation = operation;
        }

        public static void AddTo(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, this.operation.KnownTypes);
        }
    }

    /// <summary>
    /// Stands for the channel of T. Mono's net.tcp channel connects as soon as it is created, where
    /// the .NET Framework connects at the first call, and lets a broken connection out as
    /// IOException or SocketException, or as a TimeoutException before the operation's time is up
    /// (a connection that the server closed), where the .NET Framework raises
    /// CommunicationException. This proxy creates the channel at the first call and raises the
    /// latter, so that the callers see what they expect.
    /// </summary>
    class ChannelProxy<T> : RealProxy, IRemotingTypeInfo
    {
        private ChannelFactory<T> factory;
        private object channel;

        public ChannelProxy(ChannelFactory<T> factory) : base(typeof(T))
        {
            this.factory = factory;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsAssignableFrom(typeof(IClientChannel));
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object[] args = call.Args;
            DateTime start = DateTime.UtcNow;
            try
            {
                if (this.channel == null && call.MethodBase.DeclaringType != typeof(T))
                {
                    // A channel that never connected has nothing to close: it reads as faulted.
                    object state = call.MethodName == "get_State" ? (object)CommunicationState.Faulted : null;
                    return new ReturnMessage(state, null, 0, call.LogicalCallContext, call);
                }
                if (this.channel == null)
                {
                    this.channel = this.factory.CreateChannel();
                }
                object ret = call.MethodBase.Invoke(this.channel, args);
                return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException ? e.InnerException : e;
                if (error is IOException || error is SocketException
                    || (error is TimeoutException && this.channel != null && DateTime.UtcNow - start < ((IContextChannel)this.channel).OperationTimeout))
                {
                    error = new CommunicationException(error.Message, error);
                }
                return new ReturnMessage(error, call);
            }
        }
    }
}
