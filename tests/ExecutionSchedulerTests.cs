/*
 * Checks that ExecutionScheduler repeats a cyclic action until Dispose and not afterwards, and
 * that the assembly carries an AssemblyDateAttribute whose Date starts with eight digits.
 */
using System.Reflection;
using System.Threading;
using Xunit;

namespace KNX_USB_Soft.Tests
{
    public class ExecutionSchedulerTests
    {
        [Fact]
        public void RunsActionAgainUntilDisposed()
        {
            int runs = 0;
            ExecutionScheduler scheduler = new ExecutionScheduler();
            scheduler.ScheduleCyclically(() => Interlocked.Increment(ref runs), 10);

            DeviceTests.WaitFor(() => Volatile.Read(ref runs) >= 3);
            scheduler.Dispose();
            // The pause lets a run already under way finish before counting; the 200 ms after it
            // must add no run.
            Thread.Sleep(100);
            int after_dispose = Volatile.Read(ref runs);
            Thread.Sleep(200);

            Assert.Equal(after_dispose, Volatile.Read(ref runs));
        }

        [Fact]
        public void BuildStampsAssemblyDate()
        {
            var date = typeof(Device).Assembly.GetCustomAttribute<AssemblyDateAttribute>();

            Assert.Matches("^[0-9]{8}", date.Date);
        }
    }
}
