namespace VMware.VSphere.Management.Logger
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;

    /// <summary>
    /// Tracing for the library through System.Diagnostics: each named tracer is a TraceSource
    /// (listeners and switch levels come from the host's configuration), and the methods without a
    /// tracer write to the library's default one.
    /// </summary>
    internal static class VSphereDiagnostics
    {
        private const string DefaultTracerName = "VMware.VSphere.Management";

        private static readonly ConcurrentDictionary<string, TraceSource> Tracers = new ConcurrentDictionary<string, TraceSource>();

        public static TraceSource Tracer()
        {
            return Tracer(DefaultTracerName);
        }

        public static TraceSource Tracer(string name)
        {
            return Tracers.GetOrAdd(name, tracerName => new TraceSource(tracerName, SourceLevels.All));
        }

        public static void TraceInformation(string message, params object[] args)
        {
            Trace(Tracer(), TraceEventType.Information, message, args);
        }

        public static void TraceInformation(this TraceSource tracer, string message, params object[] args)
        {
            Trace(tracer, TraceEventType.Information, message, args);
        }

        public static void TraceWarning(string message, params object[] args)
        {
            Trace(Tracer(), TraceEventType.Warning, message, args);
        }

        public static void TraceWarning(this TraceSource tracer, string message, params object[] args)
        {
            Trace(tracer, TraceEventType.Warning, message, args);
        }

        public static void TraceError(string message, params object[] args)
        {
            Trace(Tracer(), TraceEventType.Error, message, args);
        }

        public static void TraceError(this TraceSource tracer, string message, params object[] args)
        {
            Trace(tracer, TraceEventType.Error, message, args);
        }

        public static void TraceException(this TraceSource tracer, Exception exception, string message, params object[] args)
        {
            Trace(tracer, TraceEventType.Error, Format(message, args) + Environment.NewLine + exception);
        }

        /// <summary>
        /// A failed condition is traced as an error; it does not stop the caller, which raises its
        /// own exception where it needs to.
        /// </summary>
        public static void Assert(this TraceSource tracer, bool condition, string message, params object[] args)
        {
            if (!condition)
            {
                Trace(tracer, TraceEventType.Error, "Assertion failed: " + Format(message, args));
            }
        }

        private static void Trace(TraceSource tracer, TraceEventType eventType, string message, params object[] args)
        {
            tracer.TraceEvent(eventType, 0, Format(message, args));
        }

        private static string Format(string message, object[] args)
        {
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }
    }
}
