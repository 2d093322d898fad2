namespace Alsa.Net.Internal
{
    public class AlsaDeviceException : Exception
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        ///  ctor
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="message"></param>
        internal AlsaDeviceException(int errorCode, string message)
            : base(message)
        {
            // The constructor is internal, so only this assembly sets the code.
            ErrorCode = errorCode;
        }
    }
}
