/*
 * A Calls row tied to one agent, merged into aggregated rows as segments.
 */
namespace ZalreTia
{
    public class CallAgent : Calls
    {
        public string agent { get; set; }
    }    
}
