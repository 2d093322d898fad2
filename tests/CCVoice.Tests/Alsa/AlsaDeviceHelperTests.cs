using Alsa.Net;
using Alsa.Net.Entitys;
using Xunit;

namespace CCVoice.Tests.Alsa
{
    public class AlsaDeviceHelperTests
    {
        [Fact]
        public void OneChannelTo2ChannelCopiesEachSampleToBothChannels()
        {
            // a trailing odd byte is not copied and its output bytes stay zero
            Assert.Equal(new byte[] { 1, 2, 1, 2, 3, 4, 3, 4, 0, 0 }, AlsaDeviceHelper.OneChannelTo2Channel(new byte[] { 1, 2, 3, 4, 5 }));
        }

        [Fact]
        public void CardWithoutProcAsoundEntryIsOffline()
        {
            Assert.False(AlsaDeviceHelper.AudioCardIsOnline(new AlsaDeviceInfo { CardName = "CCVoiceNoSuchCard", UsbID = "1d6b:0002" }));
        }
    }
}
