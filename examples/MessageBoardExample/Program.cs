/*
 * Command-line example that registers an EchoTarget in the local board's target cache under the
 * given message id. It builds a descriptor that carries the text as its Text parameter and sends
 * it through the local, server and network-broadcast channels, printing each reply. It then posts
 * the same message and blocks on PostSink's event until the reply comes back, and prints whether
 * the server answers. Finally it removes the target and sends once more. Too few arguments end the
 * run with exit code 2, and any exception with exit code 1.
 */
using System;
using System.Globalization;
using System.Threading;

using IMessageChannel                    = Sage.Messaging.IMessageChannel;
using IMessageTargetWithReturn           = Sage.Messaging.IMessageTargetWithReturn;
using IPostMessageReturn                 = Sage.Messaging.IPostMessageReturn;
using IServiceHostContextMessageArgument = Sage.Messaging.IServiceHostContextMessageArgument;
using ITargetCache                       = Sage.Messaging.ITargetCache;
using MessageTypeDescriptor              = Sage.Messaging.MessageTypeDescriptor;
using SystemMessageBoardFactory          = Sage.Messaging.SystemMessageBoardFactory;


namespace MessageBoardExample
{
    // Registers a target of its own under <messageId>, then sends it <text> through each system message board.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Both the message id and the text are required; any arguments after the second are
            // ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: MessageBoardExample <messageId> <text>");
                return 2;
            }
            try
            {
                EchoTarget   target      = new EchoTarget();
                ITargetCache targetCache = SystemMessageBoardFactory.LocalMessageBoardTargetCache;
                // The target is registered before the first send so that the sends below can reach
                // it. args[0] serves both as the registration key and as the descriptor's Id.
                targetCache.AddRunningTarget(args[0], target);

                MessageTypeDescriptor descriptor = new MessageTypeDescriptor(args[0]);
                descriptor["Text"] = args[1];
                // The descriptor is serialized once, and the same XML string goes to every channel
                // below.
                string xml = descriptor.Xml;

                Send("LocalMessageBoardChannel",            SystemMessageBoardFactory.LocalMessageBoardChannel,            xml, args[1]);
                Send("ServerMessageBoardChannel",           SystemMessageBoardFactory.ServerMessageBoardChannel,           xml, args[1]);
                Send("NetworkBroadcastMessageBoardChannel", SystemMessageBoardFactory.NetworkBroadcastMessageBoardChannel, xml, args[1]);

                PostSink sink = new PostSink();
                // PostMessage does not hand back the reply; it arrives through the sink's
                // MessageReturn. PostSink is a MarshalByRefObject, so that call can come back into
                // this process.
                SystemMessageBoardFactory.LocalMessageBoardChannel.PostMessage(xml, args[1], sink);
                // Blocks until MessageReturn sets the event; there is no timeout here.
                sink.Returned.WaitOne();

                Console.WriteLine("IsServerResponsive: {0}", SystemMessageBoardFactory.IsServerResponsive);

                // Removal takes the same id and the same instance that were added at the start.
                targetCache.RemoveRunningTarget(args[0], target);
                // This last send shows the effect of the removal; a null reply prints as (no
                // reply).
                Send("LocalMessageBoardChannel after RemoveRunningTarget", SystemMessageBoardFactory.LocalMessageBoardChannel, xml, args[1]);
                return 0;
            }
            catch (Exception exception)
            {
                // Only the exception's message is printed, not its type or stack trace.
                Console.Error.WriteLine("error: {0}", exception.Message);
                return 1;
            }
        }

        private static void Send(string          channelName,
                                 IMessageChannel channel,
                                 string          xml,
                                 string          text)
        {
            // SendMessage blocks until the reply is returned, and ?? turns a null reply into the
            // text (no reply).
            Console.WriteLine("{0} replied: {1}", channelName, channel.SendMessage(xml, text) ?? "(no reply)");
        }
    }

    /// <summary>
    /// Being a MarshalByRefObject, the target is handed out by reference rather than copied, so
    /// HandleMessage runs on this instance in this process.
    /// </summary>
    internal sealed class EchoTarget : MarshalByRefObject, IMessageTargetWithReturn
    {
        public string HandleMessage(string messageTypeDescriptorAsXml,
                                    object argument)
        {
            // When the argument implements the context interface, the reply names its inner
            // argument instead, e.g. an inner "hi" gives "context of hi"; any other argument, null
            // included, is echoed as it is.
            IServiceHostContextMessageArgument context = argument as IServiceHostContextMessageArgument;
            return String.Format(CultureInfo.InvariantCulture,
                                 "received {0} with argument '{1}'",
                                 messageTypeDescriptorAsXml,
                                 context == null ? argument : "context of " + context.InnerMessageArgument);
        }
    }

    internal sealed class PostSink : MarshalByRefObject, IPostMessageReturn
    {
        /// <summary>
        /// Starts unsignaled; Main waits on it after posting.
        /// </summary>
        public readonly ManualResetEvent Returned = new ManualResetEvent(false);

        public void MessageReturn(string returnValue)
        {
            // Runs on whatever thread delivers the callback, not on Main's thread.
            Console.WriteLine("PostMessage's sink got: {0}", returnValue);
            this.Returned.Set();
        }
    }
}
