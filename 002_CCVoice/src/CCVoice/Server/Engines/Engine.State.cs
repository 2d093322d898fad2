using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.Tools;
using CCVoiceComm.Entitys;
using Newtonsoft.Json;

namespace CCVoice.Server.Engines
{
    /// <summary>
    /// The state that Sp_DataReceived works on, and the send side of the module protocol.
    /// </summary>
    public static partial class Engine
    {
        /// <summary>serial port name → device on it</summary>
        public static ConcurrentDictionary<string, CallDevice> PortDIC = new();
        /// <summary>IMEI → device</summary>
        public static ConcurrentDictionary<string, CallDevice> CallDeviceDIC = new();
        /// <summary>IMEI → the port the module last spoke on</summary>
        public static ConcurrentDictionary<string, SerialPort> LastPortDIC = new();
        /// <summary>port name → read failures in a row</summary>
        public static ConcurrentDictionary<string, int> DeviceRetryCount = new();
        /// <summary>port name → when identification was asked for</summary>
        public static ConcurrentDictionary<string, DateTimeOffset> CheckingDeviceDIC = new();
        /// <summary>IMEI → when the module was asked to identify again</summary>
        public static ConcurrentDictionary<string, DateTimeOffset> DeviceIsReCheck = new();
        /// <summary>messages, newest first</summary>
        public static List<SMS> SL = new();
        public static ConcurrentQueue<MsgInBox> MsgInQueen = new();
        public static ConcurrentQueue<MsgOutBox> MsgOutQueen = new();

        /// <summary>
        /// Sends one frame: STX, the JSON of a DeviceData, EOT. The payload is the JSON of data,
        /// AES-encrypted with Global.USBKey and the IMEI (16-byte key), as Sp_DataReceived decrypts it.
        /// </summary>
        public static Task SendData(SerialPort sp, string IMEI, CommandType cmd, object data = null)
        {
            var DD = new DeviceData()
            {
                Cmd = cmd,
                IMEI = IMEI,
                Data = data == null ? null : CommTools.EncryptTools.AESEncrypt(JsonConvert.SerializeObject(data), Global.USBKey, IMEI, 16),
            };
            var bytes = Encoding.UTF8.GetBytes("\u0002" + JsonConvert.SerializeObject(DD) + "\u0004");
            lock (sp)
            {
                sp.Write(bytes, 0, bytes.Length);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks the module on the port to power on, which makes it identify itself again.
        /// </summary>
        public static void SendPoweron(SerialPort sp)
        {
            SendData(sp, PortIMEI(sp), CommandType.PowerOn);
        }

        public static void SendRestartDevice(SerialPort sp)
        {
            SendData(sp, PortIMEI(sp), CommandType.DeviceControl, new ControlData() { DT = DeviceType.Device, CT = ControlType.Restart });
        }

        static string PortIMEI(SerialPort sp)
        {
            return PortDIC.TryGetValue(sp.PortName, out var CD) ? CD.Device?.IMEI : null;
        }
    }
}
