/*
 * Forwards System.Diagnostics trace events to NLog: TraceEvent asks GetLogger for a logger for the
 * event's source, then picks the NLog level from the event type. GetLogger caches loggers by
 * source name and takes a lock on syncRoot only when it adds one. Write and WriteLine throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NLog;

namespace Dalrotia.SoftwareUpdater.ServiceHost
{
    public class NlogLoggerProxyTraceListener : TraceListener
    {
        private readonly Dictionary<string, ILogger> loggers = new Dictionary<string, ILogger>();
        private readonly object syncRoot = new object();
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override void Write(string message)
        {
            throw new NotSupportedException("Write method is not supported by NlogLoggerProxyTraceListener");
        }

        public override void WriteLine(string message)
        {
            throw new NotSupportedException("WriteLine method is not supported by NlogLoggerProxyTraceListener");
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            var logger = GetLogger(source);
            // Verbose maps to Debug. Start, Stop, Suspend, Resume, Transfer and any other type
            // fall through to Trace.
            switch (eventType)
            {
                case TraceEventType.Information:
                    logger.Info(message);
                    break;
                case TraceEventType.Warning:
                    logger.Warn(message);
                    break;
                case TraceEventType.Error:
                    logger.Error(message);
                    break;
                case TraceEventType.Critical:
                    logger.Fatal(message);
                    break;
                case TraceEventType.Verbose:
                    logger.Debug(message);
                    break;
                default:
                    logger.Trace(message);
                    break;
            }
        }

        private ILogger GetLogger(string source)
        {
            if (loggers.ContainsKey(source))
            {
                return loggers[source];
            }

            lock (syncRoot)
            {
                // The key is checked again under the lock, so two threads seeing the same new
                // source cannot both call Add and fail on a duplicate key.
                if (!loggers.ContainsKey(source))
                {
                    // Every source maps to the same class logger, so output from all sources goes
                    // out under one NLog logger name.
                    loggers.Add(source, Logger);
                }
            }

            return loggers[source];
        }
    }

}
