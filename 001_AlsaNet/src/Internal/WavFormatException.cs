namespace Alsa.Net.Internal
{
    /// <summary>
    ///     Wav格式异常
    /// </summary>
    public class WavFormatException : Exception
    {
        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        internal WavFormatException(string message, Exception exception) : base(message.Replace("{0}", exception.Message))
        {
        }
    }
}
