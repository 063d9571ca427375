using Common.Buffering;
using Xunit;

namespace Security.Tests
{
    public class BufferPoolTests
    {
        [Fact]
        public void AllocateAndReleaseKeepTheFigures()
        {
            BufferPool pool = BufferPool.Instance;
            // BufferPool.Instance is shared, so the test compares the figures with the values read
            // here rather than with zero.
            int used = pool.BytesUsed;
            int active = pool.BytesActive;

            byte[] buffer = pool.Allocate(1000, "test-block");
            // A request for 1000 bytes comes back as a 1024-byte block, and BytesActive grows by
            // the block size, not by the request.
            Assert.Equal(1024, buffer.Length);
            Assert.True(pool.IsBorrowed(buffer));
            Assert.Contains("test-block", pool.Tags);
            Assert.Equal(active + 1024, pool.BytesActive);

            pool.Release(buffer);
            Assert.False(pool.IsBorrowed(buffer));
            Assert.DoesNotContain("test-block", pool.Tags);
            Assert.Equal(active, pool.BytesActive);
            Assert.True(pool.BytesUsed >= used);

            // The released block is handed out again, and a second release is refused.
            byte[] again = pool.Allocate(700);
            Assert.Equal(1024, again.Length);
            pool.Release(again);
            Assert.Throws<ApplicationException>(() => pool.Release(again));
            // 3 << 20 is 3,145,728 bytes; a request of that size is refused, not served.
            Assert.Throws<NotSupportedException>(() => pool.Allocate(3 << 20));
        }
    }
}
