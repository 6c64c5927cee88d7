/*
 * A request body that pairs an untyped item list with a required short switch id.
 */
using System.Collections.Generic;

namespace ZalreTia
{
    public class PostGenesisCalls
    {
        public List<object> list { get; set; }
        public short switchId { get; set; }
    }
}
