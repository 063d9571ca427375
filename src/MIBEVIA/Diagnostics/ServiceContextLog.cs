/*
 * Writes a debug log entry for a finished service context run, only when the
 * VxServiceContextTraceFlag trace is enabled.
 */
using System;
using Common;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Diagnostics
    {
    internal class ServiceContextLog
        {
        public static bool Verbose => ClassTrace.IsTraceEnabled(typeof(VxServiceContextTraceFlag));

        public static void Capture(ServiceContext context, string method, string flowName, Exception error, string report)
            {
            if (Verbose)
                {
                // The header says failed when error is non-null and successful otherwise; a null
                // report adds no data section.
                Log
                    .Create(LogSeverity.debug)
                    .WithHeader("M5090-08: VX service context [" + context.GetType().Name + "] " + (error == null ? "successful" : "failed") + ".")
                    .WithData(report != null ? "-- context report:\n" + report : null)
                    .WithExceptionData(error)
                    .Submit();
                }
            }
        }
    }
