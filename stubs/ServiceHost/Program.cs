// Stand-in for the ServiceHost service, which runs only on Windows: it serves this workstation's
// message boards and ServiceHostState over IPC, on the port name that Sage.ServiceHost.Config uses.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

using IServiceHostState = Sage.Messaging.IServiceHostState;


namespace Sage.ServiceHost
{
    internal static class Program
    {
        private static void Main()
        {
            Hashtable properties = new Hashtable();
            properties["name"]     = "ServiceHost";
            properties["portName"] = Config.ServiceHostIpcPortName;
            BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new IpcChannel(properties, null, serverSinkProvider),
                                            false);

            MessageBoard localMessageBoard = new MessageBoard(null);
            Publish(localMessageBoard,                        "LocalMessageBoard.rem");
            Publish(new MessageBoard(localMessageBoard),      "ServerMessageBoard.rem");
            Publish(new MessageBoard(localMessageBoard),      "NetworkBroadcastMessageBoard.rem");
            Publish(new ServiceHostState(),                   "ServiceHostState.rem");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Publish(MarshalByRefObject service,
                                    string             serviceName)
        {
            RemotingServices.Marshal(service,
                                     serviceName);
            Console.WriteLine(Config.FormatWorkstationModeServiceUri(serviceName));
        }
    }

    internal sealed class ServiceHostState : MarshalByRefObject, IServiceHostState
    {
        // This stand-in plays the server too: it is responsive while it runs.
        public bool IsServerResponsive
        {
            get
            {
                return true;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
