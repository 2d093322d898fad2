/*
 * Holds live counters and status flags for a view to bind to. Each setter stores the value and
 * then calls OnPropertyChanged with no argument, and the event fires even when the new value
 * equals the old one. Tips is the only property that changes what it stores, because it adds a
 * clock time in front of the text.
 */
using System.ComponentModel;

using CCVoice.Server.Tools;

namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// Dashboard counters for the device list. Each setter raises PropertyChanged, so bound views
    /// see the updates.
    /// </summary>
    public class DeviceTips : INotifyPropertyChanged
    {
        /// <summary>
        /// CallerMemberName makes the compiler pass the calling member's name, so a call from the
        /// Count setter raises the event for "Count" without any string literal.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional call does nothing when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int count;
        private int inserted;
        private int enabled;
        private int calling;
        private int idle;
        private int notOk;
        private int threadCount;
        private int cloudStatus;
        private bool wsStatus = false;
        private string tips;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 总数量
        /// </summary>
        public int Count { get => count; set { count = value; OnPropertyChanged(); } }

        public int Inserted { get => inserted; set { inserted = value; OnPropertyChanged(); } }
        /// <summary>
        /// 可用数量
        /// </summary>
        public int Enabled { get => enabled; set { enabled = value; OnPropertyChanged(); } }

        /// <summary>
        /// 拨打中
        /// </summary>
        public int Calling { get => calling; set { calling = value; OnPropertyChanged(); } }

        /// <summary>
        /// 空闲中
        /// </summary>
        public int Idle { get => idle; set { idle = value; OnPropertyChanged(); } }

        public int NotOK { get => notOk; set { notOk = value; OnPropertyChanged(); } }
        /// <summary>
        /// 当前正在运行的驱动线程数
        /// </summary>
        public int ThreadCount { get => threadCount; set { threadCount = value; OnPropertyChanged(); } }
        public int CloudStatus { get => cloudStatus; set { cloudStatus = value; OnPropertyChanged(); } }
        public bool WsStatus { get => wsStatus; set { wsStatus = value; OnPropertyChanged(); } }
        public string Tips
        {
            get => tips;
            // Adds Global.DateTimeZoneOffset seconds to the current UTC time and formats it as
            // HH:mm:ss. With an offset of 28800 at 01:00:00 UTC, setting "ready" stores
            // "09:00:00->ready", and the getter returns that stamped text.
            set { tips = $"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):HH:mm:ss}->{value}"; OnPropertyChanged(); }
        }
    }
}
