/*
 * Declares the byte layouts of the blocks that make up a binary measurement file; most blocks
 * place their fields between an SBlockHeader and an SBlockFooter. Composite blocks such as the
 * data, group, channel and mark blocks nest smaller blocks, so an outer struct is filled by
 * filling its inner ones in field order. No struct sets StructLayout, so C# gives each one the
 * default sequential layout, and field order is byte order when marshaled. Arrays marked
 * ByValArray marshal as that many inline elements, while unmarked arrays and the ArrayList have no
 * fixed size and must be sized and filled apart from the fixed part.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace MelviRix.Data.BinaryFile.BlockInfo
{
	/// <summary>
	/// ファイル識別ブロック
	/// </summary>
	public struct SFileIDBlock
	{
		public SBlockHeader blockHeader;
		/// <summary>
		/// With no CharSet given, the default is ANSI, so these 8 chars marshal as 8 single bytes
		/// rather than as two-byte UTF-16 chars.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public char[] formatMark;	// おそらくUTF-8
		public SBlockFooter blockFooter;
	}

	/// <summary>
	/// ファイル情報ブロック
	/// </summary>
	public struct SFileInfoBlock
	{
		public SBlockHeader blockHeader;
		public Guid	fileGUID;	// ファイル固有ID
		public Guid startGUID;			// 連続データ群ID
		public ulong startFileNo;		// データ群内のファイル番号(1スタート)
		public ulong startFactor;		// トリガ時の時間
		public ulong stopFactor;		// 停止時の時間
		public STimeType creationTime;		// 作成・更新日時
		public STimeType lastWriteTime;
		/// <summary>
		/// The header is kept as 96 raw bytes, so no text encoding is applied when it is marshaled.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
		public byte[] fileHeader;			// 任意文字列
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] modelCode;			// 型名(おそらく文字列としてバリデーション時に利用)
		public SBlockFooter blockFooter;
	}

	/// <summary>
	/// データブロック
	/// </summary>
	public struct SComDataBlock
	{
		public SBlockHeader blockHeader;
		public SDataInfoBlock dataInfoBlock;
		public SScanInfoBlock scanInfoBlock;
		/// <summary>
		/// Only the scan data block's header is part of this layout; no footer follows it in this
		/// struct.
		/// </summary>
		public SBlockHeader scanDataBlockHeader;
	}

	/// <summary>
	/// データ情報ブロック
	/// </summary>
	public struct SDataInfoBlock
	{
		public SBlockHeader blockHeader;
		public sbyte recordKind;
		/// <summary>
		/// recordKind (1 byte) plus these 3 bytes make 4, so dataBlockNo starts on a 4-byte
		/// boundary.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public byte[] padding_1;
		public uint dataBlockNo;			// 最初のデータブロックは0
		public uint scanInterval;			// 各チャンネルで共通
		public uint dataNum;				// 常に0。データブロック内にあるDCWの数
		public STimeType startTime;
		public uint startTimeUnderMicroSec;		// μ秒以下の時間 。startTimeのmicroSecond側に入るかも
		/// <summary>
		/// startTimeUnderMicroSec (4 bytes) plus these 4 bytes make 8, which aligns the ulong
		/// startSerial.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] padding_2;
		public ulong startSerial;			// 計測開始から始まる連番
		public ulong triggerSerial;			// 常に0。ファイル開始を0とする連番
		public SBlockFooter blockFooter;
	}


	/// <summary>
	/// データサイン追加ブロック(rev1.21以降)
	/// </summary>
	public struct SScanInfoBlock
	{
		public SBlockHeader blockHeader;
		public ushort chNum;
		/// <summary>
		/// chNum (2 bytes) plus 2 padding bytes put dataSize on a 4-byte boundary.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
		public byte[] padding;
		public uint dataSize;
		/// <summary>
		/// This array has no ByValArray size, so its length is not fixed by the layout and must be
		/// set apart from the marshaled fields.
		/// </summary>
		public SScan_Info[] scan_Info;
		public SBlockFooter blockFooter;
	}

	/// <summary>
	/// Each entry is four uints, 16 bytes in all.
	/// </summary>
	public struct SScan_Info
	{
		public uint chIndex;
		public uint type;
		public uint statusOffset;
		public uint dataOffset;
	}

	/// <summary>
	/// グループ情報ブロック
	/// </summary>
	public struct SComGroupBlock
	{
		public SBlockHeader blockHeader;
		public SComSingleGroupBlock[] comSingleGroup;
	}

	public struct SComSingleGroupBlock
	{
		public SBlockHeader blockHeader;
		public SGroupInfoBlock groupInfoBlock;
		public SWaveInfoBlock[] waveInfoBlocks;
	}

	public struct SGroupInfoBlock
	{
		public SBlockHeader blockHeader;
		public uint waveNum;
		/// <summary>
		/// waveNum (4 bytes) plus these 4 bytes fill 8, so groupName follows on an 8-byte step.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] padding;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public byte[] groupName;
		public SBlockFooter blockFooter;
	}

	public struct SWaveInfoBlock
	{
		public SBlockHeader blockHeader;
		/// <summary>
		/// show and padding01 fill 2 bytes, so format lands on a ushort boundary.
		/// </summary>
		public byte show;
		public byte padding01;
		public ushort format;	// 1:Y-T窓 100:XY窓 の識別子（オンライン固有？）
		public uint chIndex;
		public ushort yAxisNo;
		public ushort yAxisMode;
		public ushort yAxisType;
		public ushort yAxisTitleMode;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
		public byte[] yAxisTitle;
		public long scaleMin;
		public long scaleMax;
		public long zoneMin;
		public long zoneMax;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public double[] tripsValue;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public uint[] tripsColor;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] tripShow;
		public uint color;
		/// <summary>
		/// These 7 padding bytes plus the 1-byte gridUse make 8, so the long gridValue is 8-byte
		/// aligned.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
		public byte[] padding02;
		public byte gridUse;
		public long gridValue;
		public SBlockFooter blockFooter;
	}

	/// <summary>
	/// チャンネル情報ブロック（テキストログに記録されるものと同等）
	/// </summary>
	public struct SComChannelBlock
	{
		public SBlockHeader blockHeader;
		public SChannelBlock[] channelBlocks;
	}

	public struct SChannelBlock
	{
		public SBlockHeader blockHeader;
		public uint chNo;
		public ushort chIndex;			// 0から始まるチャンネル番号
		public sbyte logType;			// 0:Log最大最小 1:Log増分(unsigned 4:世代。かつTRG?) 3:世代  このうちいずれか
		public byte	decimalPos;			// 小数点以下の表示桁数
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
		public byte[] unit;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
		public byte[] channelName;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
		public byte[] tagName;
		public uint scaleLower;
		public uint scaleUpper;
		public uint mantissaLower;
		public uint mantissaUpper;
		public uint exponentLower;
		public uint exponentUpper;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] lowValueStr;		// 工業量表示の下限値
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] highValueStr;		// 工業量表示の上限値
		/// <summary>
		/// Exactly four SAlarmSetting structs are marshaled inline.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public SAlarmSetting[] alarmSetting;
		public SBlockFooter blockFooter;
	}

	// テキストログと同等の内容
	public struct SMarkInfoBlock
	{
		public SBlockHeader blockHeader;
		public ulong startMarkNo;
		public uint markNum;
		/// <summary>
		/// Pads the 4-byte markNum out to 8, so these fields total 16 bytes.
		/// </summary>
		public uint padding;
		public SBlockFooter blockFooter;
	}

	// テキストログと同等の内容
	public struct SComMarkBlcok
	{
		public SBlockHeader blockHeader;
		public SMarkInfoBlock markInfoBlock;
	}

	// テキストログと同等の内容
	public struct STextMarkBlock
	{
		public SBlockHeader blockHeader;
		public STimeType time;	// 相対時間
		public STimeType dateTime;	// 絶対時間
		public ulong markNo;
		public ulong groupId;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
		public byte[] userName;
		public sbyte kind;	// 0:時刻 1:コメント マーク
		/// <summary>
		/// kind (1 byte) plus 7 padding bytes fill 8, keeping message on an 8-byte step.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
		public byte[] padding;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public byte[] message;
		public SBlockFooter blockFooter;
	}

	/// <summary>
	/// A 16-byte timestamp: an 8-byte time followed by two 4-byte sub-second parts.
	/// </summary>
	public struct STimeType
	{
		public ulong	time;
		public uint		milliSecond;
		public uint		microSecond;
	}

	public struct SScanDataBlock
	{
		/// <summary>
		/// ArrayList is untyped, so each element must be cast when read, and it is not part of any
		/// fixed marshaled layout.
		/// </summary>
		public ArrayList scanDatas;
	}
}
