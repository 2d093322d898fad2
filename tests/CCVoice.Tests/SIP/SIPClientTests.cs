/*
 * Drives a SIPClient built by Core.UpdateAccount against a SipPeer that plays the SIP server over
 * loopback UDP. The tests cover REGISTER digest challenges, refreshes timed by the server's
 * granted expiry, an incoming call from ringing to BYE, a CANCEL before the answer, and an
 * outgoing call retried with proxy credentials. Each test binds its own SIP ports. Client records
 * every device it makes, so Dispose can remove the account, shut down the transport filed in
 * Core.STDIC under the device's current port, and drop the port's entry in Core.PortDeviceDIC.
 * Call media runs through AlsaAudioEndPoint on the AlsaStub card, whose capture and playback files
 * the call tests write and read.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Alsa.Net.Entitys;
using CCVoice.Server.Entitys;
using CCVoice.Server.SIP;
using CCVoice.Tests.Alsa;
using CCVoiceComm.Enums;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CCVoice.Tests.SIP
{
    /// <summary>
    /// The SIP side as Core builds it (SIPTransportManager, SIPClient, AlsaAudioEndPoint on the stand-in card),
    /// with the test playing the SIP server over UDP on 127.0.0.1 (ports 25060-25099, RTP 25100-25199).
    /// </summary>
    [Collection("AlsaStub")]
    public class SIPClientTests : IDisposable
    {
        const string Account = "8001";
        /// <summary>
        /// Core takes call RTP ports from this range; the incoming-call test reads the one it chose
        /// from the 200 OK's SDP.
        /// </summary>
        readonly Core core = new Core { RtpPortRange = new PortRange(25100, 25199) };
        readonly List<CallDevice> devices = new();
        readonly List<SipPeer> peers = new();

        /// <summary>
        /// Peers are kept so that Dispose closes their sockets even when a test fails partway
        /// through.
        /// </summary>
        SipPeer Peer(int port)
        {
            var peer = new SipPeer(port);
            peers.Add(peer);
            return peer;
        }

        /// <summary>
        /// LocalPort is the client's SIP port, and the server is serverIp:serverPort. The port is
        /// appended to the IMEI, so each device differs. With register true the client sends a
        /// REGISTER, which the test must answer.
        /// </summary>
        SIPClient Client(int localPort, int serverPort, bool register, string serverIp = "127.0.0.1")
        {
            var cd = new CallDevice
            {
                Device = new CCVoiceDevice
                {
                    IMEI = "86000000000" + localPort,
                    SipAccount = Account,
                    SipPass = "secret",
                    ServerHost = $"{serverIp}:{serverPort}",
                    IsRegster = register,
                    LocalPort = localPort,
                },
            };
            devices.Add(cd);
            // Passing false with 60 makes the first REGISTER ask Expires: 60. The expiry test
            // passes true, and then the Expires header is left out.
            cd.SC = core.UpdateAccount(cd, false, 60);
            cd.SC.AlsaDevice = new AlsaDeviceInfo { CardName = "Stub", AlsaDeviceName = AlsaStub.Pcm, AlsaMixerName = AlsaStub.Mixer, UsbID = "sip-test" };
            return cd.SC;
        }

        public void Dispose()
        {
            foreach (var cd in devices)
            {
                core.RemoveAccount(cd.SC);
                // LocalPort is read as it stands now, and a port clash may have moved it (see the
                // taken-port test).
                if (Core.STDIC.TryRemove(cd.Device.LocalPort, out var manager)) manager.Shutdown();
                Core.PortDeviceDIC.TryRemove(cd.Device.LocalPort, out _);
            }
            foreach (var p in peers) p.Dispose();
        }

        [Fact]
        public void TransportRefusesOptionsWith405AndAnInviteNoAccountTakesWith404()
        {
            var peer = Peer(25060);
            Client(25061, 25060, register: false);

            peer.Send(peer.Request("OPTIONS", Account, Account, "opt-1", 1, null, 25061), 25061);
            Assert.Equal("405", peer.Receive("SIP/2.0").Split(' ')[1]);

            // No account is called 9999, so this INVITE has nowhere to go; the 404 must still
            // carry a To tag, as a final response does.
            peer.Send(peer.Request("INVITE", "9999", "13800138000", "inv-1", 1, null, 25061, SipPeer.Sdp(25070, "0")), 25061);
            // This matches any 4xx, so the assertion below shows which status actually came.
            var resp = peer.Receive("SIP/2.0 4");
            Assert.StartsWith("SIP/2.0 404", resp);
            Assert.Contains("tag=", SipPeer.Header(resp, "To"));
        }

        [Fact]
        public void ATakenSipPortMovesTheDeviceToThePortTheTransportGot()
        {
            using var taken = new UdpClient(new IPEndPoint(IPAddress.Any, 25077));
            Client(25077, 25078, register: false);
            var cd = devices.Single();

            // Holding 25077 on the test's own socket forces the transport onto another port, and
            // the device's LocalPort follows it.
            Assert.NotEqual(25077, cd.Device.LocalPort);
            // filed under the port it got, where the check pass looks it up with the port's devices
            Assert.Equal(cd.Device.LocalPort, Core.STDIC[cd.Device.LocalPort].Port);
            Assert.Contains(cd, Core.PortDeviceDIC[cd.Device.LocalPort]);
        }

        [Fact]
        public void AnUpdateToAnotherAccountStopsTheDevicesOldClient()
        {
            var peer = Peer(25079);
            var old = Client(25080, 25079, register: true);
            // This REGISTER gets 200 straight away, with no challenge, so the old client is
            // registered before the switch.
            peer.Send(SipPeer.Reply(peer.Receive("REGISTER"), "200 OK", "Contact: <sip:8001@127.0.0.1:25080>;expires=60\r\n"), 25080);
            Assert.True(SpinWait.SpinUntil(() => old.Account.IsRegistered, 5000));

            var cd = devices.Single();
            cd.Device.SipAccount = "8002";
            // Updating the same device with a new account must unregister the old client rather
            // than leave it running beside the new one.
            cd.SC = core.UpdateAccount(cd, false, 60);

            Assert.Equal("8002", cd.SC.UserName);
            Assert.False(old.Account.IsRegistered);
        }

        [Fact]
        public void InviteFromAnotherAddressThanTheAccountsServerIs404()
        {
            // the account's server is 127.0.0.2; the INVITE comes from 127.0.0.1
            var peer = Peer(25062);
            var sc = Client(25063, 25062, register: false, serverIp: "127.0.0.2");
            bool incoming = false;
            sc.OnIncomingCall += (c, r) => incoming = true;

            peer.Send(peer.Request("INVITE", Account, "13800138000", "inv-2", 1, null, 25063, SipPeer.Sdp(25070, "0")), 25063);

            Assert.StartsWith("SIP/2.0 404", peer.Receive("SIP/2.0 4"));
            // The INVITE is rejected before OnIncomingCall fires, and the call status stays NULL.
            Assert.False(incoming);
            Assert.Equal(SipCallStatus.NULL, sc.LastCallStatus);
        }

        [Fact]
        public void AccountRegistersAnsweringTheChallengeWithTheDigest()
        {
            var peer = Peer(25064);
            var sc = Client(25065, 25064, register: true);

            var first = peer.Receive("REGISTER");
            Assert.Equal("60", SipPeer.Header(first, "Expires"));
            // The first REGISTER has no credentials; Header returns an empty string for an absent
            // header.
            Assert.Equal("", SipPeer.Header(first, "Authorization"));
            // The challenge carries qop=auth, so the answer must include nc and cnonce, and must
            // echo the opaque value.
            peer.Send(SipPeer.Reply(first, "401 Unauthorized",
                "WWW-Authenticate: Digest realm=\"ccvoice\", nonce=\"5f1a9c\", opaque=\"op1\", qop=\"auth\", algorithm=MD5\r\n"), 25065);

            var second = peer.Receive("REGISTER");
            var auth = SipPeer.Header(second, "Authorization");
            string P(string name) => SipPeer.Param(auth, name);
            Assert.Equal(Account, P("username"));
            Assert.Equal("op1", P("opaque"));
            Assert.Equal("auth", P("qop"));
            // This recomputes the digest from the client's own uri, nc and cnonce: HA1 =
            // MD5(user:realm:password), HA2 = MD5(REGISTER:uri), and response =
            // MD5(HA1:nonce:nc:cnonce:auth:HA2).
            var ha1 = SipPeer.Md5($"{Account}:ccvoice:secret");
            var ha2 = SipPeer.Md5($"REGISTER:{P("uri")}");
            Assert.Equal(SipPeer.Md5($"{ha1}:5f1a9c:{P("nc")}:{P("cnonce")}:auth:{ha2}"), P("response"));
            // The retry keeps the Call-ID and moves CSeq from 1 to 2.
            Assert.Equal(SipPeer.Header(first, "Call-ID"), SipPeer.Header(second, "Call-ID"));
            Assert.Equal("2 REGISTER", SipPeer.Header(second, "CSeq"));

            peer.Send(SipPeer.Reply(second, "200 OK", "Contact: <sip:8001@127.0.0.1:25065>;expires=60\r\n"), 25065);
            Assert.True(SpinWait.SpinUntil(() => sc.Account.IsRegistered, 5000));
        }

        [Fact]
        public void WithServerExpiryTheAccountAsksNoExpiresAndRefreshesBeforeTheGrantedOneRunsOut()
        {
            var peer = Peer(25075);
            var cd = new CallDevice { Device = new CCVoiceDevice { IMEI = "860000000025076", SipAccount = Account, SipPass = "secret", ServerHost = "127.0.0.1:25075", IsRegster = true, LocalPort = 25076 } };
            devices.Add(cd);
            cd.SC = core.UpdateAccount(cd, true, 60);

            var first = peer.Receive("REGISTER");
            // With no Expires header the server chooses the expiry; it grants 2 seconds in the
            // Contact.
            Assert.Equal("", SipPeer.Header(first, "Expires"));
            var granted = DateTime.UtcNow;
            peer.Send(SipPeer.Reply(first, "200 OK", "Contact: <sip:8001@127.0.0.1:25076>;expires=2\r\n"), 25076);
            Assert.True(SpinWait.SpinUntil(() => cd.SC.Account.IsRegistered, 5000));

            var refresh = peer.Receive("REGISTER");
            // The refresh arrives less than 2 s after the grant, so it is sent before the
            // registration lapses; its CSeq follows the first REGISTER.
            Assert.True(DateTime.UtcNow - granted < TimeSpan.FromSeconds(2));
            Assert.Equal("2 REGISTER", SipPeer.Header(refresh, "CSeq"));
        }

        [Fact]
        public async Task IncomingCallRingsAnswersPlaysTheCallersRtpAndEndsOnBye()
        {
            var peer = Peer(25066);
            var sc = Client(25067, 25066, register: false);
            using var rtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 25068));
            // The capture file gets 100 runs of 320 zero bytes to read from. The playback file is
            // deleted so that its length counts only this call.
            File.WriteAllBytes(AlsaStub.CaptureFile, new byte[320 * 100]);
            File.Delete(AlsaStub.PlaybackFile);
            // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
            // raises the SIP event and completes the task.
            var incoming = new TaskCompletionSource<SIPRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            var hungUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            sc.OnIncomingCall += (c, r) => incoming.TrySetResult(r);
            sc.OnRemoteHangup += c => hungUp.TrySetResult(true);

            // the caller offers PCMA first; mode 0 keeps our order, so PCMU
            peer.Send(peer.Request("INVITE", Account, "13800138000", "call-1", 10, null, 25067, SipPeer.Sdp(25068, "8 0 101")), 25067);
            // The client's first answer to the INVITE is 100 Trying.
            peer.Receive("SIP/2.0 100");
            var invite = await incoming.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("13800138000", invite.URI.User);
            Assert.Equal(SipCallStatus.INCOMING, sc.LastCallStatus);
            Assert.Equal(DirectionType.Incoming, sc.DT);

            // Accept(true) must bring 180 Ringing, Accept(false) a 183 with SDP, and Answer a 200
            // OK whose SDP keeps only PCMU.
            await sc.Accept(true, 0);
            peer.Receive("SIP/2.0 180");
            await sc.Accept(false, 0);
            Assert.Contains("m=audio ", peer.Receive("SIP/2.0 183"));
            Assert.True(await sc.Answer(0));
            var ok = peer.Receive("SIP/2.0 200");
            Assert.Equal("PCMU", sc.MediaCodec);
            Assert.Contains("a=rtpmap:0 PCMU/8000", ok);
            // The client's RTP port is read from the answer's m-line, which must list payload 0
            // alone.
            var rtpPort = int.Parse(Regex.Match(ok, @"m=audio (\d+) RTP/AVP 0\r\n").Groups[1].Value);
            var toTag = SipPeer.Param(SipPeer.Header(ok, "To"), "tag");
            // The ACK carries the To tag taken from the 200 OK, which places it in the dialog.
            peer.Send(peer.Request("ACK", Account, "13800138000", "call-1", 10, toTag, 25067), 25067);

            // 10 packets of 20 ms PCMU tone: the card plays their decoded samples,
            var encoder = new AudioEncoder();
            // The encoder's first supported format is PCMU, matching the codec just negotiated.
            var pcmu = encoder.SupportedFormats[0];
            // 1600 samples fill ten 160-byte PCMU packets; a period of 20 samples at 8000
            // samples/s gives a 400 Hz tone, with amplitude 8000.
            var samples = Enumerable.Range(0, 1600).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI / 20))).ToArray();
            var payload = encoder.EncodeAudio(samples, pcmu);
            // then 40 of silence, which push the tone through the card's period buffering
            for (int p = 0; p < 50; p++)
            {
                var packet = new byte[12 + 160];
                // 0x80 is the RTP version-2 header byte with no padding, extension or CSRCs. Byte
                // 1 stays 0, which is payload type 0 (PCMU), and byte 3 is the low byte of the
                // sequence number, 0 to 49.
                packet[0] = 0x80;
                packet[3] = (byte)p;
                if (p < 10) Array.Copy(payload, p * 160, packet, 12, 160);
                else Array.Fill(packet, (byte)0xFF, 12, 160);
                rtp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, rtpPort));
            }
            // The expected playback is the tone decoded back to 16-bit samples, in BitConverter's
            // byte order.
            var expected = encoder.DecodeAudio(payload, pcmu).SelectMany(BitConverter.GetBytes).ToArray();
            Assert.True(SpinWait.SpinUntil(() => new FileInfo(AlsaStub.PlaybackFile).Length >= expected.Length, 5000));
            // Only the tone's length is compared, because the silence may already have been played
            // after it.
            Assert.Equal(expected, File.ReadAllBytes(AlsaStub.PlaybackFile).Take(expected.Length));

            peer.Send(peer.Request("BYE", Account, "13800138000", "call-1", 11, toTag, 25067), 25067);
            // Filtering on the CSeq method keeps this from matching a 200 that belongs to another
            // transaction.
            peer.Receive("SIP/2.0 200", "BYE");
            Assert.True(await hungUp.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(SipCallStatus.DISCONNECTED, sc.LastCallStatus);
            Assert.Null(sc.MediaEndPoint);
            // The recording stream is keyed by the Call-ID; finding and removing it here checks
            // that it was made and leaves the static dictionary empty for later tests.
            Assert.True(SpinWait.SpinUntil(() => AlsaAudioEndPoint.RecordStreamDIC.TryRemove("call-1", out _), 10000));
        }
    

        [Fact]
        public async Task FarEndCancelBeforeTheAnswerGets200And487AndEndsTheCall()
        {
            var peer = Peer(25069);
            var sc = Client(25070, 25069, register: false);
            var hungUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            sc.OnRemoteHangup += c => hungUp.TrySetResult(true);

            var invite = peer.Request("INVITE", Account, "13800138000", "call-2", 1, null, 25070, SipPeer.Sdp(25071, "0"));
            peer.Send(invite, 25070);
            peer.Receive("SIP/2.0 100");
            await sc.Accept(true, 0);
            peer.Receive("SIP/2.0 180");

            // CANCEL: the INVITE's Via (same branch), method CANCEL, no body
            var cancel = Regex.Replace(invite.Substring(0, invite.IndexOf("Content-Type")), "^INVITE", "CANCEL")
                .Replace("CSeq: 1 INVITE", "CSeq: 1 CANCEL") + "Content-Length: 0\r\n\r\n";
            // Cutting at Content-Type drops the SDP and its headers. The Via line is kept
            // untouched, so the client can match the CANCEL to the pending INVITE.
            peer.Send(cancel, 25070);
            peer.Receive("SIP/2.0 200", "CANCEL");
            // The CANCEL gets its own 200, and the pending INVITE ends with 487; the CSeq filter
            // tells the two responses apart.
            peer.Receive("SIP/2.0 487", "INVITE");
            Assert.True(await hungUp.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(SipCallStatus.DISCONNECTED, sc.LastCallStatus);
            // Once cancelled, the call can no longer be answered.
            Assert.False(await sc.Answer(0));
        }

        [Fact]
        public async Task OutgoingCallRetriesWithProxyDigestIsAnsweredAndHangupSendsBye()
        {
            var peer = Peer(25072);
            var sc = Client(25073, 25072, register: true);
            File.WriteAllBytes(AlsaStub.CaptureFile, new byte[320 * 100]);

            // The From carries the second number and the request URI the first; the returned task
            // is awaited only after the 200 OK.
            var call = sc.Call("13900139000", "13700137000");
            var first = peer.Receive("INVITE");
            Assert.Contains("<sip:13700137000@127.0.0.1:25072>", SipPeer.Header(first, "From"));
            Assert.StartsWith("INVITE sip:13900139000@127.0.0.1:25072 ", first);
            Assert.Equal(SipCallStatus.CALLING, sc.LastCallStatus);
            Assert.Equal(DirectionType.Outgoing, sc.DT);
            // This challenge has a nonce but no qop, so the retry's response is
            // MD5(HA1:nonce:HA2).
            peer.Send(SipPeer.Reply(first, "407 Proxy Authentication Required", "Proxy-Authenticate: Digest realm=\"ccvoice\", nonce=\"77aa\"\r\n"), 25073);
            // The client must acknowledge the 407 itself, since it is a final non-2xx response to
            // its INVITE.
            peer.Receive("ACK");

            var second = peer.Receive("INVITE");
            var auth = SipPeer.Header(second, "Proxy-Authorization");
            var ha1 = SipPeer.Md5($"{Account}:ccvoice:secret");
            Assert.Equal(SipPeer.Md5($"{ha1}:77aa:{SipPeer.Md5("INVITE:" + SipPeer.Param(auth, "uri"))}"), SipPeer.Param(auth, "response"));
            Assert.Equal("2 INVITE", SipPeer.Header(second, "CSeq"));
            Assert.Equal(SipPeer.Header(first, "Call-ID"), SipPeer.Header(second, "Call-ID"));

            peer.Send(SipPeer.Reply(second, "180 Ringing"), 25073);
            // The 200 offers PCMA only and names a Contact, so the ACK must be sent to sip:pbx
            // rather than the number dialled.
            peer.Send(SipPeer.Reply(second, "200 OK", "Contact: <sip:pbx@127.0.0.1:25072>\r\nContent-Type: application/sdp\r\n", SipPeer.Sdp(25074, "8")), 25073);
            Assert.StartsWith("ACK sip:pbx@127.0.0.1:25072 ", peer.Receive("ACK"));
            Assert.True(await call.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(SipCallStatus.CONFIRMED, sc.LastCallStatus);
            Assert.Equal("PCMA", sc.MediaCodec);

            sc.Hangup(SIPResponseStatusCodesEnum.Decline);
            var bye = peer.Receive("BYE");
            // The BYE carries the tag=srv that Reply added to the To. Its CSeq, 3, follows the two
            // INVITEs.
            Assert.Equal("tag=srv", SipPeer.Header(bye, "To").Split(';')[1]);
            Assert.Equal("3 BYE", SipPeer.Header(bye, "CSeq"));
            peer.Send(SipPeer.Reply(bye, "200 OK"), 25073);
            // The status is already DISCONNECTED once the BYE's 200 has been sent back.
            Assert.Equal(SipCallStatus.DISCONNECTED, sc.LastCallStatus);
        }
    }
}
