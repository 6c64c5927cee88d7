/*
 * Holds one call or one aggregated call row. A key lets matching rows be found, and Add methods
 * sum counters into an accumulator; per-agent additions also collect CallSegment entries.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalreTia
{
    public class Calls
    {
        /// <summary>
        /// Id of the call. Used by existing database. 
        /// </summary>
        public int? callid { get; set; }
        public int abandon { get; set; }
        public DateTime timestamp { get; set; }
        public int talk { get; set; }
        public int wrap { get; set; }
        public long? tag1 { get; set; }
        public long? tag2 { get; set; }
        public int? tag3 { get; set; }
        public int? timeToAnswer { get; set; }
        // Number of offered calls for aggregated calls.
        public int? noc { get; set; }

        public List<CallSegment> segments { get; set; }

        /// <summary>
        /// Uses callid when set. Otherwise it joins the timestamp ticks and each present tag behind
        /// a letter, so tag1 5 and tag2 5 give different keys. Example: ticks 100, tag1 5, tag3 2
        /// give "100A5C2".
        /// </summary>
        public string GetKey()
        {
            if (callid != null)
            {
                return callid.Value.ToString();
            }

            var sb = new StringBuilder();
            sb.Append(this.timestamp.Ticks);
            if (tag1 != null)
            {
                sb.Append("A").Append(tag1);
            }
            if (tag2 != null)
            {
                sb.Append("B").Append(tag2);
            }
            if (tag3 != null)
            {
                sb.Append("C").Append(tag3);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sums talk, wrap and abandon. noc treats null as 0, so two null counts give 0, not null.
        /// timestamp, tags and segments stay unchanged.
        /// </summary>
        public void Add(Calls other)
        {
            this.talk += other.talk;
            this.wrap += other.wrap;
            this.abandon += other.abandon;
            this.noc = this.noc.GetValueOrDefault() + other.noc.GetValueOrDefault();
        }

        /// <summary>
        /// Sums the counters as above, then records the agent's talk and wrap as a new segment;
        /// ring stays 0.
        /// </summary>
        public void Add(CallAgent other)
        {
            this.Add((Calls)other);

            if (segments == null)
            {
                segments = new List<CallSegment>();
            }

            segments.Add(new CallSegment()
            {
                agent = other.agent,
                talk = other.talk,
                wrap = other.wrap
            });
        }
    }
}
