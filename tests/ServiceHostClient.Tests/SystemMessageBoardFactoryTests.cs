/*
 * Runs the client against a live ServiceHost process that ServiceHostFixture starts once for the
 * class and kills afterwards. Each test registers RecordingTarget instances in the local target
 * cache under its own message id, then sends or posts a descriptor built by Messages.Xml through
 * one of the factory's channels. It then checks the reply, plus the XML and argument the target
 * recorded, reading that XML through Messages' XPath helpers. Only the removal test unregisters
 * anything, so distinct ids keep the tests apart. Parallel runs are switched off for the whole
 * assembly.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

using Xunit;

using IMessageTarget                     = Sage.Messaging.IMessageTarget;
using IMessageTargetWithReturn           = Sage.Messaging.IMessageTargetWithReturn;
using IPostMessageReturn                 = Sage.Messaging.IPostMessageReturn;
using IServiceHostContextMessageArgument = Sage.Messaging.IServiceHostContextMessageArgument;
using MessageTypeDescriptor              = Sage.Messaging.MessageTypeDescriptor;
using SystemMessageBoardFactory          = Sage.Messaging.SystemMessageBoardFactory;

// A test sets SSH_CONNECTION, which every send reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace ServiceHostClient.Tests
{
    public sealed class SystemMessageBoardFactoryTests : IClassFixture<ServiceHostFixture>
    {
        [Fact]
        public void LocalMessageBoardSendIsAnsweredByTheRegisteredTarget()
        {
            RecordingTarget target = Register("Test.Local", "A");

            // The reply is the target's own return value, and on the local board the argument
            // reaches the target unwrapped.
            Assert.Equal("A replied", SystemMessageBoardFactory.LocalMessageBoardChannel.SendMessage(Messages.Xml("Test.Local"), "argument"));
            Assert.Equal("argument", target.Argument);
            // Parameter finds the descriptor with Id Test.Local at any depth, so this check holds
            // even if the message arrives wrapped.
            Assert.Equal("text", Messages.Parameter(target.Xml, "Test.Local", "Text"));

            // The channel that the target is marshaled on takes full types: only this user may connect to it.
            Assert.Equal("600", UnixFileMode(Path.Combine(Path.GetTempPath(), "servicehostclient" + Process.GetCurrentProcess().Id)));
        }

        [Fact]
        public void PostedMessageReplyReachesTheSink()
        {
            Register("Test.Post", "A");
            Sink sink = new Sink();

            SystemMessageBoardFactory.LocalMessageBoardChannel.PostMessage(Messages.Xml("Test.Post"), "argument", sink);

            // The reply arrives on another thread. The 30-second bound makes a lost callback fail
            // the test instead of hanging it.
            Assert.True(sink.Returned.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal("A replied", sink.ReturnValue);
        }

        [Fact]
        public void ServerMessageBoardTargetSeesTheOriginatorAndGetsTheContextArgument()
        {
            RecordingTarget target = Register("Test.Server", "A");

            Assert.Equal("A replied", SystemMessageBoardFactory.ServerMessageBoardChannel.SendMessage(Messages.Xml("Test.Server"), "argument"));
            // The server board's target must see the message inside a return-address descriptor
            // that names this machine as the originator.
            Assert.Equal(Dns.GetHostName(), Messages.Parameter(target.Xml, "__ServiceHost.MessageId.RETURN_ADDRESS", "__ServiceHost.ParamName.OriginatorMachineName"));
            // IsAssignableFrom both checks the argument's type and returns it cast, ready for the
            // next check.
            IServiceHostContextMessageArgument context = Assert.IsAssignableFrom<IServiceHostContextMessageArgument>(target.Argument);
            Assert.Equal("argument", context.InnerMessageArgument);
        }

        [Fact]
        public void NetworkBroadcastTargetSeesTheRequestEnvelope()
        {
            RecordingTarget target = Register("Test.Broadcast", "A");

            Assert.Equal("A replied", SystemMessageBoardFactory.NetworkBroadcastMessageBoardChannel.SendMessage(Messages.Xml("Test.Broadcast"), "argument"));
            // The // in the path finds the broadcast envelope at any depth, so other envelopes
            // around it are still allowed.
            Assert.NotNull(Messages.Find(target.Xml, "//MessageTypeDescriptor[@Id='__ServiceHost.MessageId.NETWORK_BROADCAST_REQUEST']/ExtendedXml/MessageTypeDescriptor[@Id='Test.Broadcast']"));
        }

        [Fact]
        public void RemovedTargetsAreNoLongerCalled()
        {
            RecordingTarget first = Register("Test.Remove", "A");
            // Two targets share one id; once the first is removed, only B may answer.
            Register("Test.Remove", "B");

            // Removal passes the same instance that Register added.
            SystemMessageBoardFactory.LocalMessageBoardTargetCache.RemoveRunningTarget("Test.Remove", first);
            Assert.Equal("B replied", SystemMessageBoardFactory.LocalMessageBoardChannel.SendMessage(Messages.Xml("Test.Remove"), null));

            SystemMessageBoardFactory.LocalMessageBoardTargetCache.RemoveRunningTargets("Test.Remove");
            // With every target for the id removed, the send must give null.
            Assert.Null(SystemMessageBoardFactory.LocalMessageBoardChannel.SendMessage(Messages.Xml("Test.Remove"), null));
        }

        [Fact]
        public void ServerIsResponsive()
        {
            Assert.True(SystemMessageBoardFactory.IsServerResponsive);
        }

        [Fact]
        public void MessageFromARemoteSessionComesInATerminalServicesSessionEnvelope()
        {
            string sshConnection = Environment.GetEnvironmentVariable("SSH_CONNECTION");
            try
            {
                // While SSH_CONNECTION is set, the message must arrive in a Terminal Services
                // session envelope that carries this user's name and a numeric session id.
                Environment.SetEnvironmentVariable("SSH_CONNECTION", "127.0.0.1 50000 127.0.0.1 22");
                RecordingTarget target = Register("Test.TerminalServices", "A");
                SystemMessageBoardFactory.LocalMessageBoardChannel.SendMessage(Messages.Xml("Test.TerminalServices"), null);

                Assert.Equal(Environment.UserName, Messages.Parameter(target.Xml, "__ServiceHost.MessageId.TERMINAL_SERVICES_SESSION", "__ServiceHost.ParamName.OriginatorTerminalServicesSessionUserName"));
                // Int32.Parse is here only to throw, and so fail the test, when the session id is
                // not an integer.
                Int32.Parse(Messages.Parameter(target.Xml, "__ServiceHost.MessageId.TERMINAL_SERVICES_SESSION", "__ServiceHost.ParamName.OriginatorTerminalServicesSessionId"), CultureInfo.InvariantCulture);

                // Clearing the variable must drop the envelope. The next send overwrites
                // target.Xml, so the Null check below sees the new message.
                Environment.SetEnvironmentVariable("SSH_CONNECTION", null);
                SystemMessageBoardFactory.LocalMessageBoardChannel.SendMessage(Messages.Xml("Test.TerminalServices"), null);

                Assert.Null(Messages.Find(target.Xml, "//MessageTypeDescriptor[@Id='__ServiceHost.MessageId.TERMINAL_SERVICES_SESSION']"));
            }
            finally
            {
                // Puts the old value back; if it was unset, the null removes the variable again.
                Environment.SetEnvironmentVariable("SSH_CONNECTION", sshConnection);
            }
        }

        [Fact]
        public void AddingATargetThatIsNoMessageTargetOrNoMarshalByRefObjectFails()
        {
            // A MarshalByRefObject that implements neither target interface, and a target that is
            // not a MarshalByRefObject, must both be rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => SystemMessageBoardFactory.LocalMessageBoardTargetCache.AddRunningTarget("Test.Invalid", new MarshalByRefObjectTarget()));
            Assert.Throws<ArgumentException>(() => SystemMessageBoardFactory.LocalMessageBoardTargetCache.AddRunningTarget("Test.Invalid", new SerializedTarget()));
        }

        private static RecordingTarget Register(string msgId,
                                                string name)
        {
            RecordingTarget target = new RecordingTarget(name);
            SystemMessageBoardFactory.LocalMessageBoardTargetCache.AddRunningTarget(msgId, target);
            return target;
        }

        private static string UnixFileMode(string path)
        {
            // GNU stat's -c %a prints the octal permission bits, for example 600 for owner read
            // and write.
            ProcessStartInfo startInfo = new ProcessStartInfo("stat", "-c %a \"" + path + "\"");
            startInfo.UseShellExecute        = false;
            startInfo.RedirectStandardOutput = true;
            using (Process stat = Process.Start(startInfo))
            {
                // Trim removes the trailing newline.
                return stat.StandardOutput.ReadToEnd().Trim();
            }
        }

        /// <summary>
        /// Marshaled by reference, so calls from the board come back into the test process and fill
        /// Xml and Argument here.
        /// </summary>
        private sealed class RecordingTarget : MarshalByRefObject, IMessageTargetWithReturn
        {
            public RecordingTarget(string name)
            {
                this._name = name;
            }

            /// <summary>
            /// Overwritten on each call, so it holds only the last message received.
            /// </summary>
            public string Xml;

            public object Argument;

            public string HandleMessage(string messageTypeDescriptorAsXml,
                                        object argument)
            {
                this.Xml      = messageTypeDescriptorAsXml;
                this.Argument = argument;
                return this._name + " replied";
            }

            private string _name;
        }

        private sealed class Sink : MarshalByRefObject, IPostMessageReturn
        {
            public readonly ManualResetEvent Returned = new ManualResetEvent(false);

            public string ReturnValue;

            public void MessageReturn(string returnValue)
            {
                // ReturnValue is written before the event is set, so it is in place once WaitOne
                // returns.
                this.ReturnValue = returnValue;
                this.Returned.Set();
            }
        }

        private sealed class MarshalByRefObjectTarget : MarshalByRefObject
        {
        }

        /// <summary>
        /// Implements IMessageTarget but is not a MarshalByRefObject, which is the second case the
        /// rejection test needs.
        /// </summary>
        private sealed class SerializedTarget : IMessageTarget
        {
            public void HandleMessage(string messageTypeDescriptorAsXml,
                                      object argument)
            {
            }
        }
    }

    // Starts the ServiceHost stand-in for the tests and stops it after them.
    public sealed class ServiceHostFixture : IDisposable
    {
        public ServiceHostFixture()
        {
            // ServiceHost.exe has to sit in the test assembly's base directory.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceHost.exe"));
            startInfo.UseShellExecute        = false;
            startInfo.RedirectStandardOutput = true;
            this._serviceHost = Process.Start(startInfo);

            // It prints each URI once it serves it, ServiceHostState.rem last.
            string line;
            do
            {
                line = this._serviceHost.StandardOutput.ReadLine();
                // A null line means the process closed its output before publishing every URI. The
                // assertion then fails the fixture instead of looping forever.
                Assert.NotNull(line);
            }
            while (!line.EndsWith("ServiceHostState.rem", StringComparison.Ordinal));
        }

        public void Dispose()
        {
            // Kill is required because the host process sleeps forever and never exits on its own.
            this._serviceHost.Kill();
            this._serviceHost.Dispose();
        }

        private Process _serviceHost;
    }

    internal static class Messages
    {
        public static string Xml(string msgId)
        {
            MessageTypeDescriptor descriptor = new MessageTypeDescriptor(msgId);
            // Every test message carries Text=text, which the local test reads back.
            descriptor["Text"] = "text";
            return descriptor.Xml;
        }

        public static XmlNode Find(string xml,
                                   string xpath)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            // Gives null when nothing matches; callers assert on that.
            return document.SelectSingleNode(xpath);
        }

        public static string Parameter(string xml,
                                       string msgId,
                                       string name)
        {
            // Calling .Value on a missing match throws NullReferenceException, so an absent
            // parameter fails the test instead of giving null.
            return Find(xml, String.Format(CultureInfo.InvariantCulture,
                                           "//MessageTypeDescriptor[@Id='{0}']/Parameter[@Name='{1}']/@Value",
                                           msgId,
                                           name)).Value;
        }
    }
}
