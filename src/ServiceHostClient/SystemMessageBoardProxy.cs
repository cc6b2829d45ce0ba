/*
 * Gives client code access to the service host's message boards through .NET Remoting.
 * SystemMessageBoardFactory creates one MessageBoardClientProxy per board under a static lock and
 * keeps it for the life of the AppDomain. Each board proxy creates its MessageChannelClientProxy
 * and TargetCacheClientProxy on first use. The channel proxy wraps every outgoing message
 * descriptor in zero or more envelope descriptors and forwards it to a remote IMessageChannel. The
 * target cache publishes local MarshalByRefObject targets with RemotingServices.Marshal, then
 * sends a target-cache message through that same channel carrying the target's ipc URL; removal
 * sends a matching message and disconnects the object.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

using Config                  = Sage.Messaging.Config;
using IMessageChannel         = Sage.Messaging.IMessageChannel;
using InfoTrace               = Sage.Diagnostics.InfoTrace;
using ITargetCache            = Sage.Messaging.ITargetCache;
using MessageTypeDescriptor   = Sage.Messaging.MessageTypeDescriptor;
using SharedConstants         = Sage.Messaging.SharedConstants;
using SystemMessageBoardFactory = Sage.Messaging.SystemMessageBoardFactory;
using TerminalServices        = Sage.PInvoke.TerminalServices;
using VerboseTrace            = Sage.Diagnostics.VerboseTrace;
using Wtsapi32                = Sage.PInvoke.Wtsapi32;
using WtsInfoClass            = Sage.PInvoke.WtsInfoClass;


namespace Sage.Messaging
{
    /// <summary>
    /// Message IDs, parameter names and operation values that the classes below write into
    /// MessageTypeDescriptor instances. They are plain strings inside the generated XML, so
    /// changing one changes what every message carries.
    /// </summary>
    internal static class SharedConstants
    {
        /// <summary>
        /// IDs for the target-cache message and the three envelope kinds that
        /// MessageChannelClientProxy can wrap around a message.
        /// </summary>
        public const string
            TargetCacheMessageId                       = "__ServiceHost.MessageId.TARGET_CACHE",
            TerminalServicesSessionMessageId           = "__ServiceHost.MessageId.TERMINAL_SERVICES_SESSION",
            NetworkBroadcastRequestMessageId           = "__ServiceHost.MessageId.NETWORK_BROADCAST_REQUEST",
            ReturnAddressMessageId                     = "__ServiceHost.MessageId.RETURN_ADDRESS";
        /// <summary>
        /// Parameter keys set on descriptors: the first five by TargetContainer.SendMessage, the
        /// last three by the terminal-services and return-address envelopes.
        /// </summary>
        public const string
            TargetCacheOperationTypeParamName          = "__ServiceHost.ParamName.OperationType",
            TargetMsgIdParamName                       = "__ServiceHost.ParamName.TargetMsgId",
            TargetIdParamName                          = "__ServiceHost.ParamName.TargetId",
            UrlParamName                               = "__ServiceHost.ParamName.Url",
            QualifiedTypeNameParamName                 = "__ServiceHost.ParamName.QualifiedTypeName",
            OriginatorTerminalServicesSessionUserNameParamName
                                                       = "__ServiceHost.ParamName.OriginatorTerminalServicesSessionUserName",
            OriginatorTerminalServicesSessionIdParamName
                                                       = "__ServiceHost.ParamName.OriginatorTerminalServicesSessionId",
            OriginatorMachineNameParamName             = "__ServiceHost.ParamName.OriginatorMachineName";
        /// <summary>
        /// The two values TargetContainer sends as the operation type: one when a target is
        /// published, one when it is withdrawn.
        /// </summary>
        public const string
            RemoveTargetCacheOperationTypeParamValue   = "__ServiceHost.ParamValue.OperationType.RemoveRunningTarget",
            AddTargetCacheOperationTypeParamValue      = "__ServiceHost.ParamValue.OperationType.AddRunningTarget";

        /// <summary>
        /// Built anew on each read from the workstation-mode service URI helper with the name
        /// "LocalMessageBoard.rem"; nothing is cached here.
        /// </summary>
        public static Uri WorkstationModeLocalMessageBoardUri { get { return Sage.ServiceHost.Config.FormatWorkstationModeServiceUri("LocalMessageBoard.rem");} }
    }

    /// <summary>
    /// Inside this namespace, Config names this class and not Sage.ServiceHost.Config. Each
    /// property formats the URI again on every read.
    /// </summary>
    internal static class Config
    {
        public static Uri WorkstationModeNetworkBroadcastMessageBoardUri { get { return Sage.ServiceHost.Config.FormatWorkstationModeServiceUri("NetworkBroadcastMessageBoard.rem");} }

        public static Uri WorkstationModeServiceHostStateUri { get { return Sage.ServiceHost.Config.FormatWorkstationModeServiceUri("ServiceHostState.rem"); } }

        public static Uri WorkstationModeServerMessageBoardUri { get { return Sage.ServiceHost.Config.FormatWorkstationModeServiceUri("ServerMessageBoard.rem");} }
    }

    /// <summary>
    /// Ties one board endpoint to its channel proxy and target cache. Both are created on first
    /// access and reused after that. The two flags decide which envelopes the channel adds.
    /// </summary>
    internal class MessageBoardClientProxy
    {
        public MessageBoardClientProxy(Uri uri,
                                       bool networkBroadcast,
                                       bool returnAddress)
        {
            this._uri              = uri;
            this._networkBroadcast = networkBroadcast;
            this._returnAddress    = returnAddress;
        }

        public IMessageChannel MessageChannel {
            get
            {
                if (this._messageChannel == null)
                {
                    // Creating the proxy only stores its arguments. The remote object is not
                    // requested until the first send or post.
                    this._messageChannel = new MessageChannelClientProxy(_uri, _networkBroadcast, _returnAddress);
                }
                return this._messageChannel;
            }
        }

        public ITargetCache TargetCache {
            get
            {
                if (this._targetCache == null)
                {
                    // The target cache sends its add and remove notifications through this board's
                    // own channel, so they receive the same envelopes as any other message on this
                    // board. Its constructor calls RegisterServerChannel right away.
                    this._targetCache = new TargetCacheClientProxy(new LocalPipeUrlBuilder(), MessageChannel);
                }
                return this._targetCache;
            }
        }

        private Uri _uri;

        private IMessageChannel _messageChannel;

        private ITargetCache _targetCache;

        private bool _networkBroadcast;
        private bool _returnAddress;
    }

    /// <summary>
    /// Public entry point to the system boards. Each board proxy is held in a static field and
    /// created once, under _myType. Flags per board: local has none, server has return address
    /// only, network broadcast has both.
    /// </summary>
    public static class SystemMessageBoardFactory
    {
        #region System MessageBoards.

        /// <summary>
        /// Neither the broadcast envelope nor the return-address envelope is added. The
        /// terminal-services envelope is still added when the process runs in an app-server
        /// session.
        /// </summary>
        public static IMessageChannel LocalMessageBoardChannel
        {
            get
            {
                // Only the check and creation of the proxy are locked. The returned channel is
                // read after the lock is released.
                lock (_myType)
                {
                    if (_localMessageBoardClientProxy == null)
                    {
                        VerboseTrace.WriteLine(null,
                                               "_localMessageBoardClientProxy is null;  creating");
                        _localMessageBoardClientProxy = new MessageBoardClientProxy(SharedConstants.WorkstationModeLocalMessageBoardUri,
                                                                                    false,
                                                                                    false);
                    }
                }
                return _localMessageBoardClientProxy.MessageChannel;
            }
        }

        /// <summary>
        /// Uses the same _localMessageBoardClientProxy as LocalMessageBoardChannel, so whichever
        /// property is read first creates it. Target notifications therefore travel over the local
        /// board channel.
        /// </summary>
        public static ITargetCache LocalMessageBoardTargetCache
        {
            get
            {
                lock (_myType)
                {
                    if (_localMessageBoardClientProxy == null)
                    {
                        VerboseTrace.WriteLine(null,
                                               "_localMessageBoardClientProxy is null;  creating");
                        _localMessageBoardClientProxy = new MessageBoardClientProxy(SharedConstants.WorkstationModeLocalMessageBoardUri,
                                                                                    false,
                                                                                    false);
                    }
                }
                return _localMessageBoardClientProxy.TargetCache;
            }
        }

        /// <summary>
        /// The return-address flag is set, so every message sent on this channel carries this
        /// machine's DNS host name.
        /// </summary>
        public static IMessageChannel ServerMessageBoardChannel
        {
            get
            {
                lock (_myType)
                {
                    if (_serverMessageBoardClientProxy == null)
                    {
                        VerboseTrace.WriteLine(null,
                                               "_serverMessageBoardClientProxy is null;  creating");
                        _serverMessageBoardClientProxy = new MessageBoardClientProxy(Config.WorkstationModeServerMessageBoardUri,
                                                                                     false,
                                                                                     true);
                    }
                }
                return _serverMessageBoardClientProxy.MessageChannel;
            }
        }

        /// <summary>
        /// Both flags are set. EncloseMessageInEnvelopes makes the broadcast request the innermost
        /// envelope and the return address the outermost.
        /// </summary>
        public static IMessageChannel NetworkBroadcastMessageBoardChannel
        {
            get
            {
                lock (_myType)
                {
                    if (_networkBroadcastMessageBoardClientProxy == null)
                    {
                        VerboseTrace.WriteLine(null,
                                               "_networkBroadcastMessageBoardClientProxy is null;  creating");
                        _networkBroadcastMessageBoardClientProxy = new MessageBoardClientProxy(Config.WorkstationModeNetworkBroadcastMessageBoardUri,
                                                                                               true,
                                                                                               true);
                    }
                }
                return _networkBroadcastMessageBoardClientProxy.MessageChannel;
            }
        }
        #endregion System MessageBoards.

        /// <summary>
        /// Gets the remote IServiceHostState object once and reuses it. The remote
        /// IsServerResponsive call is made outside the lock.
        /// </summary>
        public static bool IsServerResponsive
        {
            get
            {
                lock(_myType)
                {
                    if (_serviceHostState == null)
                    {
                        VerboseTrace.WriteLine(null,
                                               "_serviceHostState is null;  creating");
                        _serviceHostState = (IServiceHostState)Sage.ServiceHost.HostedObjectActivator.GetObject(typeof(IServiceHostState),
                                                                                               Config.WorkstationModeServiceHostStateUri);
                    }
                }
                return _serviceHostState.IsServerResponsive;
            }
        }

        /// <summary>
        /// The single lock object that guards creation of all four cached static fields.
        /// </summary>
        private static readonly object _myType = typeof(SystemMessageBoardFactory);

        private static MessageBoardClientProxy _localMessageBoardClientProxy;
        private static MessageBoardClientProxy _serverMessageBoardClientProxy;
        private static MessageBoardClientProxy _networkBroadcastMessageBoardClientProxy;

        private static IServiceHostState _serviceHostState;
    }

    /// <summary>
    /// Implements IMessageChannel by wrapping the descriptor XML in envelopes and passing the call
    /// to the remote channel at _uri. The argument and the response sink are passed through
    /// unchanged.
    /// </summary>
    internal sealed class MessageChannelClientProxy : IMessageChannel
    {
        #region Constructor(s).

        public MessageChannelClientProxy(Uri uri,
                                         bool networkBroadcast,
                                         bool returnAddress)
        {
            this._uri              = uri;
            this._networkBroadcast = networkBroadcast;
            this._returnAddress    = returnAddress;
        }
        #endregion Constructor(s).

        #region IMessageChannel Members.

        string IMessageChannel.SendMessage(string messageTypeDescriptorAsXml,
                                           object argument)
        {
            // Synchronous: returns whatever string the remote channel returns for the enveloped
            // message.
            return (InternalMessageChannel.SendMessage(EncloseMessageInEnvelopes(messageTypeDescriptorAsXml), argument));
        }

        void IMessageChannel.PostMessage(string messageTypeDescriptorAsXml,
                                         object argument,
                                         IPostMessageReturn messageResponseSink)
        {
            InternalMessageChannel.PostMessage(EncloseMessageInEnvelopes(messageTypeDescriptorAsXml),
                                               argument,
                                               messageResponseSink);
        }
        #endregion IMessageChannel Members.

        #region Properties.

        /// <summary>
        /// Fetched from HostedObjectActivator on first use and cached. Building this proxy
        /// therefore contacts nothing until a message is sent.
        /// </summary>
        private IMessageChannel InternalMessageChannel
        {
            get
            {
                if (this._messageChannel == null)
                {
                    this._messageChannel = (IMessageChannel)Sage.ServiceHost.HostedObjectActivator.GetObject(typeof(IMessageChannel),
                                                                                          _uri);
                }
                return this._messageChannel;
            }
        }
        #endregion Properties.

        #region Helper Methods.

        /// <summary>
        /// Each step stores the previous XML as the new descriptor's ExtendedXml, so the last
        /// envelope applied is the outermost. With all three applied, the result is
        /// ReturnAddress(TerminalServicesSession(NetworkBroadcastRequest(original))). The
        /// terminal-services check runs on every message instead of being fixed at construction.
        /// </summary>
        private string EncloseMessageInEnvelopes(string messageTypeDescriptorAsXml)
        {
            string xml = messageTypeDescriptorAsXml;

            if (_networkBroadcast)
            {
                xml = EncloseMessageInNetworkBroadcastRequestEnvelope(xml);
            }
            if (TerminalServices.IsAppServerSession)
            {
                xml = EncloseMessageInTerminalServicesSessionEnvelope(xml);
            }
            if (_returnAddress)
            {
                xml = EncloseMessageInReturnAddressEnvelope(xml);
            }
            return (xml);
        }

        /// <summary>
        /// Records who sent the message by querying the current session on the local server (a null
        /// server handle) for its user name and session ID. If either query fails, an
        /// ApplicationException carrying the Win32 error code is thrown, and the whole send or post
        /// fails.
        /// </summary>
        private static string EncloseMessageInTerminalServicesSessionEnvelope(string messageTypeDescriptorAsXml)
        {
            MessageTypeDescriptor outerMessageTypeDescriptor = new MessageTypeDescriptor(SharedConstants.TerminalServicesSessionMessageId);
            outerMessageTypeDescriptor.ExtendedXml = messageTypeDescriptorAsXml;

            IntPtr buffer = IntPtr.Zero;
            int bytesReturned = 0;
            bool status = Wtsapi32.WTSQuerySessionInformation(
                IntPtr.Zero, // serverHandle
                Wtsapi32.WTS_CURRENT_SESSION,
                WtsInfoClass.WTSUserName,
                ref buffer,
                ref bytesReturned);
            if (status)
            {
                // The API allocates the buffer. It is freed right after the string is copied out
                // and reset to zero before the next query reuses it.
                outerMessageTypeDescriptor[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName] = Marshal.PtrToStringAuto(buffer);
                Wtsapi32.WTSFreeMemory(buffer);
                buffer = IntPtr.Zero;
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                throw new System.ApplicationException(String.Format(CultureInfo.InvariantCulture,
                                                                    "WTSQuerySessionInformation returned error={0}",
                                                                    error));
            }

            // The second query reuses buffer and bytesReturned. For WTSSessionId the buffer holds
            // a 32-bit integer, not a string.
            status = Wtsapi32.WTSQuerySessionInformation(
                IntPtr.Zero, // serverHandle
                Wtsapi32.WTS_CURRENT_SESSION,
                WtsInfoClass.WTSSessionId,
                ref buffer,
                ref bytesReturned);
            if (status)
            {
                // Formatted with the invariant culture; for example, session 2 becomes "2".
                outerMessageTypeDescriptor[SharedConstants.OriginatorTerminalServicesSessionIdParamName] = Marshal.ReadInt32(buffer).ToString(CultureInfo.InvariantCulture);
                Wtsapi32.WTSFreeMemory(buffer);
                buffer = IntPtr.Zero;
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                throw new System.ApplicationException(String.Format(CultureInfo.InvariantCulture,
                                                                    "WTSQuerySessionInformation returned error={0}",
                                                                    error));
            }

            return (outerMessageTypeDescriptor.Xml);
        }

        /// <summary>
        /// Only marks the message for network broadcast; no parameters are added.
        /// </summary>
        private static string EncloseMessageInNetworkBroadcastRequestEnvelope(string messageTypeDescriptorAsXml)
        {
            MessageTypeDescriptor outerMessageTypeDescriptor = new MessageTypeDescriptor(SharedConstants.NetworkBroadcastRequestMessageId);
            outerMessageTypeDescriptor.ExtendedXml = messageTypeDescriptorAsXml;

            return (outerMessageTypeDescriptor.Xml);
        }

        /// <summary>
        /// Adds this machine's DNS host name as the originator so a reply can be routed back.
        /// </summary>
        private static string EncloseMessageInReturnAddressEnvelope(string messageTypeDescriptorAsXml)
        {
            MessageTypeDescriptor outerMessageTypeDescriptor = new MessageTypeDescriptor(SharedConstants.ReturnAddressMessageId);
            outerMessageTypeDescriptor.ExtendedXml = messageTypeDescriptorAsXml;

            outerMessageTypeDescriptor[SharedConstants.OriginatorMachineNameParamName] = System.Net.Dns.GetHostName();

            return (outerMessageTypeDescriptor.Xml);
        }
        #endregion Helper Methods.

        #region Member vars.

        private Uri _uri;

        private IMessageChannel _messageChannel;

        private bool _networkBroadcast;
        private bool _returnAddress;
        #endregion Member vars.
    }

    /// <summary>
    /// Per-process ITargetCache backed by remoting. Each supported operation locks this instance,
    /// which serializes adds and removes and the lazy creation of the container. The
    /// universal-target operations always throw NotImplementedException.
    /// </summary>
    internal sealed class TargetCacheClientProxy : ITargetCache
    {
        #region Constructor(s).

        public TargetCacheClientProxy(UrlBuilder urlBuilder,
                                      IMessageChannel messageChannel)
        {
            this._urlBuilder = urlBuilder;
            this._urlBuilder.RegisterServerChannel();

            this._messageChannel = messageChannel;
        }
        #endregion Constructor(s).

        #region ITargetCache Members.

        void ITargetCache.AddRunningTarget(string msgId,
                                           Object target)
        {
            // Obtain a lock for the duration of the method:
            lock(this)
            {
                #region Preconditions.

                string msg;

                // Rejects any target that implements neither message-target interface before
                // anything is marshaled or sent.
                if (!(target is IMessageTargetWithReturn) && !(target is IMessageTarget))
                {
                    msg = "Target does not implement IMessageTargetWithReturn or IMessageTarget.";
                    throw new System.ArgumentException(msg);
                }
                #endregion Preconditions.

                // A target that is not a MarshalByRefObject becomes null here, and
                // ValidateMbrTarget then throws ArgumentException.
                InternalTargets.Add(msgId,
                                    target as MarshalByRefObject);
            }
        }

        void ITargetCache.RemoveRunningTargets(string msgId)
        {
            // Obtain a lock for the duration of the method:
            lock(this)
            {
                // Withdraws every target under msgId. A msgId with no entry does nothing.
                InternalTargets.Remove(msgId);
            }
        }

        void ITargetCache.RemoveRunningTarget(string msgId,
                                              Object target)
        {
            // Obtain a lock for the duration of the method:
            lock(this)
            {
                // The same cast rule as in AddRunningTarget applies: a target that is not a
                // MarshalByRefObject causes ArgumentException.
                InternalTargets.Remove(msgId,
                                       target as MarshalByRefObject);
            }
        }

        /// <summary>
        /// The three universal-target methods only throw, using the message built by
        /// ThrowNotImplementedException.
        /// </summary>
        void ITargetCache.AddUniversalTarget(Object target)                                    {ThrowNotImplementedException("AddUniversalTarget");}

        void ITargetCache.RemoveUniversalTarget(Object target)                                 {ThrowNotImplementedException("RemoveUniversalTarget");}

        void ITargetCache.RemoveUniversalTargets()                                             {ThrowNotImplementedException("RemoveUniversalTargets");}
        #endregion ITargetCache Members.

        #region Properties.

        private TargetContainer InternalTargets
        {
            get
            {
                if (this._targets == null)
                {
                    this._targets = new TargetContainer(_urlBuilder,
                                                        _messageChannel);
                }
                return this._targets;
            }
        }
        #endregion Properties.

        #region Helper Methods.

        /// <summary>
        /// Produces messages such as "Sage.Messaging.TargetCacheClientProxy.AddUniversalTarget is
        /// not implemented.".
        /// </summary>
        private void ThrowNotImplementedException(string methodName)
        {
            string msg = String.Format(CultureInfo.InvariantCulture,
                                       "{0}.{1} is not implemented.",
                                       GetType().FullName,
                                       methodName);
            throw new NotImplementedException(msg);
        }
        #endregion Helper Methods.


        /// <summary>
        /// Two-level map: msgId to a ListDictionary of target hash key to target. Add marshals the
        /// object at "&lt;msgId&gt;_&lt;key&gt;.rem", tells the host its URL, and only then records
        /// it. Removal notifies the host, disconnects the object, and prunes empty entries.
        /// </summary>
        private class TargetContainer
        {
            /// <summary>
            /// Private, so a container can only be built with a URL builder and a channel.
            /// </summary>
            private TargetContainer()
            {
            }


            public TargetContainer(UrlBuilder urlBuilder,
                                   IMessageChannel messageChannel)
            {
                this._urlBuilder      = urlBuilder;
                // ListDictionary does a linear search, which suits the small number of message IDs
                // and targets expected per process.
                this._msgDictionary   = new System.Collections.Specialized.ListDictionary();
                this._messageChannel  = messageChannel;
            }


            #region Properties.

            private IMessageChannel MessageChannel
            {
                get
                {
                    return this._messageChannel;
                }
            }
            #endregion Properties.

            public void Add(string      msgId,
                            MarshalByRefObject realTarget)
            {
                #region Preconditions.

                ValidateMbrTarget(realTarget);
                #endregion Preconditions.

                // The ListDictionary indexer returns null for a missing key, so the null branch
                // below creates the inner map on the first Add for a msgId.
                ListDictionary targetDictionary = this._msgDictionary[msgId] as ListDictionary;
                if (targetDictionary == null)
                {
                    targetDictionary = new ListDictionary();
                    this._msgDictionary[msgId] = targetDictionary;
                }
                // For example, on machine WS1 with process 4120 and hash code 58225482 the key is
                // "WS1_4120_58225482". The same object under the same msgId always gives the same
                // key.
                string targetHashKey = BuildTargetHashKey(realTarget);

                #region URI

                // Continuing the example, msgId "Orders" gives "Orders_WS1_4120_58225482.rem". The
                // ipc URL sent below ends with this URI.
                string uri = this._urlBuilder.GetTargetUri(msgId,
                                                     targetHashKey);
                InfoTrace.WriteLine(this,
                                    "Marshalling target;  uri={0}",
                                    uri);
                // Publishes the object under that URI so the host can call it through the URL sent
                // in the next step.
                RemotingServices.Marshal(realTarget,
                                         uri);
                #endregion URI

                #region Message to proxy containing address of target object.

                // Tells the host which interface to call the target through.
                // IMessageTargetWithReturn is tested first, so an object implementing both
                // interfaces is announced as with-return.
                string qualifiedTypeName = string.Empty;
                if (realTarget is IMessageTargetWithReturn)
                {
                    qualifiedTypeName = "Sage.Messaging.IMessageTargetWithReturn";
                }
                else if(realTarget is IMessageTarget)
                {
                    qualifiedTypeName = "Sage.Messaging.IMessageTarget";
                }

                // The host is notified before the target is stored locally. If the send throws,
                // the object stays marshaled but is not recorded.
                SendMessage(SharedConstants.AddTargetCacheOperationTypeParamValue,
                                           msgId,
                                           targetHashKey,
                                           qualifiedTypeName);
                #endregion Message to proxy containing address of target object.

                // Re-adding the same object under the same msgId overwrites its entry instead of
                // duplicating it.
                targetDictionary[targetHashKey] = realTarget;
            }

            /// <summary>
            /// Withdraws one target. A msgId with no entry does nothing. Otherwise the order is:
            /// notify the host, disconnect the object, then drop the local entry.
            /// </summary>
            public void Remove(string      msgId,
                               MarshalByRefObject realTarget)
            {
                #region Preconditions.

                ValidateMbrTarget(realTarget);
                #endregion Preconditions.

                ListDictionary targetDictionary = this._msgDictionary[msgId] as ListDictionary;
                if (targetDictionary != null)
                {
                    string targetHashKey = BuildTargetHashKey(realTarget);

                    if (realTarget != null)
                    {
                        string uri = this._urlBuilder.GetTargetUri(msgId,
                                                             targetHashKey);
                        InfoTrace.WriteLine(this,
                                            "Disconnecting target;  uri={0}",
                                            uri);

                        SendMessage(SharedConstants.RemoveTargetCacheOperationTypeParamValue,
                                                   msgId,
                                                   targetHashKey);
                        RemotingServices.Disconnect(realTarget);

                        // Removing the last target for a msgId also removes the msgId, so a later
                        // Add starts with a fresh inner map.
                        targetDictionary.Remove(targetHashKey);
                        if (targetDictionary.Count == 0)
                        {
                            this._msgDictionary.Remove(msgId);
                        }
                    }
                }
            }

            /// <summary>
            /// Withdraws every target under msgId, sending one remove message per target before
            /// disconnecting it.
            /// </summary>
            public void Remove(string      msgId)
            {
                ListDictionary targetDictionary = this._msgDictionary[msgId] as ListDictionary;
                if (targetDictionary != null)
                {
                    // The inner map is only read inside the loop and cleared afterwards, because
                    // changing a ListDictionary while enumerating it throws.
                    foreach (MarshalByRefObject realTarget in targetDictionary.Values)
                    {
                        SendMessage(SharedConstants.RemoveTargetCacheOperationTypeParamValue,
                                                   msgId,
                                                   BuildTargetHashKey(realTarget));
                        RemotingServices.Disconnect(realTarget);
                    }
                    targetDictionary.Clear();
                    this._msgDictionary.Remove(msgId);
                }
            }


            #region Helper Methods.

            /// <summary>
            /// Machine name and process ID keep keys from different processes apart; the hash code
            /// tells objects within this process apart.
            /// </summary>
            private static string BuildTargetHashKey(object target)
            {
                return String.Format(CultureInfo.InvariantCulture,
                                     "{0}_{1}_{2}",
                                     Environment.MachineName,
                                     Process.GetCurrentProcess().Id,
                                     target.GetHashCode());
            }

            /// <summary>
            /// Null here means the caller's cast to MarshalByRefObject failed, which is why the
            /// message speaks of derivation rather than null.
            /// </summary>
            private static void ValidateMbrTarget(MarshalByRefObject realTarget)
            {
                if (realTarget == null)
                {
                    string msg = "Message target does not derive from MarshalByRefObject.";
                    throw new System.ArgumentException(msg);
                }
            }

            /// <summary>
            /// Used for removals. It passes an empty type name so the qualified-type-name parameter
            /// is left out.
            /// </summary>
            private void SendMessage(string operationType,
                                     string msgIdForTarget,
                                     string targetId)
            {
                SendMessage(operationType,
                            msgIdForTarget,
                            targetId,
                            string.Empty);
            }

            private void SendMessage(string operationType,
                                     string msgIdForTarget,
                                     string targetId,
                                     string qualifiedTypeName)
            {
                MessageTypeDescriptor mdt = new MessageTypeDescriptor(SharedConstants.TargetCacheMessageId);
                mdt[SharedConstants.TargetCacheOperationTypeParamName] = operationType;
                mdt[SharedConstants.TargetMsgIdParamName]              = msgIdForTarget;
                mdt[SharedConstants.TargetIdParamName]                 = targetId;
                mdt[SharedConstants.UrlParamName]                      = this._urlBuilder.GetTargetUrl(msgIdForTarget,
                                                                                              targetId);
                // An empty or null type name leaves the parameter off the message entirely.
                if (qualifiedTypeName != null && qualifiedTypeName.Length > 0)
                {
                    mdt[SharedConstants.QualifiedTypeNameParamName]    = qualifiedTypeName;
                }
                InfoTrace.WriteLine(this,
                                    "Sending '{0}' for target at url='{1}' (msgIdForTarget='{2}' targetId='{3}')",
                                    operationType,
                                    mdt[SharedConstants.UrlParamName],
                                    msgIdForTarget,
                                    targetId);

                MessageChannel.SendMessage(mdt.Xml,
                                           null);
            }
            #endregion Helper Methods.

            #region Member vars.

            private IMessageChannel   _messageChannel;

            private UrlBuilder        _urlBuilder;

            private ListDictionary    _msgDictionary;
            #endregion Member vars.
        }


        #region Member vars.

        private TargetContainer       _targets;

        private UrlBuilder            _urlBuilder;

        private IMessageChannel       _messageChannel;
        #endregion Member vars.
    }

    /// <summary>
    /// Separates the object URI (the name the target is marshaled under) from the URL (that URI
    /// plus transport and channel). Subclasses supply the URL format and any channel setup.
    /// </summary>
    internal abstract class UrlBuilder
    {
        public UrlBuilder()
        {
        }

        /// <summary>
        /// Yields "&lt;msgId&gt;_&lt;targetId&gt;.rem". The same pair always gives the same URI,
        /// which Remove relies on to rebuild it.
        /// </summary>
        public string GetTargetUri(string msgId,
                                   string targetId  )
        {
            return (string.Format(CultureInfo.InvariantCulture,
                                  "{0}_{1}.rem",
                                  msgId,
                                  targetId));
        }

        #region Abstract class.

        public abstract string GetTargetUrl(string msgId,
                                            string targetId  );

        /// <summary>
        /// Called once by the TargetCacheClientProxy constructor, before any target is added.
        /// </summary>
        public abstract void RegisterServerChannel();
        #endregion Abstract class.
    }

    /// <summary>
    /// Builds ipc URLs on the channel name reported by
    /// HostedObjectActivator.ProxyIpcServerChannelName. The name is read on first use.
    /// </summary>
    internal class LocalPipeUrlBuilder : UrlBuilder
    {
        public LocalPipeUrlBuilder()
        {
        }

        public override string GetTargetUrl(string msgId,
                                            string targetId  )
        {
            return (String.Format(CultureInfo.InvariantCulture,
                                  "ipc://{0}/{1}",
                                  PipeName,
                                  GetTargetUri(msgId,
                                               targetId)));
        }

        public override void RegisterServerChannel()
        {
            // No channel to open here; only the pipe name is logged.

            InfoTrace.WriteLine(this,
                                "PipeName={0}",
                                PipeName);
        }

        private string PipeName
        {
            get
            {
                // Cached after the first non-null read. A null channel name is read again on each
                // access.
                if (this._pipeName == null)
                {
                    this._pipeName = Sage.ServiceHost.HostedObjectActivator.ProxyIpcServerChannelName;
                }
                return this._pipeName;
            }
        }

        private string _pipeName;
    }

    public interface IServiceHostContextMessageArgument
    {
        IMessageChannel OriginatorMessageBoardChannel {get;}

        object InnerMessageArgument {get;}
    }

    /// <summary>
    /// Contract of the remote object fetched by SystemMessageBoardFactory.IsServerResponsive; each
    /// read of the property here is a remote call.
    /// </summary>
    public interface IServiceHostState
    {
        bool IsServerResponsive {get;}
    }
}
