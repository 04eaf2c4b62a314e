/*
 * Checks that Pop blocks a reader thread while the queue is empty, then returns pushed items in
 * the order they were pushed.
 */
using System.Threading;
using Xunit;

namespace ZUpdater.Tests
{
    public class SyncQueueTests
    {
        [Fact]
        public void Pop_WartetAufPush_ErsterReinErsterRaus()
        {
            SyncQueue<string> q = new SyncQueue<string>();
            string erstes = null, zweites = null;
            Thread leser = new Thread(() => { erstes = q.Pop(); zweites = q.Pop(); });
            leser.Start();
            // The 200 ms wait expiring shows Pop is still blocked on the empty queue.
            Assert.False(leser.Join(200));

            q.Push("A");
            q.Push("B");

            Assert.True(leser.Join(5000));
            Assert.Equal("A", erstes);
            Assert.Equal("B", zweites);
        }
    }
}
