/*
 * Plain holder pairing a file path with a start-info string.
 */
namespace CCVoice.Server.Entitys
{
    public class DebugInfo
    {
        public string FilePath { get; set; }
        public string StartInfo { get; set; }
    }
}
