/*
 * Flat set of strings describing the host and software, including hardware identifiers, with the
 * time held as text rather than a date type.
 */
namespace CCVoice.Server.Entitys
{
    public class RealSystemOption
    {
        public string SystemType { get; set; }
        public string SoftName { get; set; }
        public string Version { get; set; }

        public string IP { get; set; }
        public string CpuID { get; set; }

        public string UUID { get; set; }
        public string Guid { get; set; }
        public string DiskID { get; set; }

        public string Time { get; set; }
    }
}
