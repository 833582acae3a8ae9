using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Keeps the newest maxDataNum scans in memory, numbered from originNo, and the marks. A scan
    /// is the channels' slots back to back in tag order.
    /// </summary>
    public class MemDataProvider
    {
        protected List<TagInfo> tags;
        protected List<DataMark> marks;
        protected List<IChannel> channels;
        protected int maxDataNum;
        protected bool dataStatusExist;

        private long originNo;
        private DateTime originTime;
        private double interval;
        /// <summary>
        /// The buffered scans, the first one numbered startNo; null stands for a number skipped by
        /// AppendData.
        /// </summary>
        private List<byte[]> scans = new List<byte[]>();
        private long startNo;

        public MemDataProvider()
        {
        }

        public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum, bool dataStatusExist = true, bool fastMode = false)
        {
            marks = new List<DataMark>();
            CreateChannels(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode);
        }

        public int TagNum
        {
            get { return tags.Count; }
        }

        public long OriginNo
        {
            get { return originNo; }
        }

        public DateTime OriginTime
        {
            get { return originTime; }
        }

        /// <summary>
        /// Seconds between two scans.
        /// </summary>
        public double Interval
        {
            get { return interval; }
        }

        public long NextNo
        {
            get { return startNo + scans.Count; }
        }

        public List<DataMark> Marks
        {
            get { return marks; }
        }

        /// <summary>
        /// Empties the buffer at originNo and makes one channel per tag, in tag order. The marks
        /// stay. fastMode is taken for the callers' sake; the buffer works one way only.
        /// </summary>
        public void CreateChannels(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum, bool dataStatusExist, bool fastMode)
        {
            this.tags = tags;
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.maxDataNum = maxDataNum;
            this.dataStatusExist = dataStatusExist;
            channels = tags.Select(tag => (IChannel)new Channel(tag, dataStatusExist)).ToList();
            scans.Clear();
            startNo = originNo;
        }

        public IChannel GetChannel(int i)
        {
            return i >= 0 && i < channels.Count ? channels[i] : null;
        }

        public int GetScanSize()
        {
            return channels.Sum(channel => channel.GetScanSize());
        }

        /// <summary>
        /// An empty buffer gives (originNo, originNo - 1).
        /// </summary>
        public void GetDataRange(out long startNo, out long endNo)
        {
            startNo = this.startNo;
            endNo = NextNo - 1;
        }

        /// <summary>
        /// Stores bytes.Length / GetScanSize() scans as numbers no, no + 1, ... Numbers skipped
        /// between the buffer's end and no read back as lack scans. The oldest scans beyond
        /// maxDataNum are dropped.
        /// </summary>
        public void AppendData(long no, byte[] bytes)
        {
            int scanSize = GetScanSize();
            for (int k = 0; k < bytes.Length / scanSize; k++)
            {
                byte[] scan = new byte[scanSize];
                Array.Copy(bytes, k * scanSize, scan, 0, scanSize);
                int index = (int)(no + k - startNo);
                while (scans.Count <= index)
                {
                    scans.Add(null);
                }
                scans[index] = scan;
            }
            if (scans.Count > maxDataNum)
            {
                int dropNum = scans.Count - maxDataNum;
                scans.RemoveRange(0, dropNum);
                startNo += dropNum;
            }
        }

        public void AppendMark(DataMark mark)
        {
            marks.Add(mark);
        }

        /// <summary>
        /// The scan stored at no, or a lack scan when the buffer does not hold it: each channel's
        /// slot starts with StatusCode.DATA_LACK when statuses exist, the rest is zeros.
        /// </summary>
        public byte[] GetScanData(long no)
        {
            byte[] scan = no >= startNo && no < NextNo ? scans[(int)(no - startNo)] : null;
            if (scan == null)
            {
                scan = new byte[GetScanSize()];
                int pos = 0;
                foreach (IChannel channel in channels)
                {
                    if (dataStatusExist)
                    {
                        BitConverter.TryWriteBytes(new Span<byte>(scan, pos, sizeof(int)), (int)StatusCode.DATA_LACK);
                    }
                    pos += channel.GetScanSize();
                }
            }
            return scan;
        }
    }
}
