// Stand-in for SIPSorcery's RTP session: one UDP socket from the RTP port range joining an audio source
// and sink to RTP (12-byte header, one packet per encoded sample).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    /// <summary>
    /// This session sends and reads no RTCP, unlike SIPSorcery's RTPSession, which does.
    /// </summary>
    public class RTPAudioSession
    {
        private readonly Socket _socket;
        private readonly MediaEndPoints _media;
        private readonly CancellationTokenSource _closing = new();
        private readonly uint _ssrc = (uint)Random.Shared.Next();
        private ushort _seq = (ushort)Random.Shared.Next(ushort.MaxValue);
        private uint _timestamp = (uint)Random.Shared.Next();
        private bool _marker = true;
        private bool _started;

        public int LocalPort { get; }
        /// <summary>where RTP goes: from the remote SDP, then wherever the far end's RTP comes from</summary>
        internal IPEndPoint RemoteEndPoint { get; private set; }
        public AudioFormat Format { get; private set; }

        /// <summary>Binds the next free port of the range (each port tried at most once).</summary>
        public RTPAudioSession(MediaEndPoints media, PortRange portRange)
        {
            _media = media;
            int tries = (portRange.EndPort - portRange.StartPort) / 2 + 1;
            for (int i = 0; ; i++)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, portRange.GetNextPort()));
                    _socket = socket;
                    break;
                }
                catch (SocketException) when (i + 1 < tries)
                {
                    socket.Dispose();
                }
            }
            LocalPort = ((IPEndPoint)_socket.LocalEndPoint).Port;
        }

        /// <summary>Sets the format on both ends, then starts sending the source's samples and handing received RTP to the sink.</summary>
        public async Task Start(IPEndPoint remote, AudioFormat format)
        {
            RemoteEndPoint = remote;
            Format = format;
            if (_started) return;
            _started = true;
            _media.AudioSink?.SetAudioSinkFormat(format);
            _media.AudioSource?.SetAudioSourceFormat(format);
            if (_media.AudioSource != null) _media.AudioSource.OnAudioSourceEncodedSample += Send;
            _ = ReceiveLoop();
            if (_media.AudioSink != null) await _media.AudioSink.StartAudioSink();
            if (_media.AudioSource != null) await _media.AudioSource.StartAudio();
        }

        private void Send(uint durationRtpUnits, byte[] payload)
        {
            if (_closing.IsCancellationRequested || RemoteEndPoint == null) return;
            var packet = new byte[12 + payload.Length];
            packet[0] = 0x80;
            packet[1] = (byte)((_marker ? 0x80 : 0) | Format.FormatID);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _seq++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            payload.CopyTo(packet, 12);
            _marker = false;
            _timestamp += durationRtpUnits;
            try { _socket.SendTo(packet, RemoteEndPoint); } catch (SocketException) { } catch (ObjectDisposedException) { }
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[2048];
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (!_closing.IsCancellationRequested)
            {
                SocketReceiveFromResult r;
                try { r = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _closing.Token); }
                catch (SocketException) { continue; }
                catch (Exception) { break; }
                int n = r.ReceivedBytes;
                if (n < 12 || buffer[0] >> 6 != 2) continue;
                int offset = 12 + 4 * (buffer[0] & 0x0F);
                if ((buffer[0] & 0x10) != 0 && n >= offset + 4)
                    offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 2));
                int end = (buffer[0] & 0x20) != 0 ? n - buffer[n - 1] : n;
                int payloadType = buffer[1] & 0x7F;
                if (end <= offset || payloadType != Format.FormatID) continue;
                var from = (IPEndPoint)r.RemoteEndPoint;
                if (!from.Equals(RemoteEndPoint)) RemoteEndPoint = from;
                _media.AudioSink?.GotAudioRtp(from, BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(8)),
                    BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4)),
                    payloadType, (buffer[1] & 0x80) != 0, buffer.AsSpan(offset, end - offset).ToArray());
            }
        }

        public void Close()
        {
            if (_closing.IsCancellationRequested) return;
            _closing.Cancel();
            if (_media.AudioSource != null)
            {
                _media.AudioSource.OnAudioSourceEncodedSample -= Send;
                _ = _media.AudioSource.CloseAudio();
            }
            _ = _media.AudioSink?.CloseAudioSink();
            _socket.Dispose();
        }
    }
}
