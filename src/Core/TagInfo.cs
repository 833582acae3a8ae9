namespace MelviRix.Data.Core
{
    /// <summary>
    /// One measured channel as the caller tags it: its names, its decimals and data type, and
    /// the channel information made with it.
    /// </summary>
    public class TagInfo
    {
        public short index;
        public string tagNo = "";
        public string tagComment = "";
        public int decimalPoint;
        /// <summary>
        /// Index into Channel's table of value widths.
        /// </summary>
        public int dataType;
        public int devChNo;
        public short devIndex;
        public ChannelInfo channelInfo = new ChannelInfo();
    }

    public class ChannelInfo
    {
        public int no;
        public int decimalPoint;
        public string unit = "";
        public double min;
        public double max;
        public double rangeMin;
        public double rangeMax;
        public double origMin;
        public double origMax;
        public int[] alarmTypes = new int[4];
        public double[] alarmValues = new double[4];
    }
}
