// Stand-in for SIPSorcery's SDP: the audio part of a session description (c=, m=audio, a=rtpmap), parse and write.
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public class SDP
    {
        public const string SDP_MIME_CONTENTTYPE = "application/sdp";

        public string ConnectionAddress;
        public int AudioPort;
        /// <summary>in the order of the m= line</summary>
        public List<AudioFormat> AudioFormats = new();

        /// <summary>
        /// Only the first m=audio line is kept, with the connection address and rtpmap attributes,
        /// and other media lines and fmtp or direction attributes are dropped, unlike SIPSorcery's
        /// parser, which keeps every media line and its attributes.
        /// </summary>
        public static SDP ParseSDPDescription(string text)
        {
            var sdp = new SDP();
            var ids = new List<int>();
            var names = new Dictionary<int, (string name, int rate, int channels)>();
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("c=IN IP"))
                    sdp.ConnectionAddress = line.Split(' ')[2].Split('/')[0];
                else if (line.StartsWith("m=audio ") && sdp.AudioPort == 0)
                {
                    var parts = line.Substring(2).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    sdp.AudioPort = int.Parse(parts[1]);
                    ids.AddRange(parts.Skip(3).Select(int.Parse));
                }
                else if (line.StartsWith("m=") && ids.Count > 0) break;
                else if (line.StartsWith("a=rtpmap:"))
                {
                    var parts = line.Substring(9).Split(' ', 2);
                    var enc = parts[1].Split('/');
                    names[int.Parse(parts[0])] = (enc[0], int.Parse(enc[1]), enc.Length > 2 ? int.Parse(enc[2]) : 1);
                }
            }
            foreach (int id in ids)
            {
                if (names.TryGetValue(id, out var n)) sdp.AudioFormats.Add(new AudioFormat(id, n.name, n.rate, n.rate, n.channels));
                else if (id == 0) sdp.AudioFormats.Add(new AudioFormat(0, "PCMU", 8000, 8000));
                else if (id == 8) sdp.AudioFormats.Add(new AudioFormat(8, "PCMA", 8000, 8000));
            }
            return sdp;
        }

        public override string ToString()
        {
            long id = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sb = new StringBuilder();
            sb.Append($"v=0\r\no=- {id} {id} IN IP4 {ConnectionAddress}\r\ns=-\r\nc=IN IP4 {ConnectionAddress}\r\nt=0 0\r\n");
            sb.Append($"m=audio {AudioPort} RTP/AVP {string.Join(" ", AudioFormats.Select(f => f.FormatID))}\r\n");
            foreach (var f in AudioFormats)
                sb.Append($"a=rtpmap:{f.FormatID} {f.FormatName}/{f.RtpClockRate}{(f.ChannelCount > 1 ? "/" + f.ChannelCount : "")}\r\n");
            sb.Append("a=ptime:20\r\na=sendrecv\r\n");
            return sb.ToString();
        }
    }
}
