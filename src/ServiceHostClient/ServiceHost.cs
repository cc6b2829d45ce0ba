using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;


namespace Sage.ServiceHost
{
    internal static class Config
    {
        // The IPC port name of this workstation's ServiceHost; lowercase, as System.Uri keeps host names.
        public const string ServiceHostIpcPortName = "servicehost";

        public static Uri FormatWorkstationModeServiceUri(string serviceName)
        {
            return new Uri(String.Format(CultureInfo.InvariantCulture,
                                         "ipc://{0}/{1}",
                                         ServiceHostIpcPortName,
                                         serviceName));
        }
    }

    internal static class HostedObjectActivator
    {
        public static object GetObject(Type type,
                                       Uri  uri)
        {
            // The own channel must exist before a proxy is used, so that objects passed through
            // that proxy can be called back.
            RegisterProxyIpcServerChannel();
            return Activator.GetObject(type,
                                       uri.OriginalString);
        }

        public static string ProxyIpcServerChannelName
        {
            get
            {
                // Reading this property registers the channel if it is not registered yet.
                return RegisterProxyIpcServerChannel();
            }
        }

        // Opens this process's own IPC channel once, so that the targets it marshals and the
        // sinks it hands to the ServiceHost can be called back.
        private static string RegisterProxyIpcServerChannel()
        {
            // The lock keeps two threads from registering two channels, since a second
            // registration would throw.
            lock (_myType)
            {
                if (_proxyIpcServerChannelName == null)
                {
                    // For example, process 4242 gets "servicehostclient4242", so each client
                    // process on the machine has its own port.
                    string portName = String.Format(CultureInfo.InvariantCulture,
                                                    "servicehostclient{0}",
                                                    Process.GetCurrentProcess().Id);

                    Hashtable properties = new Hashtable();
                    properties["portName"] = portName;
                    // The channel takes full types, so only this process's user may connect to it.
                    properties["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
                    BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
                    serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
                    ChannelServices.RegisterChannel(new IpcChannel(properties, null, serverSinkProvider),
                                                    false);
                    // Mono takes no authorizedGroup: its channel is a socket in the temp folder, open to every user.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        // The socket file is named after the port name. chmod's result is not
                        // checked.
                        Sage.PInvoke.Libc.chmod(Path.Combine(Path.GetTempPath(), portName),
                                                Sage.PInvoke.Libc.UserReadWrite);
                    }
                    // The name is set only after registration succeeds, so a registration that
                    // throws is tried again on the next call.
                    _proxyIpcServerChannelName = portName;
                }
                return _proxyIpcServerChannelName;
            }
        }

        private static readonly object _myType = typeof(HostedObjectActivator);

        private static string _proxyIpcServerChannelName;
    }
}
