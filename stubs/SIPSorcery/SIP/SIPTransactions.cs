// Stand-in for SIPSorcery's SIP transactions: non-INVITE client, INVITE client and INVITE server
// (UDP retransmission with T1 doubling up to T2, 64*T1 timeout, ACK and CANCEL handling).
namespace SIPSorcery.SIP
{
    public abstract class SIPTransaction
    {
        public SIPRequest TransactionRequest { get; }
        protected readonly SIPTransport Transport;
        protected readonly SIPEndPoint Destination;
        private readonly string _key;

        protected SIPTransaction(SIPTransport transport, SIPRequest request, SIPEndPoint destination)
        {
            Transport = transport;
            TransactionRequest = request;
            Destination = destination;
            _key = KeyOf(request.Header.Vias[0].Branch, request.Method);
            transport.Transactions[_key] = this;
        }

        internal static string KeyOf(string branch, SIPMethodsEnum method) => $"{branch} {method}";

        internal virtual void GotResponse(SIPResponse resp) { }
        internal virtual void GotRequest(SIPRequest req) { }

        /// <summary>Keeps absorbing retransmissions for 64*T1, then forgets the transaction.</summary>
        protected void Finish() =>
            _ = Task.Delay(64 * SIPConstants.T1, Transport.Closing.Token).ContinueWith(_ => Transport.Transactions.TryRemove(_key, out SIPTransaction __));

        /// <summary>Sends send() now and, over UDP, again at T1, 2*T1, ... (at most maxInterval apart) until done() or 64*T1 pass.
        /// True when done() ended it.</summary>
        protected async Task<bool> SendUntil(Func<Task> send, Func<bool> done, int maxInterval, bool udp)
        {
            await send();
            int interval = SIPConstants.T1, waited = 0;
            while (waited < 64 * SIPConstants.T1 && !Transport.Closing.IsCancellationRequested)
            {
                int step = 0;
                while (step < interval && !done())
                {
                    await Task.Delay(20);
                    step += 20;
                }
                if (done()) return true;
                waited += interval;
                if (udp && waited < 64 * SIPConstants.T1) await send();
                interval = Math.Min(interval * 2, maxInterval);
            }
            return done();
        }
    }

    /// <summary>REGISTER, BYE, CANCEL...: SendAsync gives the final response, or null after 64*T1 without one.</summary>
    public class SIPNonInviteTransaction : SIPTransaction
    {
        private readonly TaskCompletionSource<SIPResponse> _final = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public SIPNonInviteTransaction(SIPTransport transport, SIPRequest request, SIPEndPoint destination)
            : base(transport, request, destination) { }

        internal override void GotResponse(SIPResponse resp)
        {
            if (resp.StatusCode >= 200) _final.TrySetResult(resp);
        }

        public async Task<SIPResponse> SendAsync()
        {
            await SendUntil(() => Transport.SendRequestAsync(Destination, TransactionRequest), () => _final.Task.IsCompleted,
                SIPConstants.T2, Destination.Protocol == SIPProtocolsEnum.udp);
            _final.TrySetResult(null);
            Finish();
            return await _final.Task;
        }
    }

    /// <summary>Outgoing INVITE: provisional responses raise ProvisionalResponse; SendAsync gives the final response
    /// (null on timeout) after ACKing it: non-2xx in the transaction, 2xx with a new branch to the response's Contact.</summary>
    public class UACInviteTransaction : SIPTransaction
    {
        private readonly TaskCompletionSource<SIPResponse> _final = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private SIPRequest _ack;
        private bool _gotResponse;

        public event Action<SIPResponse> ProvisionalResponse;

        public UACInviteTransaction(SIPTransport transport, SIPRequest invite, SIPEndPoint destination)
            : base(transport, invite, destination) { }

        internal override void GotResponse(SIPResponse resp)
        {
            _gotResponse = true;
            if (resp.StatusCode < 200)
            {
                if (!_final.Task.IsCompleted) ProvisionalResponse?.Invoke(resp);
                return;
            }
            _ack ??= GetAck(resp);
            _ = Transport.SendRequestAsync(Destination, _ack);
            _final.TrySetResult(resp);
        }

        private SIPRequest GetAck(SIPResponse resp)
        {
            var inv = TransactionRequest;
            bool ok = resp.StatusCode < 300;
            var ack = new SIPRequest(SIPMethodsEnum.ACK, ok && resp.Header.Contact.Count > 0 ? resp.Header.Contact[0].ContactURI : inv.URI);
            var via = SIPViaHeader.Parse(inv.Header.Vias[0].ToString());
            if (ok) via.Branch = SIPConstants.NewBranch();
            ack.Header.Vias.Add(via);
            ack.Header.From = inv.Header.From;
            ack.Header.To = resp.Header.To;
            ack.Header.CallId = inv.Header.CallId;
            ack.Header.CSeq = inv.Header.CSeq;
            ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
            ack.Header.MaxForwards = 70;
            ack.Header.AuthenticationHeader = ok ? null : inv.Header.AuthenticationHeader;
            return ack;
        }

        public async Task<SIPResponse> SendAsync()
        {
            bool udp = Destination.Protocol == SIPProtocolsEnum.udp;
            if (!await SendUntil(() => Transport.SendRequestAsync(Destination, TransactionRequest), () => _gotResponse || _final.Task.IsCompleted, SIPConstants.T2 * 16, udp))
                _final.TrySetResult(null);
            var result = await _final.Task;
            Finish();
            return result;
        }

        /// <summary>CANCELs the INVITE; when no final response follows within 64*T1, SendAsync gives null.</summary>
        public async Task Cancel()
        {
            if (_final.Task.IsCompleted) return;
            var inv = TransactionRequest;
            var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, inv.URI);
            cancel.Header.Vias.Add(inv.Header.Vias[0]);
            cancel.Header.From = inv.Header.From;
            cancel.Header.To = inv.Header.To;
            cancel.Header.CallId = inv.Header.CallId;
            cancel.Header.CSeq = inv.Header.CSeq;
            cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
            cancel.Header.MaxForwards = 70;
            await new SIPNonInviteTransaction(Transport, cancel, Destination).SendAsync();
            await Task.WhenAny(_final.Task, Task.Delay(64 * SIPConstants.T1));
            _final.TrySetResult(null);
        }
    }

    /// <summary>Incoming INVITE: provisional and final responses, the final one repeated over UDP until the ACK;
    /// a CANCEL before the final response is answered 200 and the INVITE 487.</summary>
    public class UASInviteTransaction : SIPTransaction
    {
        private SIPResponse _last;
        private bool _acked;

        /// <summary>the far end CANCELled; 200 and 487 are already sent</summary>
        public event Action<SIPRequest> Cancelled;

        /// <summary>
        /// outboundProxy is ignored in this stub, and responses go back to
        /// request.RemoteSIPEndPoint. SIPSorcery instead keeps it as the transaction's outbound
        /// proxy.
        /// </summary>
        public UASInviteTransaction(SIPTransport transport, SIPRequest request, SIPEndPoint outboundProxy)
            : base(transport, request, request.RemoteSIPEndPoint) { }

        public bool FinalResponseSent => _last != null && _last.StatusCode >= 200;

        public void SendProvisionalResponse(SIPResponse resp)
        {
            if (FinalResponseSent) return;
            _last = resp;
            _ = Transport.SendResponseAsync(resp);
        }

        public void SendFinalResponse(SIPResponse resp)
        {
            if (FinalResponseSent) return;
            _last = resp;
            _ = SendUntil(() => Transport.SendResponseAsync(resp), () => _acked, SIPConstants.T2,
                resp.RemoteSIPEndPoint?.Protocol != SIPProtocolsEnum.tcp).ContinueWith(_ => Finish());
        }

        internal override void GotRequest(SIPRequest req)
        {
            switch (req.Method)
            {
                case SIPMethodsEnum.ACK:
                    if (FinalResponseSent) _acked = true;
                    break;
                case SIPMethodsEnum.CANCEL:
                    _ = Transport.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    if (FinalResponseSent) return;
                    SendFinalResponse(SIPResponse.GetResponse(TransactionRequest, SIPResponseStatusCodesEnum.RequestTerminated, null));
                    Cancelled?.Invoke(req);
                    break;
                case SIPMethodsEnum.INVITE:
                    if (_last != null) _ = Transport.SendResponseAsync(_last);
                    break;
            }
        }
    }
}
