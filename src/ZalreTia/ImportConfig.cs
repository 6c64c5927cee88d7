/*
 * Data shapes for import progress: for calls, an optional numeric id, a text id and two times; for
 * agent events, two times. The classes carry no logic.
 */
using System;

namespace ZalreTia
{
    public class ImportConfig
    {
        public ImportConfigCalls calls { get; set; }
        public ImportConfigAgentEvents agentEvents { get; set; }
    }
    public class ImportConfigCalls {
        public int? lastId { get; set; }
        public DateTime lastTime { get; set; }
        public DateTime lastTimeLocal { get; set; }
        public string lastTextId { get; set; }
    }

    public class ImportConfigAgentEvents
    {
        public DateTime lastTime { get; set; }
        public DateTime lastTimeLocal { get; set; }
    }
}
