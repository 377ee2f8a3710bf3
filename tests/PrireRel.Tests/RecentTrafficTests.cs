/*
 * Checks that RecentTraffic keeps only the last eight sends, oldest first, along with when data
 * was last received, and that Forget clears both.
 */
using System.Linq;
using PrireRel.Communication;
using Xunit;

namespace PrireRel.Tests {
    public class RecentTrafficTests {
        [Fact]
        public void TheLastEightSendsAreKeptOldestFirst() {
            var traffic = new RecentTraffic();
            for (byte i = 1; i <= 10; i++)
                traffic.NoteSent(new[] { i });
            traffic.NoteReceived();
            var lost = traffic.LossOf(ConnectionLossKind.SendFailed, null);
            // Ten sends of 1 to 10 leave 3 to 10 in order.
            Assert.Equal(Enumerable.Range(3, 8), lost.RecentSends.Select(s => (int)s.Data[0]));
            Assert.NotNull(lost.LastReceivedAt);
            traffic.Forget();
            traffic.NoteSent(new byte[] { 42 });
            lost = traffic.LossOf(ConnectionLossKind.SendFailed, null);
            Assert.Equal(42, Assert.Single(lost.RecentSends).Data[0]);
            Assert.Null(lost.LastReceivedAt);
        }
    }
}
