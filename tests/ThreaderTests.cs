/*
 * Exercises Threader with a task that doubles an int and records how many copies run at once.
 * Tests build tasks, start the threader, poll until its Complete flag is set and check outputs and
 * peak concurrency. They reach the private manager thread by reflection to check whether it ends
 * or stays alive, depending on the complete action and Stop.
 */
using System.Diagnostics;
using System.Reflection;
using ThreaderLib;
using Xunit;

namespace Tests
{
    public class ThreaderTests
    {
        /// <summary>Doubles its input after a short wait, or once its gate opens; counts how many run together.</summary>
        private class DoublingTask : IThreaderTask
        {
            /// <summary>
            /// Static, so shared by all tasks; the test constructor resets MostAtOnce.
            /// </summary>
            public static int RunningNow, MostAtOnce;
            /// <summary>
            /// Open by default so tasks finish on their own; one test passes a closed gate to hold
            /// a task mid-run.
            /// </summary>
            public ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public object Input { get; set; }
            public object Output { get; set; }
            public long MsTaken { get; set; }
            public bool Running { get; set; }
            public bool Complete { get; set; }
            public string Name { get; set; }

            public void StartTask()
            {
                var watch = Stopwatch.StartNew();
                var now = Interlocked.Increment(ref RunningNow);
                // Locked so the read-compare-write of the peak is not interleaved between threads.
                lock (typeof(DoublingTask)) MostAtOnce = Math.Max(MostAtOnce, now);
                // 40 ms keeps tasks overlapping long enough for the concurrency cap to be reached.
                Thread.Sleep(40);
                // The 10 s timeout keeps a gate that is never opened from hanging the test.
                Gate.Wait(10000);
                Output = (int)Input * 2;
                MsTaken = watch.ElapsedMilliseconds;
                Interlocked.Decrement(ref RunningNow);
                Complete = true;
                Running = false;
            }
        }

        public ThreaderTests() => DoublingTask.MostAtOnce = 0;

        private static List<IThreaderTask> Tasks(int count) =>
            Enumerable.Range(1, count).Select(i => (IThreaderTask)new DoublingTask { Input = i, Name = "task " + i }).ToList();

        /// <summary>
        /// Polls every 5 ms and fails the test after 10 s.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(5);
            }
        }

        private static Thread Manager(Threader threader) =>
            (Thread)typeof(Threader).GetField("_managerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(threader);

        [Fact]
        public void RunsEveryTaskAtMostMaxThreadsAtOnceThenCompletesAndExits()
        {
            var tasks = Tasks(8);
            var threader = new Threader(tasks, 3);
            threader.Start();
            WaitFor(() => threader.Complete);
            Assert.Same(tasks, threader.Tasks);
            Assert.All(tasks, t => Assert.Equal((int)t.Input * 2, t.Output));
            // The lower bound of 30 sits under the 40 ms sleep to allow timer slack.
            Assert.All(tasks, t => Assert.InRange(t.MsTaken, 30, 10000));
            // Eight 40 ms tasks under a limit of 3 should reach exactly 3 running at once, never
            // more.
            Assert.Equal(3, DoublingTask.MostAtOnce);
            // With the default complete action, the manager thread ends once all work is done.
            Assert.True(Manager(threader).Join(5000));
        }

        [Fact]
        public void ContinueWaitsForAddedTasksAndStopEndsIt()
        {
            var threader = new Threader { CompleteAction = Threader.CompleteActions.Continue };
            threader.AddTask(Tasks(1)[0]);
            threader.Start();
            WaitFor(() => threader.Complete);
            // Under Continue the manager thread stays alive after the work is done.
            Assert.True(Manager(threader).IsAlive);

            var later = new DoublingTask { Input = 21, Gate = new ManualResetEventSlim(false) };
            threader.AddTask(later);
            // Adding a task clears Complete at once.
            Assert.False(threader.Complete);
            WaitFor(() => later.Running);
            // Still incomplete while the task waits on its closed gate.
            Thread.Sleep(50);
            Assert.False(threader.Complete);
            later.Gate.Set();
            WaitFor(() => threader.Complete);
            // Input 21 doubled gives 42.
            Assert.Equal(42, later.Output);

            threader.Stop();
            Assert.True(Manager(threader).Join(5000));
        }

        [Fact]
        public void StopStillRunsWhatIsPendingBeforeEnding()
        {
            var tasks = Tasks(4);
            var threader = new Threader(tasks, 1);
            // Stop is called before Start, yet the four pending tasks still run, one at a time,
            // before the manager ends.
            threader.Stop();
            threader.Start();
            Assert.True(Manager(threader).Join(5000));
            WaitFor(() => tasks.All(t => t.Complete));
            Assert.Equal(1, DoublingTask.MostAtOnce);
        }
    }
}
