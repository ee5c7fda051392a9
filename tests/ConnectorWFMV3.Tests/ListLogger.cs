/*
 * Collects the connector's log output in memory so tests can check it, and the assembly attribute
 * runs this assembly's tests one at a time. Each entry is stored as a string prefixed with its
 * level or "EXCEPTION".
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Contracts.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectorWFMV3.Tests
{
    // Keeps every message the connector logs
    public class ListLogger : ILogger
    {
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        public void LogMessage(string message, LogLevel level)
        {
            Messages.Enqueue($"{level}: {message}");
        }

        public void LogException(string message, Exception ex)
        {
            Messages.Enqueue($"EXCEPTION: {message}: {ex.Message}");
        }

        public bool Logged(string text)
        {
            // Matches a substring anywhere in any stored entry, including its prefix, so a short
            // text can match more than one message.
            return Messages.Any(m => m.Contains(text));
        }
    }
}
