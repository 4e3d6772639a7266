/*
 * Shared identity and timestamp fields that the parser fills for both user events and group
 * events.
 */
using System;

namespace IDA.Parser.Model
{
    public abstract class LogBaseEvent
    {
        public string Sid { get; set; }

        public string Name { get; set; }

        public string Domain { get; set; }

        public DateTime TimeCreated { get; set; }
    }
}
