/*
 * A request body carrying a list of calls plus optional generateTextId and switchId values.
 */
using System.Collections.Generic;

namespace ZalreTia
{
    public class PostCalls
    {
        public List<Calls> calls { get; set; }
        public bool? generateTextId { get; set; }
        public short? switchId { get; set; }
    }
}
