/*
 * Checks that HandoverChannel's swap flag follows the order of its start and stop values: false as
 * built, true with start 40 above stop 20, and false again once the stop is raised to 60.
 */
using Xunit;
using ZendaNia.BaseClasses;

namespace TelraRa.Tests
{
    /// <summary>
    /// ZendaNia's HandoverChannel, compiled in from the program's sources.
    /// </summary>
    public class HandoverChannelTests
    {
        [Fact]
        public void StartAndStopAreSwappedOnlyWhenStartIsAboveStop()
        {
            var channel = new HandoverChannel(1, 1, 10);
            Assert.False(channel.IsStartAndStopSwaped);

            channel.StartValue = 40;
            channel.StopValue = 20;
            Assert.True(channel.IsStartAndStopSwaped);

            channel.StopValue = 60;
            Assert.False(channel.IsStartAndStopSwaped);
        }
    }
}
