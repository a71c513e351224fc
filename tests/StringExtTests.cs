/*
 * Checks that Truncate cuts longer text to exactly the maximum and leaves shorter text unchanged.
 */
using Xunit;

namespace QuaroDex.Tests
{
    public class StringExtTests
    {
        [Fact]
        public void TruncateCutsOnlyTextLongerThanTheMaximum()
        {
            Assert.Equal(new string('x', 63), new string('x', 70).Truncate(63));
            Assert.Equal("short", "short".Truncate(63));
        }
    }
}
