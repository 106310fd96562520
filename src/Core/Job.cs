/*
 * Holds two integer counters, Current and Total, plus a Busy flag.
 */
namespace WelviVik.Core
{
    public class Job
    {
        public int Current { get; set; }
        public int Total { get; set; }
        public bool Busy { get; set; }
    }
}
