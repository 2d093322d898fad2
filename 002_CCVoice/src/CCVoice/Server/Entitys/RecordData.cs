/*
 * Pairs a call record with its recording held as a byte list.
 */
using System.Collections.Generic;

namespace CCVoice.Server.Entitys
{
    public class RecordData
    {
        public CDR Cdr { get; set; }
        public List<byte> Record { get; set; }
    }
}
