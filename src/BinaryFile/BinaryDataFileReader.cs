/*
 * Reads a file made of consecutive blocks, each starting with an SBlockHeader whose size field
 * gives the block's full length in bytes. Each Read*Bytes method seeks to a position saved by the
 * call before it, reads one block, and saves where the next one starts, so calls must follow the
 * file's order: file ID, file info, com group, com channel, data block, then mark block. The
 * Parse* methods turn the raw bytes into structs through StructBytesConvertor and report each CRC
 * check as 1 for a match or 0; once a nested check gives 0, later checks do not set the status
 * back to 1. Parsing the channel block sets the channel count that sizes data block reads, and
 * parsing a data block sets the mark block position that the mark and text mark readers need.
 */
using System;
using System.Collections.Generic;
using MelviRix.Log;
using MelviRix.Lib.Math;
using MelviRix.Data.BinaryFile.BlockInfo;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Concurrent;

namespace MelviRix.Data.BinaryFile
{
    public class BinaryDataFileReader
    {
        /// <summary>
        /// Both are null until Open succeeds; every read method uses binaryReader and assumes Open
        /// returned true.
        /// </summary>
        private BinaryReader binaryReader = null;
        private FileStream fileStream = null;

        /// <summary>
        /// Absolute stream positions of block starts, each saved by the read method of the block
        /// before it; any one read before its predecessor has run still holds 0.
        /// </summary>
        private long fileIdBlockPos = 0;
        private long fileInfoBlockPos = 0;
        private long comGroupBlockPos = 0;
        private long comChannelBlockPos = 0;
        private long comDataBlockPos = 0;
        /// <summary>
        /// Offset of the data block last read by ReadComDataBlockBytes, from the first data block.
        /// </summary>
        private long comDataBlockOffset = 0;
        /// <summary>
        /// Set by ParseComDataBlockBytes from the data block's offset and size; ReadComMarkBlockBytes
        /// relies on it.
        /// </summary>
        public long comMarkBlockPos = 0;
        /// <summary>
        /// Position just past the fixed-size prefix read by ReadComDataBlockBytes; set only when
        /// that read returned the full length, and exposed through GetBlockPos.
        /// </summary>
        private long dataStartPos = 0;
        /// <summary>
        /// Position just past the mark block, saved by ReadComMarkBlockBytes; ReadDataMarks counts
        /// its records from here.
        /// </summary>
        private long textMarkStartPos = 0;
        /// <summary>
        /// Channel count computed by ParseComChannelBlockBytes; ReadComDataBlockBytes uses it to
        /// size its read, so the channel block must be parsed first or the read assumes 0 channels.
        /// </summary>
        private int chNum;

        /// <summary>
        /// Returns false, and logs the path, if the stream cannot be created for any reason.
        /// </summary>
        public bool Open(string path)
        {
            bool bRet = true;

            try
            {
                // FileShare.ReadWrite lets other handles keep the file open for writing while it
                // is read here.
                fileStream = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
                binaryReader = new BinaryReader(fileStream);

                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, path + " has been opened for reading or writing");
            }
            catch
            {
                bRet = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Error happened when opening file: " + path);
            }

            return bRet;
        }

        /// <summary>
        /// Any exception is logged and swallowed, including the one raised when Open never
        /// succeeded and the fields are still null.
        /// </summary>
        public void Close()
        {
            try
            {
                binaryReader.Close();
                fileStream.Close();
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when closing reader");
            }
        }

        public void ReadFileIdBlockbytes(out byte[] fileIdBlockBytes)
        {
            // The file ID block always starts at offset 0; the position after it is where the file
            // info block begins.
            binaryReader.BaseStream.Seek(0, SeekOrigin.Begin);

            fileIdBlockPos = binaryReader.BaseStream.Position;
            fileIdBlockBytes = ReadBlockBytes();
            fileInfoBlockPos = binaryReader.BaseStream.Position;

        }

        /// <summary>
        /// Needs ReadFileIdBlockbytes first, since fileInfoBlockPos is only set there.
        /// </summary>
        public void ReadFileInfoBlockBytes(out byte[] fileInfoBlockBytes)
        {
            binaryReader.BaseStream.Seek(fileInfoBlockPos, SeekOrigin.Begin);

            fileInfoBlockBytes = ReadBlockBytes();
            comGroupBlockPos = binaryReader.BaseStream.Position;
        }

        public void ReadComGroupBlockBytes(out byte[] comGroupBlockBytes)
        {
            binaryReader.BaseStream.Seek(comGroupBlockPos, SeekOrigin.Begin);

            comGroupBlockBytes = ReadBlockBytes();
            comChannelBlockPos = binaryReader.BaseStream.Position;
        }

        /// <summary>
        /// The position after the channel block is saved as comDataBlockPos, the base for data
        /// block offsets and for ReadScanDatas.
        /// </summary>
        public void ReadComChannelBlockBytes(out byte[] comChannelBlockBytes)
        {
            binaryReader.BaseStream.Seek(comChannelBlockPos, SeekOrigin.Begin);

            comChannelBlockBytes = ReadBlockBytes();
            comDataBlockPos = binaryReader.BaseStream.Position;
        }

        /// <summary>
        /// The parameter shadows the field; it is stored so ParseComDataBlockBytes can later
        /// compute where this data block ends.
        /// </summary>
        public void ReadComDataBlockBytes(long comDataBlockOffset, out byte[] comDataBlockBytes)
        {
            this.comDataBlockOffset = comDataBlockOffset;
            binaryReader.BaseStream.Seek(comDataBlockPos + comDataBlockOffset, SeekOrigin.Begin);
            // The prefix size depends only on chNum: for example, with chNum 4 it is two block
            // headers plus one SDataInfoBlock plus 40 plus 64 bytes.
            int totalSize = 2 * Marshal.SizeOf(typeof(SBlockHeader)) + Marshal.SizeOf(typeof(SDataInfoBlock)) + 4 * 10 + chNum * 2 * 8;
            comDataBlockBytes = binaryReader.ReadBytes(totalSize);
            // A short read near the end of the file yields an empty array and leaves dataStartPos
            // unchanged, so callers can test for Length 0.
            if (comDataBlockBytes.Length == totalSize)
            {
                dataStartPos = binaryReader.BaseStream.Position;
            }
            else
            {
                comDataBlockBytes = new byte[0];
            }
        }

        /// <summary>
        /// Reads at comMarkBlockPos, which is only set by ParseComDataBlockBytes, so a data block
        /// must be read and parsed first; the read length is the fixed struct size, not a size
        /// taken from a header.
        /// </summary>
        public void ReadComMarkBlockBytes(out byte[] comMarkBlockBytes)
        {
            binaryReader.BaseStream.Seek(comMarkBlockPos, SeekOrigin.Begin);

            int markBlockSize = Marshal.SizeOf(typeof(SComMarkBlcok));
            comMarkBlockBytes = binaryReader.ReadBytes(markBlockSize);
            textMarkStartPos = binaryReader.BaseStream.Position;
        }

        /// <summary>
        /// The whole array maps onto one struct, and both CRCs are checked over the same bytes; the
        /// return value is always 0.
        /// </summary>
        public int ParseFileIdBlockBytes(byte[] bytes, out SFileIDBlock fileIdBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;

            fileIdBlock = StructBytesConvertor.BytesToStruct<SFileIDBlock>(bytes, 0);

            headerCrcStatus = GetHeaderCrcStatus(bytes, fileIdBlock.blockHeader.headerCrc);

            bodyCrcStatus = GetBodyCrcStatus(bytes, fileIdBlock.blockFooter.bodyCrc);

            return bRet;
        }

        public int ParseFileInfoBlockBytes(byte[] bytes, out SFileInfoBlock fileInfoBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;

            fileInfoBlock = StructBytesConvertor.BytesToStruct<SFileInfoBlock>(bytes, 0);

            headerCrcStatus = GetHeaderCrcStatus(bytes, fileInfoBlock.blockHeader.headerCrc);

            bodyCrcStatus = GetBodyCrcStatus(bytes, fileInfoBlock.blockFooter.bodyCrc);

            return bRet;
        }

        /// <summary>
        /// The bytes hold one outer block header followed by single group blocks laid end to end,
        /// each sized by its own header, until the array is used up.
        /// </summary>
        public int ParseComGroupBlockBytes(byte[] bytes, out SComGroupBlock comGroupBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;
            int pos = 0;

            headerCrcStatus = 1;
            bodyCrcStatus = 1;

            //block header
            byte[] blockHeaderBytes = new byte[Marshal.SizeOf(typeof(SBlockHeader))];
            Array.Copy(bytes, pos, blockHeaderBytes, 0, Marshal.SizeOf(typeof(SBlockHeader)));
            pos += Marshal.SizeOf(typeof(SBlockHeader));


            comGroupBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(blockHeaderBytes, 0);
            // The outer header's CRC is checked over the header bytes alone, since the rest of the
            // array belongs to the nested groups.
            headerCrcStatus = GetHeaderCrcStatus(blockHeaderBytes, comGroupBlock.blockHeader.headerCrc);

            //com single group block
            List<SComSingleGroupBlock> comSingleGroupBlockList = new List<SComSingleGroupBlock>();
            while (pos < bytes.Length)
            {
                int tempHeaderCrcStatus, tempBodyCrcStatus;
                SComSingleGroupBlock comSingleGroupblock = new SComSingleGroupBlock();
                comSingleGroupblock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(bytes, pos);

                int singleGroupSize = (int)comSingleGroupblock.blockHeader.size;
                // Rejecting sizes smaller than a header stops a size of 0 from leaving pos
                // unchanged and looping forever, and the upper bound keeps the copy inside the
                // array.
                if (singleGroupSize < Marshal.SizeOf(typeof(SBlockHeader)) || singleGroupSize > bytes.Length - pos)
                    throw new InvalidDataException("Invalid group block size: " + comSingleGroupblock.blockHeader.size);
                byte[] singleGroupbytes = new byte[singleGroupSize];
                Array.Copy(bytes, pos, singleGroupbytes, 0, singleGroupSize);
                pos += singleGroupSize;
                ParseComSingleGroupBlockBytes(singleGroupbytes, out comSingleGroupblock, out tempHeaderCrcStatus, out tempBodyCrcStatus);

                // Keeps the first failure: a 0 from an earlier group is not replaced by a later
                // group's 1.
                if (headerCrcStatus == 1)
                    headerCrcStatus = tempHeaderCrcStatus;
                if (bodyCrcStatus == 1)
                    bodyCrcStatus = tempBodyCrcStatus;

                comSingleGroupBlockList.Add(comSingleGroupblock);
            }
            comGroupBlock.comSingleGroup = comSingleGroupBlockList.ToArray();
            comSingleGroupBlockList.Clear();
            return bRet;
        }

        /// <summary>
        /// The bytes hold a block header followed by a whole number of equal-sized SChannelBlock
        /// records.
        /// </summary>
        public int ParseComChannelBlockBytes(byte[] bytes, out SComChannelBlock comChannelBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;
            int pos = 0;

            headerCrcStatus = 1;
            bodyCrcStatus = 1;

            //block header
            int headerSize = Marshal.SizeOf(typeof(SBlockHeader));
            byte[] blockHeaderBytes = new byte[headerSize];
            Array.Copy(bytes, pos, blockHeaderBytes, 0, headerSize);
            pos += headerSize;

            comChannelBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(blockHeaderBytes, 0);
            // Checking size against both bounds keeps the derived channel count from going
            // negative and keeps every channel copy inside the array.
            if (comChannelBlock.blockHeader.size < headerSize || comChannelBlock.blockHeader.size > bytes.Length)
                throw new InvalidDataException("Invalid channel block size: " + comChannelBlock.blockHeader.size);
            headerCrcStatus = GetHeaderCrcStatus(blockHeaderBytes, comChannelBlock.blockHeader.headerCrc);

            //channel block
            chNum = (int)(comChannelBlock.blockHeader.size - Marshal.SizeOf(typeof(SBlockHeader))) / Marshal.SizeOf(typeof(SChannelBlock));
            comChannelBlock.channelBlocks = new SChannelBlock[chNum];
            int channelSize = Marshal.SizeOf(typeof(SChannelBlock));
            byte[] singleChannelBytes = new byte[channelSize];
            for (int i = 0; i < chNum; i++)
            {
                Array.Copy(bytes, pos, singleChannelBytes, 0, channelSize);
                pos += channelSize;
                comChannelBlock.channelBlocks[i] = StructBytesConvertor.BytesToStruct<SChannelBlock>(singleChannelBytes, 0);

                // Each channel carries its own header and footer, so its CRCs are checked over
                // that channel's bytes only.
                if (headerCrcStatus == 1)
                    headerCrcStatus = GetHeaderCrcStatus(singleChannelBytes, comChannelBlock.channelBlocks[i].blockHeader.headerCrc);
                if (bodyCrcStatus == 1)
                    bodyCrcStatus = GetBodyCrcStatus(singleChannelBytes, comChannelBlock.channelBlocks[i].blockFooter.bodyCrc);
            }

            return bRet;
        }

        /// <summary>
        /// Parses the prefix read by ReadComDataBlockBytes in order: data block header, data info
        /// block, scan info block, then only the header of the scan data block.
        /// </summary>
        public int ParseComDataBlockBytes(byte[] bytes, out SComDataBlock comDataBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;
            byte[] headerBytes, dataInfoBytes, scanInfoBytes, scanHeaderBytes;
            int pos = 0;
            headerCrcStatus = 1;
            bodyCrcStatus = 1;

            headerBytes = ExtractHeaderBytes(bytes, pos);
            pos += headerBytes.Length;
            comDataBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(headerBytes, 0);
            headerCrcStatus = GetHeaderCrcStatus(headerBytes, comDataBlock.blockHeader.headerCrc);

            //check kind
            if (comDataBlock.blockHeader.kind != (uint)BlockKind.BLK_COM_Data)
            {
                bRet = -1;
                comDataBlock = new SComDataBlock();
                return bRet;
            }
            //data info block
            dataInfoBytes = ExtractBlockBytes<SDataInfoBlock>(bytes, pos);
            pos += dataInfoBytes.Length;
            comDataBlock.dataInfoBlock = StructBytesConvertor.BytesToStruct<SDataInfoBlock>(dataInfoBytes, 0);
            if (headerCrcStatus == 1)
                headerCrcStatus = GetHeaderCrcStatus(dataInfoBytes, comDataBlock.dataInfoBlock.blockHeader.headerCrc);
            if (bodyCrcStatus == 1)
                bodyCrcStatus = GetBodyCrcStatus(dataInfoBytes, comDataBlock.dataInfoBlock.blockFooter.bodyCrc);
            //scan info block
            scanInfoBytes = ExtractBlockBytes<SScanInfoBlock>(bytes, pos);
            pos += scanInfoBytes.Length;
            ParseScanInfoBlockBytes(scanInfoBytes, out comDataBlock.scanInfoBlock);
            if (headerCrcStatus == 1)
                headerCrcStatus = GetHeaderCrcStatus(scanInfoBytes, comDataBlock.scanInfoBlock.blockHeader.headerCrc);
            if (bodyCrcStatus == 1)
                bodyCrcStatus = GetBodyCrcStatus(scanInfoBytes, comDataBlock.scanInfoBlock.blockFooter.bodyCrc);
            //scan data block // only read block header
            scanHeaderBytes = ExtractHeaderBytes(bytes, pos);
            pos += scanHeaderBytes.Length;
            comDataBlock.scanDataBlockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(scanHeaderBytes, 0);
            if (headerCrcStatus == 1)
                headerCrcStatus = GetHeaderCrcStatus(scanHeaderBytes, comDataBlock.scanDataBlockHeader.headerCrc);
            //record comMarkBlockPos
            comMarkBlockPos = comDataBlockPos + comDataBlockOffset + comDataBlock.blockHeader.size;

            return bRet;
        }

        /// <summary>
        /// Expects a header followed by a mark info block whose own header gives its length.
        /// </summary>
        public int ParseComMarkBlockBytes(byte[] bytes, out SComMarkBlcok comMarkBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;
            byte[] headerBytes, infoBytes;
            int pos = 0;
            headerCrcStatus = 1;
            bodyCrcStatus = 1;

            headerBytes = ExtractHeaderBytes(bytes, pos);
            pos += headerBytes.Length;
            comMarkBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(headerBytes, 0);

            headerCrcStatus = GetHeaderCrcStatus(headerBytes, comMarkBlock.blockHeader.headerCrc);

            infoBytes = ExtractBlockBytes<SMarkInfoBlock>(bytes, pos);
            comMarkBlock.markInfoBlock = StructBytesConvertor.BytesToStruct<SMarkInfoBlock>(infoBytes, 0);
            if (headerCrcStatus == 1)
                headerCrcStatus = GetHeaderCrcStatus(infoBytes, comMarkBlock.markInfoBlock.blockHeader.headerCrc);

            bodyCrcStatus = GetBodyCrcStatus(infoBytes, comMarkBlock.markInfoBlock.blockFooter.bodyCrc);

            return bRet;
        }

        /// <summary>
        /// Scans are stored back to back from comDataBlockPos plus the given offset, each padded to
        /// a multiple of 8 bytes; the result packs them without padding. startPos counts scans from
        /// there, not from dataStartPos.
        /// </summary>
        public int ReadScanDatas(long startPos, out byte[] scanDatas, int scanSize, int scanNum = 1, long comDataBlockOffset = 0)
        {
            int bRet = 0;
            scanDatas = new byte[scanSize * scanNum];

            int scanPadding = 0;
            if (scanSize % 8 > 0)
            {
                // For example, scanSize 13 gives padding 3 and a stride of 16, so scan 2 starts 32
                // bytes in.
                scanPadding = 8 - scanSize % 8;
            }
            for (int i = 0; i < scanNum; i++)
            {
                //compute filte position;
                binaryReader.BaseStream.Seek(comDataBlockPos + (startPos + i) * (scanSize + scanPadding) + comDataBlockOffset, SeekOrigin.Begin);
                // Near the end of the file fewer bytes may come back, and the rest of that scan's
                // slot in the result stays 0.
                byte[] readScanDatas = binaryReader.ReadBytes(scanSize);
                Array.Copy(readScanDatas, 0, scanDatas, scanSize * i, readScanDatas.Length);
            }


            return bRet;
        }

        /// <summary>
        /// Text marks are equal-sized STextMarkBlock records following the mark block, so startNo
        /// maps to an offset directly; ReadComMarkBlockBytes must have run first.
        /// </summary>
        public int ReadDataMarks(long startNo, int dataNum, out ArrayList dataMarks)
        {
            int bRet = 0;
            int textMarkSize = Marshal.SizeOf(typeof(STextMarkBlock));
            binaryReader.BaseStream.Seek(textMarkStartPos + startNo * textMarkSize, SeekOrigin.Begin);
            dataMarks = new ArrayList();
            for (int i = 0; i < dataNum; i++)
            {
                byte[] textMarkBytes = binaryReader.ReadBytes(textMarkSize);
                STextMarkBlock textMark = StructBytesConvertor.BytesToStruct<STextMarkBlock>(textMarkBytes, 0);
                dataMarks.Add(textMark);
            }
            return bRet;
        }

        /// <summary>
        /// Same checks as ParseComDataBlockBytes, but it stops after the data info block and leaves
        /// comMarkBlockPos alone, so it suits an array holding only those two parts.
        /// </summary>
        public int ParseComDataBlockBytesDirectly(byte[] bytes, out SComDataBlock comDataBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;
            byte[] headerBytes, dataInfoBytes;
            int pos = 0;
            headerCrcStatus = 1;
            bodyCrcStatus = 1;

            headerBytes = ExtractHeaderBytes(bytes, pos);
            pos += headerBytes.Length;
            // Assigning a fresh struct first gives the fields this method never parses their
            // default values.
            comDataBlock = new SComDataBlock();
            comDataBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(headerBytes, 0);
            headerCrcStatus = GetHeaderCrcStatus(headerBytes, comDataBlock.blockHeader.headerCrc);

            //check kind
            if (comDataBlock.blockHeader.kind != (uint)BlockKind.BLK_COM_Data)
            {
                bRet = -1;
                comDataBlock = new SComDataBlock();
                return bRet;
            }
            //data info block
            dataInfoBytes = ExtractBlockBytes<SDataInfoBlock>(bytes, pos);
            pos += dataInfoBytes.Length;
            comDataBlock.dataInfoBlock = StructBytesConvertor.BytesToStruct<SDataInfoBlock>(dataInfoBytes, 0);
            if (headerCrcStatus == 1)
                headerCrcStatus = GetHeaderCrcStatus(dataInfoBytes, comDataBlock.dataInfoBlock.blockHeader.headerCrc);
            if (bodyCrcStatus == 1)
                bodyCrcStatus = GetBodyCrcStatus(dataInfoBytes, comDataBlock.dataInfoBlock.blockFooter.bodyCrc);

            return bRet;
        }

        /// <summary>
        /// Each value is 0 if the read that sets it has not run yet.
        /// </summary>
        public void GetBlockPos(out long comChannelBlockPos, out long comDataBlockPos, out long dataStartPos)
        {
            comChannelBlockPos = this.comChannelBlockPos;
            comDataBlockPos = this.comDataBlockPos;
            dataStartPos = this.dataStartPos;
        }

        /// <summary>
        /// Reaches the same state as reading the first four blocks in order, but skips the first
        /// three by their header sizes instead of returning them; it sets comChannelBlockPos,
        /// comDataBlockPos and chNum, and discards the CRC results.
        /// </summary>
        public void SkipToComDataBlock()
        {
            binaryReader.BaseStream.Seek(0, SeekOrigin.Begin);
            SkipBlock();
            SkipBlock();
            SkipBlock();
            // ReadComChannelBlockBytes seeks to this field, so it must be set to the current
            // position before that call.
            comChannelBlockPos = binaryReader.BaseStream.Position;
            byte[] comChannelBlockBytes;
            ReadComChannelBlockBytes(out comChannelBlockBytes);

            SComChannelBlock comChannelBlock;
            int headerCrcStatus, bodyCrcStatus;
            ParseComChannelBlockBytes(comChannelBlockBytes, out comChannelBlock, out headerCrcStatus, out bodyCrcStatus);
        }
        #region Private Function
        /// <summary>
        /// Reads one header at the current position and advances past it; on any exception it logs,
        /// hands back a default header and returns false.
        /// </summary>
        private bool ReadBlockHeader(out SBlockHeader blockHead)
        {
            bool bRet = true;

            SBlockHeader blockHeader = new SBlockHeader();
            int headerSize = Marshal.SizeOf(blockHeader);

            try
            {
                blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(binaryReader.ReadBytes(headerSize), 0);
                blockHead = blockHeader;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, e.ToString());
                blockHead = new SBlockHeader();
                bRet = false;
            }

            return bRet;
        }

        private int ReadBlockFooter(out SBlockFooter blockFooter)
        {
            int bRet = 0;

            int footerSize = Marshal.SizeOf(typeof(SBlockFooter));
            blockFooter = StructBytesConvertor.BytesToStruct<SBlockFooter>(binaryReader.ReadBytes(footerSize), 0);

            return bRet;
        }

        /// <summary>
        /// Layout is a header, a group info block, then waveNum wave info blocks, each sliced by
        /// the size in its own header.
        /// </summary>
        private int ParseComSingleGroupBlockBytes(byte[] bytes, out SComSingleGroupBlock comSingleGroupBlock, out int headerCrcStatus, out int bodyCrcStatus)
        {
            int bRet = 0;
            int pos = 0;

            headerCrcStatus = 1;
            bodyCrcStatus = 1;
            //block header
            byte[] headerBytes = ExtractHeaderBytes(bytes, pos);
            pos += headerBytes.Length;
            comSingleGroupBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(headerBytes, 0);
            headerCrcStatus = GetHeaderCrcStatus(headerBytes, comSingleGroupBlock.blockHeader.headerCrc);

            //block info
            byte[] groupinfoBytes = ExtractBlockBytes<SGroupInfoBlock>(bytes, pos);
            pos += groupinfoBytes.Length;
            comSingleGroupBlock.groupInfoBlock = StructBytesConvertor.BytesToStruct<SGroupInfoBlock>(groupinfoBytes, 0);
            if (headerCrcStatus == 1)
                headerCrcStatus = GetHeaderCrcStatus(groupinfoBytes, comSingleGroupBlock.groupInfoBlock.blockHeader.headerCrc);

            bodyCrcStatus = GetBodyCrcStatus(groupinfoBytes, comSingleGroupBlock.groupInfoBlock.blockFooter.bodyCrc);

            //wave info blocks
            if (comSingleGroupBlock.groupInfoBlock.waveNum > (bytes.Length - pos) / Marshal.SizeOf(typeof(SBlockHeader)))
                throw new InvalidDataException("Invalid wave count: " + comSingleGroupBlock.groupInfoBlock.waveNum);
            comSingleGroupBlock.waveInfoBlocks = new SWaveInfoBlock[comSingleGroupBlock.groupInfoBlock.waveNum];
            for (int i = 0; i < comSingleGroupBlock.groupInfoBlock.waveNum; i++)
            {
                byte[] waveInfobytes = ExtractBlockBytes<SWaveInfoBlock>(bytes, pos);
                pos += waveInfobytes.Length;
                comSingleGroupBlock.waveInfoBlocks[i] = StructBytesConvertor.BytesToStruct<SWaveInfoBlock>(waveInfobytes, 0);

                if (headerCrcStatus == 1)
                    headerCrcStatus = GetHeaderCrcStatus(waveInfobytes, comSingleGroupBlock.waveInfoBlocks[i].blockHeader.headerCrc);
                if (bodyCrcStatus == 1)
                    bodyCrcStatus = GetBodyCrcStatus(waveInfobytes, comSingleGroupBlock.waveInfoBlocks[i].blockFooter.bodyCrc);
            }

            return bRet;
        }

        /// <summary>
        /// Read field by field because the SScan_Info array length depends on chNum: header, 2-byte
        /// chNum, 2 padding bytes, 4-byte dataSize, chNum entries, then the footer.
        /// </summary>
        private int ParseScanInfoBlockBytes(byte[] bytes, out SScanInfoBlock scanInfoBlock)
        {
            int bRet = 0;
            int pos = 0;
            scanInfoBlock = new SScanInfoBlock();

            scanInfoBlock.blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(bytes, 0);
            pos += Marshal.SizeOf(typeof(SBlockHeader));

            // BitConverter reads in the machine's byte order.
            scanInfoBlock.chNum = BitConverter.ToUInt16(bytes, pos);
            pos += 2;

            scanInfoBlock.padding = new byte[2];
            Array.Copy(bytes, pos, scanInfoBlock.padding, 0, 2);
            pos += 2;

            scanInfoBlock.dataSize = BitConverter.ToUInt32(bytes, pos);
            pos += 4;

            //Scan_Info
            scanInfoBlock.scan_Info = new SScan_Info[scanInfoBlock.chNum];
            for (int i = 0; i < scanInfoBlock.chNum; i++)
            {
                scanInfoBlock.scan_Info[i] = StructBytesConvertor.BytesToStruct<SScan_Info>(bytes, pos);
                pos += Marshal.SizeOf(typeof(SScan_Info));
            }

            int blockFootSize = Marshal.SizeOf(scanInfoBlock.blockFooter);
            byte[] blockfootBytes = new byte[blockFootSize];
            Array.Copy(bytes, pos, blockfootBytes, 0, blockFootSize);
            scanInfoBlock.blockFooter = StructBytesConvertor.BytesToStruct<SBlockFooter>(blockfootBytes, 0);

            return bRet;
        }

        /// <summary>
        /// Returns 1 when the header CRC computed by CRC16 over the block bytes equals the stored
        /// value, else 0.
        /// </summary>
        private int GetHeaderCrcStatus(byte[] bytes, ushort blockHeaderCrc)
        {
            return CRC16.CalHeaderCrcWithBlockBytes(bytes) == blockHeaderCrc ? 1 : 0;
        }

        private int GetBodyCrcStatus(byte[] bytes, int blockBodyCrc)
        {
            return CRC16.CalBodyCrcWithBlockBytes(bytes) == blockBodyCrc ? 1 : 0;
        }

        /// <summary>
        /// Reads the header only to learn the block size, then seeks back so the returned bytes
        /// include the header. Near the end of the file the read is capped: a size of 200 with 150
        /// bytes left returns 150. The stream is left at the next block.
        /// </summary>
        private byte[] ReadBlockBytes()
        {
            SBlockHeader blockHeader;
            ReadBlockHeader(out blockHeader);
            binaryReader.BaseStream.Seek(-Marshal.SizeOf(blockHeader), SeekOrigin.Current);
            long remaining = binaryReader.BaseStream.Length - binaryReader.BaseStream.Position;
            return binaryReader.ReadBytes((int)Math.Min((long)blockHeader.size, remaining));
        }

        /// <summary>
        /// Cuts one nested block out of a parent array, using the size in the header found at pos;
        /// sizes below a header or past the array's end throw InvalidDataException.
        /// </summary>
        private byte[] ExtractBlockBytes<T>(byte[] bytes, int pos)
        {
            var blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(ExtractHeaderBytes(bytes, pos), 0);
            if (blockHeader.size < Marshal.SizeOf(typeof(SBlockHeader)) || blockHeader.size > bytes.Length - pos)
                throw new InvalidDataException("Invalid block size: " + blockHeader.size);
            byte[] extractedBytes = new byte[blockHeader.size];
            Array.Copy(bytes, pos, extractedBytes, 0, extractedBytes.Length);
            return extractedBytes;
        }

        /// <summary>
        /// Array.Copy throws if fewer than a header's worth of bytes remain after pos.
        /// </summary>
        private byte[] ExtractHeaderBytes(byte[] bytes, int pos)
        {
            int headerSize = Marshal.SizeOf(typeof(SBlockHeader));
            byte[] headerBytes = new byte[headerSize];
            Array.Copy(bytes, pos, headerBytes, 0, headerSize);
            return headerBytes;
        }

        /// <summary>
        /// The header has already been read, so only the size minus the header is skipped to reach
        /// the next block.
        /// </summary>
        private void SkipBlock()
        {
            SBlockHeader blockHeader;
            ReadBlockHeader(out blockHeader);
            binaryReader.BaseStream.Seek(blockHeader.size - Marshal.SizeOf(blockHeader), SeekOrigin.Current);
        }
        #endregion
    }
}
