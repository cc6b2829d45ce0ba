/*
 * Gates trace output by level. InfoTrace and VerboseTrace each pass the matching level of the one
 * shared TraceSwitch to ServiceHostClientTrace.WriteLineIf. That method formats the message with
 * the invariant culture and writes it through Trace, using the source object's full type name as
 * the category, and formats nothing when the level is off.
 */
using System;
using System.Diagnostics;
using System.Globalization;


namespace Sage.Diagnostics
{
    internal static class InfoTrace
    {
        public static void WriteLine(object source,
                                     string format,
                                     params object[] args)
        {
            // TraceInfo is also true at the Verbose level, so info lines appear at both 3 and 4.
            ServiceHostClientTrace.WriteLineIf(ServiceHostClientTrace.Switch.TraceInfo, source, format, args);
        }
    }

    internal static class VerboseTrace
    {
        public static void WriteLine(object source,
                                     string format,
                                     params object[] args)
        {
            ServiceHostClientTrace.WriteLineIf(ServiceHostClientTrace.Switch.TraceVerbose, source, format, args);
        }
    }

    internal static class ServiceHostClientTrace
    {
        // Set in a config file's <system.diagnostics><switches>: 3 for Info, 4 for Verbose.
        public static readonly TraceSwitch Switch = new TraceSwitch("Sage.ServiceHostClient",
                                                                    "Traces of the ServiceHost client.");

        public static void WriteLineIf(bool     condition,
                                       object   source,
                                       string   format,
                                       object[] args)
        {
            if (condition)
            {
                // A null source gives a null category. A format with more placeholders than args
                // throws FormatException here.
                Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, format, args),
                                source == null ? null : source.GetType().FullName);
            }
        }
    }
}
