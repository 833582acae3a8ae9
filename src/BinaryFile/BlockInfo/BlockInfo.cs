using System;
using System.Runtime.InteropServices;
namespace MelviRix.Data.BinaryFile.BlockInfo
{
    #region enums

    /// <summary>
    /// Values are stored in the UInt32 version field of SBlockHeader.
    /// </summary>
    public enum BlockVersion : Int32
    {
        ///<summary>R10101</summary>
        R10101 = 0x01010100,
    }

    /// <summary>
    /// Fixed numbers. Keep them stable if they are written to SBlockHeader.kind, or stored files
    /// change meaning.
    /// </summary>
    public enum BlockKind : int
    {
        ///<summary>FileId block</summary>
        BLK_FileId = 1,
        ///<summary>FileInfo block</summary>
        BLK_FileInfo = 2,
        ///<summary>COM(2 port) Group block</summary>
        BLK_COM_Group = 3,
        ///<summary>COM Port Single Group block</summary>
        BLK_COM_SingleGroup = 4,
        ///<summary>Group information block</summary>
        BLK_GroupInfo = 5,
        ///<summary>multimode or rf waveform block  use it by using waveformType</summary>
        BLK_GroupWave = 6,
        ///<summary>COM(Two) Channel block</summary>
        BLK_COM_Channel = 7,
        ///<summary>Single Channel block</summary>
        BLK_Channel = 8,
        ///<summary>COM(Two) Channel data block</summary>
        BLK_COM_Data = 9,
        ///<summary>COM Data information block</summary>
        BLK_DataInfo = 10,
        BLK_ScanInfo = 11,
        BLK_ScanData = 12,
        BLK_COM_Mark = 13,
        BLK_MarkInfo = 14,
        BLK_StringMark = 15,
    }

    #endregion
    #region SBlockHeader
    /// <summary>
    /// Pack = 1 gives exactly 24 bytes: size 4, type 2, footer 2, kind 4, version 4, padding 4,
    /// byteOrder 2, headerCrc 2. The writer hard-codes 24 and offset 22.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SBlockHeader
    {
        public UInt32 size;
        public UInt16 type;//SBlockFooter = 0xABCD
        public UInt16 footer;
        public UInt32 kind;
        public UInt32 version;
        public UInt32 padding;
        public UInt16 byteOrder;
        public UInt16 headerCrc;
    }
    #endregion
    #region AlarmSetting
    /// <summary>
    /// Pack = 1 makes 12 bytes: kind 1, pad 3, value 4, color 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SAlarmSetting
    {
        public byte kind;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] pad;
        public UInt32 value;            //性能stands
        public UInt32 color;         	// COLORREF;
    }
    #endregion
    #region 块尾信息
    /// <summary>
    /// Marshal.SizeOf counts three UInt16 for padding whatever the array holds, so the footer is
    /// always 8 bytes. bodyCrc sits at offset 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SBlockFooter
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public UInt16[] padding;
        public UInt16 bodyCrc;
    }
    #endregion
}
