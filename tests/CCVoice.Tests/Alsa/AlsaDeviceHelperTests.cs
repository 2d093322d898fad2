using Alsa.Net;
using Alsa.Net.Entitys;
using Xunit;

namespace CCVoice.Tests.Alsa
{
    /// <summary>The card list as stubs/alsa/with-card.sh lays it out in /proc/asound: card X, USB id 0d8c:0014.</summary>
    public class AlsaDeviceHelperTests
    {
        [Fact]
        public void OneChannelTo2ChannelCopiesEachSampleToBothChannels()
        {
            // a trailing odd byte is not copied and its output bytes stay zero
            Assert.Equal(new byte[] { 1, 2, 1, 2, 3, 4, 3, 4, 0, 0 }, AlsaDeviceHelper.OneChannelTo2Channel(new byte[] { 1, 2, 3, 4, 5 }));
        }

        [Fact]
        public void CardListReadsTheKernelsCardLinesAndUsbIdAndIsEmptyWithoutCards()
        {
            var card = Assert.Single(AlsaDeviceHelper.GetDeviceList()).Value;
            Assert.Equal(("X", "hw:CARD=X,DEV=0", "hw:X", "0d8c:0014"), (card.CardName, card.AlsaDeviceName, card.AlsaMixerName, card.UsbID));

            var cards = File.ReadAllText("/proc/asound/cards");
            File.WriteAllText("/proc/asound/cards", "--- no soundcards ---\n");
            try
            {
                Assert.Empty(AlsaDeviceHelper.GetDeviceList());
            }
            finally
            {
                File.WriteAllText("/proc/asound/cards", cards);
            }
        }

        [Fact]
        public void CardIsOnlineOnlyWhileItsNameShowsTheSameUsbId()
        {
            Assert.True(AlsaDeviceHelper.AudioCardIsOnline(new AlsaDeviceInfo { CardName = "X", UsbID = "0d8c:0014" }));
            // another card replugged under the same name
            Assert.False(AlsaDeviceHelper.AudioCardIsOnline(new AlsaDeviceInfo { CardName = "X", UsbID = "1d6b:0002" }));
            Assert.False(AlsaDeviceHelper.AudioCardIsOnline(new AlsaDeviceInfo { CardName = "CCVoiceNoSuchCard", UsbID = "1d6b:0002" }));
        }
    }
}
