/*
 * Checks plain rules of Root data: how many cells a split-screen type puts in each row, and when
 * saved online and offline server info counts as valid.
 */
using Telbenix.Root;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// Plain Root data rules: split-screen grid sizes and saved server info validity.
    /// </summary>
    public class RootDataTests
    {
        /// <summary>
        /// Each type gives the square root of its cell count (64 gives 8), and the undefined value
        /// 99 falls back to 4.
        /// </summary>
        [Theory]
        [InlineData(SplitScreenType._1, 1)]
        [InlineData(SplitScreenType._4, 2)]
        [InlineData(SplitScreenType._9, 3)]
        [InlineData(SplitScreenType._16, 4)]
        [InlineData(SplitScreenType._25, 5)]
        [InlineData(SplitScreenType._36, 6)]
        [InlineData(SplitScreenType._64, 8)]
        [InlineData(SplitScreenType._100, 10)]
        [InlineData((SplitScreenType)99, 4)]
        public void SplitScreen_ConstraintCountPerRow(SplitScreenType splitScreenType, int expected)
        {
            Assert.Equal(expected, SplitScreen.ConvertSplitScreenTypeToConstraintCount(splitScreenType));
        }

        [Fact]
        public void OnlineInfo_NeedsAClassCode()
        {
            // A default OnlineInfo is invalid, and a class code alone makes it valid.
            Assert.False(new OnlineInfo().IsValidInfo());
            Assert.True(new OnlineInfo { classCode = "ABC123" }.IsValidInfo());
        }

        /// <summary>
        /// Ports 1 to 60000 are accepted, 0 and 60001 are not, and an empty address or class code
        /// makes the info invalid.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", 7880, "ABC123", true)]
        [InlineData("127.0.0.1", 1, "ABC123", true)]
        [InlineData("127.0.0.1", 60000, "ABC123", true)]
        [InlineData("127.0.0.1", 0, "ABC123", false)]
        [InlineData("127.0.0.1", 60001, "ABC123", false)]
        [InlineData("", 7880, "ABC123", false)]
        [InlineData("127.0.0.1", 7880, "", false)]
        public void OfflineInfo_NeedsAddressPortInRangeAndClassCode(string serverIp, int serverPort, string classCode, bool expected)
        {
            Assert.Equal(expected, new OfflineInfo { serverIp = serverIp, serverPort = serverPort, classCode = classCode }.IsValidInfo());
        }

        [Fact]
        public void OfflineInfo_DefaultsToPort7880AndInvalid()
        {
            // The default port is already in range, yet the info is still invalid.
            var offlineInfo = new OfflineInfo();

            Assert.Equal(7880, offlineInfo.serverPort);
            Assert.False(offlineInfo.IsValidInfo());
        }
    }
}
