/*
 * Carries one text message received by the WebSocket server, with a log-friendly ToString.
 */
using System;

namespace QuaroDex
{
    public class StringReceivedEventArgs : EventArgs
    {
        public string String { get; set; }

        public override string ToString()
        {
            return $"StringReceivedEventArgs: {String}";
        }
    }
}
