using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvriTia
{
    public class RateConstraint
    {
        internal int periodExecutionCount = 0;
        public int CountPerPeriod { get; set; }
        public TimeSpan TimeSpan { get; set; }

        internal DateTime lastExecution = DateTime.MinValue;

        public RateConstraint(int countPerPeriod, TimeSpan timeSpan)
        {
            CountPerPeriod = countPerPeriod;
            TimeSpan = timeSpan;
        }
    }

    public class FilRateLimiter
    {
        public List<RateConstraint> constraints { get; set; } = new List<RateConstraint>();
        public CancellationToken cancellationToken { get; set; }

        public FilRateLimiter()
        {

        }

        public async Task Perform(Action perform)
        {
            foreach (RateConstraint constr in constraints)
            {
                var t = DateTime.Now - constr.lastExecution;
#if DEBUG
                Console.WriteLine(string.Format("FilRateLimiter: Now={0} - LastExecution={1} - TimeElapsed={2} - PeriodExecutionCount={3} - Constraint={4} ", DateTime.Now, constr.lastExecution.ToLongTimeString(), t.ToString(), constr.periodExecutionCount, constr.TimeSpan.ToString()));
#endif
                if (t < constr.TimeSpan)
                {
                    if (constr.periodExecutionCount >= constr.CountPerPeriod)
                    {
                        var TimeToWait = constr.TimeSpan.Add(-t);
#if DEBUG
                        Console.WriteLine("FilRateLimiter: TimeToWait=" + TimeToWait.ToString());
#endif
                        try
                        {
                            await Task.Delay(TimeToWait, cancellationToken);
                        }
                        catch
                        {

                        }
                        cancellationToken.ThrowIfCancellationRequested();

#if DEBUG
                        Console.WriteLine(string.Format("FilRateLimiter: EndWaitAt={0}", DateTime.Now));
#endif
                        constr.lastExecution = DateTime.Now;
                        constr.periodExecutionCount = 0;
                    }
                }
                else
                {
                    constr.lastExecution = DateTime.Now;
                    constr.periodExecutionCount = 0;
                }
                constr.periodExecutionCount++;
            }

            perform();
        }
    }
}
