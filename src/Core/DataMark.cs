using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A text mark set at a data number.
    /// </summary>
    public class DataMark
    {
        public long dataNo;
        public DateTime dataTime;
        public long groupMask;
        public string label = "";
        public DateTime time;
    }
}
