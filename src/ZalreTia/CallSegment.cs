/*
 * One agent's part of a merged call, with ring, talk and wrap counts.
 */
namespace ZalreTia
{
    public class CallSegment
    {
        public string agent { get; set; }
        public int ring { get; set; }
        public int talk { get; set; }
        public int wrap { get; set; }
    }
}
