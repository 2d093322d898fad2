// Stand-in for SIPSorcery's PortRange: hands out even RTP ports from a range in turn.
namespace SIPSorcery.Sys
{
    public class PortRange
    {
        private readonly object _lock = new();
        private int _next;

        public int StartPort { get; private set; }
        public int EndPort { get; private set; }

        public PortRange(int startPort, int endPort) => ResetPort(startPort, endPort);

        public void ResetPort(int startPort, int endPort)
        {
            lock (_lock)
            {
                StartPort = startPort;
                EndPort = endPort;
                _next = startPort + startPort % 2;
            }
        }

        /// <summary>The next even port of the range (RTCP would take the odd one above), wrapping at the end.</summary>
        public int GetNextPort()
        {
            lock (_lock)
            {
                if (_next + 1 > EndPort) _next = StartPort + StartPort % 2;
                int port = _next;
                _next += 2;
                return port;
            }
        }
    }
}
