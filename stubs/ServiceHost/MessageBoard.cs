// Stand-in for the ServiceHost service's message boards: one registry of targets serves all of them,
// since this machine is the whole network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;

using IMessageChannel                    = Sage.Messaging.IMessageChannel;
using IMessageTarget                     = Sage.Messaging.IMessageTarget;
using IMessageTargetWithReturn           = Sage.Messaging.IMessageTargetWithReturn;
using IPostMessageReturn                 = Sage.Messaging.IPostMessageReturn;
using IServiceHostContextMessageArgument = Sage.Messaging.IServiceHostContextMessageArgument;
using SharedConstants                    = Sage.Messaging.SharedConstants;


namespace Sage.ServiceHost
{
    internal sealed class MessageBoard : MarshalByRefObject, IMessageChannel
    {
        #region Constructor(s).

        // localMessageBoard: the channel that a target gets back to the originator; null for the local board itself.
        public MessageBoard(IMessageChannel localMessageBoard)
        {
            this._localMessageBoard = localMessageBoard;
        }
        #endregion Constructor(s).

        #region IMessageChannel Members.

        public string SendMessage(string messageTypeDescriptorAsXml,
                                  object argument)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(messageTypeDescriptorAsXml);

            XmlElement message = document.DocumentElement;
            bool returnAddress = false;
            while (Array.IndexOf(_envelopeMessageIds, message.GetAttribute("Id")) >= 0)
            {
                returnAddress |= (message.GetAttribute("Id") == SharedConstants.ReturnAddressMessageId);
                message = (XmlElement)message.SelectSingleNode("ExtendedXml/MessageTypeDescriptor");
            }

            if (message.GetAttribute("Id") == SharedConstants.TargetCacheMessageId)
            {
                UpdateTargets(message);
                return null;
            }

            object targetArgument = argument;
            if (returnAddress)
            {
                targetArgument = new ServiceHostContextMessageArgument(this._localMessageBoard ?? this,
                                                                       argument);
            }

            string reply = null;
            foreach (RunningTarget target in GetTargets(message.GetAttribute("Id")))
            {
                if (target.QualifiedTypeName == typeof(IMessageTargetWithReturn).FullName)
                {
                    reply = ((IMessageTargetWithReturn)Activator.GetObject(typeof(IMessageTargetWithReturn),
                                                                           target.Url)).HandleMessage(messageTypeDescriptorAsXml,
                                                                                                      targetArgument);
                }
                else
                {
                    ((IMessageTarget)Activator.GetObject(typeof(IMessageTarget),
                                                         target.Url)).HandleMessage(messageTypeDescriptorAsXml,
                                                                                    targetArgument);
                }
            }
            return reply;
        }

        public void PostMessage(string messageTypeDescriptorAsXml,
                                object argument,
                                IPostMessageReturn messageResponseSink)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string reply = SendMessage(messageTypeDescriptorAsXml,
                                               argument);
                    if (messageResponseSink != null)
                    {
                        messageResponseSink.MessageReturn(reply);
                    }
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception);
                }
            });
        }
        #endregion IMessageChannel Members.

        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region Helper Methods.

        private static void UpdateTargets(XmlElement message)
        {
            string msgId    = GetParameter(message, SharedConstants.TargetMsgIdParamName);
            string targetId = GetParameter(message, SharedConstants.TargetIdParamName);
            lock (_targets)
            {
                Dictionary<string, RunningTarget> msgTargets;
                if (!_targets.TryGetValue(msgId, out msgTargets))
                {
                    msgTargets = new Dictionary<string, RunningTarget>();
                    _targets[msgId] = msgTargets;
                }
                if (GetParameter(message, SharedConstants.TargetCacheOperationTypeParamName) == SharedConstants.AddTargetCacheOperationTypeParamValue)
                {
                    RunningTarget target = new RunningTarget();
                    target.Url               = GetParameter(message, SharedConstants.UrlParamName);
                    target.QualifiedTypeName = GetParameter(message, SharedConstants.QualifiedTypeNameParamName);
                    msgTargets[targetId] = target;
                }
                else
                {
                    msgTargets.Remove(targetId);
                }
            }
        }

        private static List<RunningTarget> GetTargets(string msgId)
        {
            lock (_targets)
            {
                Dictionary<string, RunningTarget> msgTargets;
                return (_targets.TryGetValue(msgId, out msgTargets) ? new List<RunningTarget>(msgTargets.Values)
                                                                    : new List<RunningTarget>());
            }
        }

        private static string GetParameter(XmlElement message,
                                           string     name)
        {
            XmlNode value = message.SelectSingleNode(String.Format(CultureInfo.InvariantCulture,
                                                                   "Parameter[@Name='{0}']/@Value",
                                                                   name));
            return (value == null ? null : value.Value);
        }
        #endregion Helper Methods.

        private sealed class RunningTarget
        {
            public string Url;
            public string QualifiedTypeName;
        }

        #region Member vars.

        private static readonly string[] _envelopeMessageIds = { SharedConstants.ReturnAddressMessageId,
                                                                 SharedConstants.TerminalServicesSessionMessageId,
                                                                 SharedConstants.NetworkBroadcastRequestMessageId };

        // msgId -> targetId -> the target's url and type.
        private static readonly Dictionary<string, Dictionary<string, RunningTarget>> _targets = new Dictionary<string, Dictionary<string, RunningTarget>>();

        private IMessageChannel _localMessageBoard;
        #endregion Member vars.
    }

    // What a target gets as its argument where the message came with a return address. A MarshalByRefObject,
    // since the target's process cannot load this assembly.
    internal sealed class ServiceHostContextMessageArgument : MarshalByRefObject, IServiceHostContextMessageArgument
    {
        public ServiceHostContextMessageArgument(IMessageChannel originatorMessageBoardChannel,
                                                 object          innerMessageArgument)
        {
            this._originatorMessageBoardChannel = originatorMessageBoardChannel;
            this._innerMessageArgument          = innerMessageArgument;
        }

        public IMessageChannel OriginatorMessageBoardChannel
        {
            get
            {
                return this._originatorMessageBoardChannel;
            }
        }

        public object InnerMessageArgument
        {
            get
            {
                return this._innerMessageArgument;
            }
        }

        private IMessageChannel _originatorMessageBoardChannel;

        private object          _innerMessageArgument;
    }
}
