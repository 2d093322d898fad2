/*
 * SIP account details for a device, read from an external API's JSON with System.Text.Json; the
 * lower-camel property names match the JSON keys as they are.
 */
using System.Text.Json.Serialization;

namespace CCVoice.Server.Entitys.ThridApiData
{
    public class DeviceSipInfo
    {
        /// <summary>
        /// Sip服务器域名或IP【应该作为软件填入域】
        /// </summary>
        public string sipRealm { get; set; }
        /// <summary>
        /// IP:Port 或域名:port
        /// </summary>
        public string ipPort { get; set; }
        /// <summary>
        /// 填入账号ID
        /// </summary>
        public string sipPhone { get; set; }
        public string pwd { get; set; }
        public int? localPort { get; set; }
        public int? usedMin { get; set; }
        public int? maxMin { get; set; }
        public int? isRegster { get; set; }
        /// <summary>
        /// AllowReadingFromString accepts both 5 and "5" here; the other int? fields accept only
        /// JSON numbers unless the serializer options say otherwise.
        /// </summary>
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? notReversal { get; set; }
        /// <summary>
        /// statusCode gets the same string-or-number tolerance.
        /// </summary>
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? statusCode { get; set; }
    }
}
