using System;
using System.Threading;
using System.Threading.Tasks;

namespace KNX_USB_Soft
{
    /// <summary>
    /// Provides the ability to schedule a task for a cyclic execution 
    /// </summary>
    public class ExecutionScheduler : IDisposable
    {
        /// <summary>
        /// One token source is shared by every scheduled loop, so cancelling it stops all of them
        /// together.
        /// </summary>
        CancellationTokenSource running_tasks = new CancellationTokenSource();
        /// <summary>
        /// Schedules the given task for a cyclic execution
        /// </summary>
        /// <param name="action"> Task to be executed</param>
        /// <param name="delay_ms"> Delay between executions [ms]</param>
        public void ScheduleCyclically(Action action, int delay_ms)
        {
            CancellationToken token = running_tasks.Token;
            // Each loop runs as a long-lived task that blocks its thread with Sleep between runs.
            Task t = new Task(() =>
            {
                //wait before executing the task
                Thread.Sleep(500);
                // Cancellation is checked only between runs, so a loop stops after its current
                // action and delay finish.
                while (!token.IsCancellationRequested)
                {
                    // An exception thrown by the action ends this loop and is not reported here.
                    action();
                    // A delay of zero or less makes the action run back to back with no pause.
                    if (delay_ms > 0)
                        Thread.Sleep(delay_ms);
                }
            });
            t.Start();
        }
        /// <summary>
        /// Dispose of class 'ExecutionScheduler'
        /// </summary>
        public void Dispose()
        {
            //kill the tasks
            running_tasks.Cancel();
        }
    }
}
