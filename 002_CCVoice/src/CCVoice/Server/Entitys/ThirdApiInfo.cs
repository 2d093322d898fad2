/*
 * Settings for a third-party platform: app key and secret, platform name, a base URL, and separate
 * URLs for calls, authorization, binding, unbinding and customers. Each property only wraps its
 * private field, so the class holds no logic and every value starts as null.
 */
namespace CCVoice.Server.Entitys
{
    public class ThirdApiInfo
    {
        private string appKey;
        public string AppKey { get => appKey; set => appKey = value; }
        private string appSecret;
        public string AppSecret { get => appSecret; set => appSecret = value; }

        private string platform;
        public string Platform { get => platform; set => platform = value; }

        private string baseUrl;
        public string BaseUrl { get => baseUrl; set => baseUrl = value; }
        private string callUrl;
        public string CallUrl { get => callUrl; set => callUrl = value; }
        private string authUrl;
        public string AuthUrl { get => authUrl; set => authUrl = value; }
        private string bindingUrl;
        public string BindingUrl { get => bindingUrl; set => bindingUrl = value; }
        private string unBindingUrl;
        public string UnBindingUrl { get => unBindingUrl; set => unBindingUrl = value; }
        private string customerUrl;
        public string CustomerUrl { get => customerUrl; set => customerUrl = value; }
    }
}
