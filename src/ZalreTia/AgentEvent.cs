/*
 * One agent event row: switch id, integer kind, timestamp and an optional reason code.
 */
using System;

namespace ZalreTia
{
    public class AgentEvent
    {
        public string employeeSwitchId { get; set; }

        public int kind { get; set; }

        public DateTime timestamp { get; set; }

        public string reasonCode { get; set; }
    }
}
