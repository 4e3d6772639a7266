/*
 * Contract for a recorded event: who caused it, when, and on which machine, plus HandleEvent,
 * which each implementation defines to process it.
 */
using System;

namespace IDA.Common.Interfaces
{
    public interface ILogEventEntry
    {
        /// <summary>
        ///     gets or sets the user, who performed event
        /// </summary>
        string User { get; set; }

        /// <summary>
        ///     gets or sets time when event happened
        /// </summary>
        DateTime TimeCreated { get; set; }

        /// <summary>
        ///     gets or sets machine name, where event is suppose to happen
        /// </summary>
        string MachineName { get; set; }

        bool HandleEvent();
    }
}
