using System;

namespace MelviRix.Data.Core
{
    public enum StatusCode
    {
        DATA_LACK = 1,
    }

    public interface IChannel
    {
        bool DataStatusExist { get; }
        int GetDataType();
        TagInfo GetTagInfo();
        int GetDeciPos();
        string GetUnit();
        int GetScanSize();
    }

    /// <summary>
    /// One tag's slot in a scan: its 4-byte status when statuses exist, then its value, whose
    /// width follows the tag's data type.
    /// </summary>
    public class Channel : IChannel
    {
        /// <summary>
        /// Value width in bytes by data type: 0 Int32, 1 Single, 2 Double.
        /// </summary>
        private static readonly int[] ValueSizes = { 4, 4, 8 };

        private readonly TagInfo tag;

        public Channel(TagInfo tag, bool dataStatusExist)
        {
            this.tag = tag;
            DataStatusExist = dataStatusExist;
        }

        public bool DataStatusExist { get; }

        public int GetDataType()
        {
            return tag.dataType;
        }

        public TagInfo GetTagInfo()
        {
            return tag;
        }

        public int GetDeciPos()
        {
            return tag.decimalPoint;
        }

        public string GetUnit()
        {
            return tag.channelInfo.unit;
        }

        public int GetScanSize()
        {
            return (DataStatusExist ? sizeof(int) : 0) + ValueSizes[tag.dataType];
        }
    }
}
