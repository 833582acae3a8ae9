/*
 * Writes a block-structured binary file through one FileStream and a BinaryWriter over it, and
 * later patches fields and CRC values in blocks already on disk. Each Write method serializes a
 * block struct, or its fields, at the current position after filling in its header and body CRCs.
 * The composite writers record where their blocks begin in the position fields. The Update methods
 * seek back to those positions plus fixed byte offsets, read through a BinaryReader on the same
 * stream and rewrite in place. Open must succeed first, positions must be recorded by the Write
 * methods or UpdateBlockPos before an Update uses them, and CRC updates must follow the field
 * changes they cover, since they hash stored bytes.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using MelviRix.Log;
using MelviRix.Lib.Math;
using MelviRix.Data.BinaryFile.BlockInfo;

namespace MelviRix.Data.BinaryFile
{
    /// <summary>
    /// Holds the stream and writer opened by Open together with the start offsets of the main
    /// blocks; every public method returning Int32 returns 0 whatever happens inside it.
    /// </summary>
    public class BinaryDataFileWriter
    {
        #region variables
        /// <summary>
        /// Assigned by Open; the other members use it or binaryWriter without a null check, so
        /// calling them before a successful Open throws a NullReferenceException.
        /// </summary>
        FileStream          fileStream          = null;
        BinaryWriter        binaryWriter        = null;
        /// <summary>
        /// Block start offsets, taken from the stream position when the matching Write method
        /// begins or set by UpdateBlockPos; the position is cast to Int32, so these blocks must
        /// begin below 2^31 bytes.
        /// </summary>
        Int32               fileIdBlockPos      = 0;
        Int32               fileInfoBlockPos    = 0;
        Int32               comGroupBlockPos    = 0;
        Int32               comChannelBlockPos  = 0;
        Int32               comDataBlockPos     = 0;
        /// <summary>
        /// Offset just past the scan data block header, where scan samples begin;
        /// UpdateScanDataBlockHeaderCrc finds that header by subtracting the header size from this
        /// value.
        /// </summary>
        Int64               dataStartPos        = 0;
        #endregion
        #region book operations
        public BinaryDataFileWriter()
        {
        }

        /// <summary>
        /// Opens an existing file, since FileMode.Open does not create one, for reading and writing
        /// while letting other handles read and write it too; on any exception it logs the path and
        /// error and returns false.
        /// </summary>
        public bool Open(string path)
        {
            bool ret = true;
            // Open the file.
            try
            {
                // The BinaryReader instances created by the CRC and update methods wrap this same
                // stream, so reading and writing move one shared position.
                fileStream  = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                binaryWriter = new BinaryWriter(fileStream, Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Error occured when opening file:" + path + ex.ToString());
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Closes the writer before the stream; errors are logged at Information level and
        /// swallowed, so the caller gets no failure signal.
        /// </summary>
        public void Close()
        {
            try
            {
                binaryWriter.Close();
                fileStream.Close();
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Error occured when closing writer" + ex.ToString());
            }
        }
        public void Flush()
        {
            try
            {
                binaryWriter.Flush();
                // Flush(true) also asks the operating system to push its buffers to the storage
                // device, after the writer has handed its data to the stream.
                fileStream.Flush(true);
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Error occured when flush writer" + ex.ToString());
            }
        }
        #endregion
        #region component
        #region first SComGroupBlock, SComChBlock, SComData
        /// <summary>
        /// Records where the block starts, fills the header and footer CRC fields of the local
        /// struct copy through CalcCrc, then writes the serialized struct at the current position.
        /// </summary>
        public int WriteFileIdBlock(SFileIDBlock fileIdBlock)
        {
            fileIdBlockPos = (int)binaryWriter.BaseStream.Position;
            int ret = 0;
            CalcCrc(fileIdBlock, out fileIdBlock.blockHeader.headerCrc, out fileIdBlock.blockFooter.bodyCrc);
            byte[] fileIdbyte = StructBytesConvertor.StructToBytes(fileIdBlock);
            binaryWriter.Write(fileIdbyte);
            return ret;
        }
        /// <summary>
        /// Same pattern as WriteFileIdBlock; the fileInfoBlockPos recorded here is what
        /// UpdateLastWriteTime and UpdateFileInfoBodyCrc seek back to.
        /// </summary>
        public int WriteFileInfoBlock(SFileInfoBlock fileInfoBlock)
        {
            int ret = 0;

            fileInfoBlockPos = (int)binaryWriter.BaseStream.Position;
            CalcCrc(fileInfoBlock, out fileInfoBlock.blockHeader.headerCrc, out fileInfoBlock.blockFooter.bodyCrc);
            byte[] fileInfobyte = StructBytesConvertor.StructToBytes(fileInfoBlock);
            binaryWriter.Write(fileInfobyte);
            return ret;
        }
        /// <summary>
        /// Writes the struct without recording a position; its CRCs come from the struct as passed
        /// in.
        /// </summary>
        public int WriteGroupInfoBlock(SGroupInfoBlock groupInfoBlock)
        {
            int ret = 0;
            CalcCrc(groupInfoBlock, out groupInfoBlock.blockHeader.headerCrc, out groupInfoBlock.blockFooter.bodyCrc);
            byte[] groupInfobyte = StructBytesConvertor.StructToBytes(groupInfoBlock);
            binaryWriter.Write(groupInfobyte);
            return ret;


        }
        public Int32 WriteWaveInfoBlock(SWaveInfoBlock waveInfoBlock)
        {
            Int32 ret = 0;
            CalcCrc(waveInfoBlock, out waveInfoBlock.blockHeader.headerCrc, out waveInfoBlock.blockFooter.bodyCrc);
            byte[] waveInfobyte = StructBytesConvertor.StructToBytes(waveInfoBlock);
            binaryWriter.Write(waveInfobyte);
            return ret;
        }
        /// <summary>
        /// Writes the single-group header, the group info, then as many wave info blocks as
        /// groupInfoBlock.waveNum gives, in array order; the loop count comes from waveNum, not
        /// from the array length.
        /// </summary>
        public Int32 WriteComSingleGroupBlock(SComSingleGroupBlock comSingleGroupBlock)
        {
            Int32 ret = 0;
            WriteBlockHeader(binaryWriter, comSingleGroupBlock.blockHeader);
            WriteGroupInfoBlock(comSingleGroupBlock.groupInfoBlock);
            for (int i = 0; i < comSingleGroupBlock.groupInfoBlock.waveNum; ++i)
            {
                WriteWaveInfoBlock(comSingleGroupBlock.waveInfoBlocks[i]);
            }

            return ret;
        }
        /// <summary>
        /// Records the group block start, then writes its header and each single group in array
        /// order; an empty array writes only the header.
        /// </summary>
        public Int32 WriteComGroupBlock(SComGroupBlock comGroupBlock)
        {
            int ret = 0;
            comGroupBlockPos = (int)binaryWriter.BaseStream.Position;
            WriteBlockHeader(binaryWriter, comGroupBlock.blockHeader);
            for (int i = 0; i < comGroupBlock.comSingleGroup.Length; ++i)
            {
                WriteComSingleGroupBlock(comGroupBlock.comSingleGroup[i]);
            }
            return ret;
        }

        public Int32 WriteChBlock(SChannelBlock channelBlock)
        {
            int ret = 0;
            CalcCrc(channelBlock, out channelBlock.blockHeader.headerCrc, out channelBlock.blockFooter.bodyCrc);
            byte[] channelByte = StructBytesConvertor.StructToBytes(channelBlock);
            binaryWriter.Write(channelByte);
            return ret;
        }
        /// <summary>
        /// Records comChannelBlockPos, then writes the header and every channel block in array
        /// order.
        /// </summary>
        public Int32 WriteComChBlock(SComChannelBlock comChannelBlock)
        {
            int ret = 0;
            comChannelBlockPos = (int)binaryWriter.BaseStream.Position;
            WriteBlockHeader(binaryWriter, comChannelBlock.blockHeader);
            for (int i = 0; i < comChannelBlock.channelBlocks.Length; ++i)
            {
                WriteChBlock(comChannelBlock.channelBlocks[i]);
            }
            return ret;
        }
        public Int32 WriteDataInfoBlock(SDataInfoBlock dataInfoBlock)
        {
            int ret = 0;
            CalcCrc(dataInfoBlock, out dataInfoBlock.blockHeader.headerCrc, out dataInfoBlock.blockFooter.bodyCrc);
            byte[] dataInfoByte = StructBytesConvertor.StructToBytes(dataInfoBlock);
            binaryWriter.Write(dataInfoByte);
            return ret;
        }
        /// <summary>
        /// Unlike the other info writers, writes the fields one by one and then computes the body
        /// CRC by reading back what was just written, so the footer goes last and its CRC covers
        /// the bytes as stored.
        /// </summary>
        public Int32 WriteScanInfoBlock(SScanInfoBlock scanInfoBlock)
        {
            int ret = 0;
            WriteBlockHeader(binaryWriter, scanInfoBlock.blockHeader);
            binaryWriter.Write(scanInfoBlock.chNum);
            binaryWriter.Write(scanInfoBlock.padding);
            binaryWriter.Write(scanInfoBlock.dataSize);
            // Each entry is written as four fields in the order chIndex, type, statusOffset,
            // dataOffset, directly after chNum, padding and dataSize.
            for (int i = 0; i < scanInfoBlock.scan_Info.Length; ++i)
            {
                binaryWriter.Write(scanInfoBlock.scan_Info[i].chIndex);
                binaryWriter.Write(scanInfoBlock.scan_Info[i].type);
                binaryWriter.Write(scanInfoBlock.scan_Info[i].statusOffset);
                binaryWriter.Write(scanInfoBlock.scan_Info[i].dataOffset);
            }
            // calc crc
            BinaryReader br = new BinaryReader(fileStream);
            // 进入body开始处
            long bodyLen = scanInfoBlock.blockHeader.size
                - Marshal.SizeOf(scanInfoBlock.blockFooter)
                - Marshal.SizeOf(scanInfoBlock.blockHeader);// 这个block的数据区长度
            // The body length is derived from the header's size field, which must equal header
            // plus body plus footer bytes; with the 24-byte SBlockHeader and 8-byte SBlockFooter,
            // a size of 100 gives a 68-byte body, and the seek steps back exactly those 68 bytes.
            long bodyEndPos = binaryWriter.BaseStream.Position;  // 保存当前指针位置
            fileStream.Seek(-bodyLen, SeekOrigin.Current);// 设定到body开始处
            byte[] body = br.ReadBytes((Int32)bodyLen);// 从body开始处读到body结束处
            // Uses CRC16.Calculate over the raw body bytes, not the CalBodyCrcWithBlockBytes
            // helper applied to whole serialized blocks elsewhere.
            scanInfoBlock.blockFooter.bodyCrc = CRC16.Calculate(body, body.Length);
            binaryWriter.BaseStream.Seek(bodyEndPos, SeekOrigin.Begin);// 重新设定为刚刚保存的指针位置
            WriteBlockFooter(binaryWriter, scanInfoBlock.blockFooter);
            return ret;
        }
        public Int32 WriteScanDataBlockHeader(SBlockHeader scanDataBlockHeader)
        {
            int ret = 0;
            WriteBlockHeader(binaryWriter, scanDataBlockHeader);
            return ret;
        }
        /// <summary>
        /// Records comDataBlockPos, writes the composite header and its three child blocks in the
        /// order the Update methods' offsets assume, and leaves dataStartPos at the first byte
        /// after the scan data header.
        /// </summary>
        public Int32 WriteComDataBlock(SComDataBlock comDataBlock)
        {
            int ret = 0;
            comDataBlockPos = (Int32)binaryWriter.BaseStream.Position;
            WriteBlockHeader(binaryWriter, comDataBlock.blockHeader);
            WriteDataInfoBlock(comDataBlock.dataInfoBlock);
            WriteScanInfoBlock(comDataBlock.scanInfoBlock);
            WriteScanDataBlockHeader(comDataBlock.scanDataBlockHeader);
            dataStartPos = fileStream.Position;
            return ret;
        }

        /// <summary>
        /// Seeks to the end first, so samples are appended even when an earlier Update call left
        /// the position inside the metadata; the arrays are written back to back in enumeration
        /// order with nothing between them.
        /// </summary>
        public Int32 WriteScanDataBlock(SScanDataBlock scanDataBlock)
        {
            int ret = 0;
            binaryWriter.BaseStream.Seek(0, SeekOrigin.End);
            foreach (byte[] bytes in scanDataBlock.scanDatas)
            {
                binaryWriter.Write(bytes);
            }
            return ret;
        }

        /// <summary>
        /// Writes the mark composite header followed by the mark info block; no position is
        /// recorded, and UpdateMarkInfo and UpdateMarkCrc both address this block from offset 0.
        /// </summary>
        public Int32 WriteComMarkBlock(SComMarkBlcok comMarkBlock)
        {
            int ret = 0;
            WriteBlockHeader(binaryWriter, comMarkBlock.blockHeader);
            WriteMarkInfoBlock(comMarkBlock.markInfoBlock);
            return ret;
        }
        public Int32 WriteMarkInfoBlock(SMarkInfoBlock markInfoBlock)
        {
            int ret = 0;
            CalcCrc(markInfoBlock, out markInfoBlock.blockHeader.headerCrc, out markInfoBlock.blockFooter.bodyCrc);
            byte[] markInfoBlockByte = StructBytesConvertor.StructToBytes(markInfoBlock);
            binaryWriter.Write(markInfoBlockByte);
            return ret;
        }

        /// <summary>
        /// Appends at the end of the file whatever the current position, with CRCs filled the same
        /// way as in the other struct writers.
        /// </summary>
        public Int32 WriteTextMarkBlock(STextMarkBlock textMarkBlock)
        {
            int ret = 0;
            binaryWriter.BaseStream.Seek(0, SeekOrigin.End);
            CalcCrc(textMarkBlock, out textMarkBlock.blockHeader.headerCrc, out textMarkBlock.blockFooter.bodyCrc);
            byte[] markInfoBlockByte = StructBytesConvertor.StructToBytes(textMarkBlock);
            binaryWriter.Write(markInfoBlockByte);
            return ret;
        }
        #endregion
        #region emx update
        /// <summary>
        /// Patches the time fields of the file info block in place, 24 + 72 bytes from its start
        /// where 24 is the SBlockHeader size, then returns to the end; the file info body CRC stays
        /// stale until UpdateMainCrc recomputes it.
        /// </summary>
        public Int32 UpdateLastWriteTime(STimeType lastWriteTime)
        {
            int ret = 0;
            binaryWriter.Seek(fileInfoBlockPos + 24 + 72, SeekOrigin.Begin);
            binaryWriter.Write(lastWriteTime.time);
            binaryWriter.Write(lastWriteTime.milliSecond);
            binaryWriter.Write(lastWriteTime.microSecond);
            binaryWriter.Seek(0, SeekOrigin.End);
            return ret;
        }

        /// <summary>
        /// Patches three fields of the data composite at comDataBlockPos + comDataBlockOffset: the
        /// header's size, which is the first UInt32 of SBlockHeader, then dataNum 60 bytes in, then
        /// scanDataBlockSize further on. No CRC is recomputed here.
        /// </summary>
        public Int32 UpdateDataInfo(UInt32 comDataBlockSize, UInt32 dataNum, Int32 chNum, UInt32 scanDataBlockSize, Int64 comDataBlockOffset)
        {
            int ret = 0;
            binaryWriter.BaseStream.Seek(comDataBlockPos + comDataBlockOffset, SeekOrigin.Begin);
            binaryWriter.Write(comDataBlockSize);
            //scanTimes
            binaryWriter.BaseStream.Seek(comDataBlockPos + comDataBlockOffset + (24 + 24 + 12), SeekOrigin.Begin);
            binaryWriter.Write(dataNum);
            // The offset grows 16 bytes per channel; for chNum = 2 it is 24 + 88 + 40 + 32 = 184
            // bytes past the composite start, so chNum must be the channel count the block was
            // written with.
            binaryWriter.BaseStream.Seek(comDataBlockPos + comDataBlockOffset + (24 + 88 + 40 + chNum * 16), SeekOrigin.Begin);
            binaryWriter.Write(scanDataBlockSize);
            binaryWriter.Seek(0, SeekOrigin.End);
            return ret;
        }

        /// <summary>
        /// Writes at absolute offsets 0 and 56, so the file must begin with the mark composite;
        /// unlike the other update methods it leaves the position at 60, just past markNum, not at
        /// the end.
        /// </summary>
        public Int32 UpdateMarkInfo(UInt32 comMarkBlockSize, UInt32 markNum)
        {
            int ret = 0;
            binaryWriter.Seek(0, SeekOrigin.Begin);
            binaryWriter.Write(comMarkBlockSize);
            binaryWriter.Seek(56, SeekOrigin.Begin);
            binaryWriter.Write(markNum);
            return ret;
        }

        #region crc update
        // 只写元数据信息量，不包含扫描数据大小
        /// <summary>
        /// 更新元数据的头crc和体crc
        /// </summary>
        public Int32 UpdateMainCrc() // 只写元数据信息量，不包含扫描数据大小
        {
            // Needs fileInfoBlockPos and dataStartPos already set by the Write methods or
            // UpdateBlockPos; it leaves the position at dataStartPos.
            int ret = 0;
            // 计算FileInfo crc
            UpdateFileInfoBodyCrc();
            // 计算ScanDataBlock crc
            UpdateScanDataBlockHeaderCrc();
            return ret;
        }

        /// <summary>
        /// 更新data ComdataBlock的头crc和体crc
        /// </summary>
        public Int32 UpdateDataComDataBlockCrc(long comDataBlockOffset)
        {
            // Header CRC first, then the data info body CRC; the two cover separate byte ranges,
            // and afterwards the position sits just past the data info block.
            int ret = 0;
            // 计算comData crc
            UpdateComDataBlockHeaderCrc(comDataBlockOffset);
            UpdateDataInfoBodyCrc(comDataBlockOffset);
            return ret;
        }
        #endregion
        // 切换数据列
        // 从flash转换数据到emx时，当根据时间切分文件时使用，将某一数据列的全部写入emx，然后重新写入一组元数据信息
        // 后再写入下一数据列的全部扫描数据
        public Int32 WriteNewComDataBlock(SComDataBlock comDataBlock, long comDataBlockOffset)
        {
            // Rewrites the data composite metadata at comDataBlockPos + comDataBlockOffset in the
            // same order as WriteComDataBlock, without moving comDataBlockPos; the new metadata
            // must match the old byte length, otherwise it runs into the following bytes.
            int ret = 0;
            binaryWriter.BaseStream.Seek(comDataBlockPos + comDataBlockOffset, SeekOrigin.Begin);
            // 写元数据头
            WriteBlockHeader(binaryWriter, comDataBlock.blockHeader);
            // 写dataInfo元数据
            WriteDataInfoBlock(comDataBlock.dataInfoBlock);
            // 写scanInfo元数据
            WriteScanInfoBlock(comDataBlock.scanInfoBlock);
            // 写scanDataHeader元数据
            WriteScanDataBlockHeader(comDataBlock.scanDataBlockHeader);
            // 记录扫描数据开始的位置
            dataStartPos = fileStream.Position;

            return ret;
        }
        // emx文件为mig文件剩余数据做偏置使用
        // 主要用于在切分文件为2个及以上时，在第一个切分完成后，去掉前面用来计算的数据量，
        // 传入mig指针指向的数据区第一个数据的位置，通过差值计算得到从0开始的数据长度
        public void UpdateBlockPos(Int64 comChannelBlockPos, Int64 comDataBlockPos, Int64 dataStartPos)
        {
            // Uses fixed offsets for the file id, file info and group blocks instead of recorded
            // ones, so it fits only files laid out that way; the two Int64 positions are cast to
            // Int32 and the stream is left at dataStartPos.
            fileIdBlockPos = 0;
            fileInfoBlockPos = 40;
            comGroupBlockPos = 272;
            this.comChannelBlockPos = (Int32)comChannelBlockPos;
            this.comDataBlockPos = (Int32)comDataBlockPos;
            this.dataStartPos = dataStartPos;
            binaryWriter.BaseStream.Seek(dataStartPos, SeekOrigin.Begin);
        }
        /// <summary>
        /// Reads the header and the mark info bytes that follow it from offset 0, computes the
        /// header CRC from the header bytes and the body CRC from the mark info bytes, and writes
        /// both back in place.
        /// </summary>
        public int UpdateMarkCrc()
        {
            int ret = 0;
            Int32 markblockLen = Marshal.SizeOf(typeof(SComMarkBlcok));
            Int32 blockHeaderLen = Marshal.SizeOf(typeof(SBlockHeader));
            Int32 markinfoBlockLen = Marshal.SizeOf(typeof(SMarkInfoBlock));
            BinaryReader br = new BinaryReader(fileStream);
            br.BaseStream.Seek(0, SeekOrigin.Begin);
            byte[] blockHeaderBytes = br.ReadBytes(blockHeaderLen);
            byte[] markinfoBlockBytes = br.ReadBytes(markinfoBlockLen);
            UInt16 markBlockHeaderCrc = CRC16.CalHeaderCrcWithBlockBytes(blockHeaderBytes);
            UInt16 markBlockBodyCrc = CRC16.CalBodyCrcWithBlockBytes(markinfoBlockBytes);
            // Offset 22 is headerCrc inside SBlockHeader: size 4 + type 2 + footer 2 + kind 4 +
            // version 4 + padding 4 + byteOrder 2.
            binaryWriter.BaseStream.Seek(22, SeekOrigin.Begin);            
            binaryWriter.Write(markBlockHeaderCrc);        
            // The mark info's body CRC sits in its footer, the last 2 bytes of the mark block.
            binaryWriter.BaseStream.Seek(markblockLen - 2, SeekOrigin.Begin);
            binaryWriter.Write(markBlockBodyCrc);
            return ret;
        }

        /// <summary>
        /// Reads the whole data info block, which follows the composite's 24-byte header, changes
        /// scanInterval in the struct and writes every byte back; its body CRC stays stale until
        /// UpdateDataComDataBlockCrc runs.
        /// </summary>
        public Int32 UpdateScanInterval(UInt32 scanInterval, Int64 comDataBlockOffset)
        { // 更新scanInterval
            int ret = 0;
            Int32 blockHeaderLen = Marshal.SizeOf(typeof(SBlockHeader));
            Int64 dataInfoBlockPos = comDataBlockPos + blockHeaderLen + comDataBlockOffset;            
            Int32 dataInfoLen = Marshal.SizeOf(typeof(SDataInfoBlock));
            BinaryReader br = new BinaryReader(fileStream);
            br.BaseStream.Seek(dataInfoBlockPos, SeekOrigin.Begin);
            byte[] byteArr = br.ReadBytes(dataInfoLen);
            SDataInfoBlock dataInfo = StructBytesConvertor.BytesToStruct<SDataInfoBlock>(byteArr, 0);
            dataInfo.scanInterval = scanInterval;
            byteArr = StructBytesConvertor.StructToBytes(dataInfo);
            binaryWriter.BaseStream.Seek(dataInfoBlockPos, SeekOrigin.Begin);
            binaryWriter.Write(byteArr);
            return ret;
        }
        #endregion
        #endregion
        #region private functions
        /// <summary>
        /// write SBlockHeader to bw
        /// </summary>
        private int WriteBlockHeader(BinaryWriter bw, SBlockHeader blockHeader)
        {
            int ret = 0;
            try
            {
                // Serializes twice: the first pass feeds the CRC helper, the second carries the
                // new headerCrc; blockHeader is a by-value copy, so the caller's struct keeps its
                // old CRC.
                byte[] stHeader = StructBytesConvertor.StructToBytes(blockHeader);
                blockHeader.headerCrc = CRC16.CalHeaderCrcWithBlockBytes(stHeader);
                // update headerCrc
                stHeader = StructBytesConvertor.StructToBytes(blockHeader);
                bw.Write(stHeader);               
                ret = 0;
            }
            catch (Exception ex)
            {
                // Returns 1 after logging; the public writers in this class ignore this value and
                // go on with the next block.
                ret = 1;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Error happened when writing block head:" + blockHeader.ToString() + ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Writes the footer unchanged, so the caller must already have set bodyCrc.
        /// </summary>
        private int WriteBlockFooter(BinaryWriter bw, SBlockFooter blockFooter)
        {
            int ret = 0;
            byte[] stFooter = StructBytesConvertor.StructToBytes(blockFooter);
            bw.Write(stFooter);
            return ret;
        }
        /// <summary>
        /// 更新SFileInfoBlock的块内容crc
        /// </summary>
        private int UpdateFileInfoBodyCrc()
        {
            // Reads the block at fileInfoBlockPos, computes the body CRC from the bytes as stored,
            // and rewrites the whole block with only the footer CRC changed; the header CRC is
            // left as it was.
            int ret = 0;
            Int32 fileInfoLen = Marshal.SizeOf(typeof(SFileInfoBlock));
            BinaryReader br = new BinaryReader(fileStream);
            br.BaseStream.Seek(fileInfoBlockPos, SeekOrigin.Begin);
            byte[] byteArr = br.ReadBytes(fileInfoLen);
            SFileInfoBlock fileInfoBlock = StructBytesConvertor.BytesToStruct<SFileInfoBlock>(byteArr,0);
            
            fileInfoBlock.blockFooter.bodyCrc = CRC16.CalBodyCrcWithBlockBytes(byteArr);
            byteArr = StructBytesConvertor.StructToBytes(fileInfoBlock);
            binaryWriter.BaseStream.Seek(fileInfoBlockPos ,SeekOrigin.Begin);
            binaryWriter.Write(byteArr);
            return ret;
        }
        private int UpdateComDataBlockHeaderCrc(long comDataBlockOffset)
        {
            int ret = 0;
            Int32 blockHeaderLen = Marshal.SizeOf(typeof(SBlockHeader));
            BinaryReader br = new BinaryReader(fileStream);
            // comDataBlockOffset shifts from the recorded composite start, as in the other
            // data-block update methods.
            br.BaseStream.Seek(comDataBlockPos + comDataBlockOffset, SeekOrigin.Begin);
            byte[] byteArr = br.ReadBytes(blockHeaderLen);
            SBlockHeader blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(byteArr, 0);

            // Header CRC is computed over the bytes as stored; it leaves out the old headerCrc value.
            blockHeader.headerCrc = CRC16.CalHeaderCrcWithBlockBytes(byteArr);
            byteArr = StructBytesConvertor.StructToBytes(blockHeader);
            binaryWriter.BaseStream.Seek(comDataBlockPos + comDataBlockOffset, SeekOrigin.Begin);
            binaryWriter.Write(byteArr);
            return ret;
        }

        /// <summary>
        /// SComDataBlock:计算dataInfoBlock的bodyCrc
        /// </summary>
        private int UpdateDataInfoBodyCrc(long comDataBlockOffset)
        {
            int ret = 0;
            Int32 dataInfoLen = Marshal.SizeOf(typeof(SDataInfoBlock));
            Int32 blockHeaderLen = Marshal.SizeOf(typeof(SBlockHeader));
            BinaryReader br = new BinaryReader(fileStream);
            // The data info block begins right after the composite's header, hence the added
            // header length.
            br.BaseStream.Seek(comDataBlockPos + blockHeaderLen + comDataBlockOffset, SeekOrigin.Begin);
            byte[] byteArr = br.ReadBytes(dataInfoLen);
            SDataInfoBlock dataInfo = StructBytesConvertor.BytesToStruct<SDataInfoBlock>(byteArr,0);
            dataInfo.blockFooter.bodyCrc = CRC16.CalBodyCrcWithBlockBytes(byteArr);
            byteArr = StructBytesConvertor.StructToBytes(dataInfo);
            binaryWriter.BaseStream.Seek(comDataBlockPos + blockHeaderLen + comDataBlockOffset, SeekOrigin.Begin);
            binaryWriter.Write(byteArr);
            return ret;
        }
        /// <summary>
        /// 更新scanDatablockheader crc
        /// </summary>
        private int UpdateScanDataBlockHeaderCrc()
        {
            int ret = 0;
            Int32 blockHeaderLen = Marshal.SizeOf(typeof(SBlockHeader));
            BinaryReader br = new BinaryReader(fileStream);
            // The scan data block header ends exactly where scan data begins, so it is found at
            // dataStartPos minus the header length.
            br.BaseStream.Seek(dataStartPos - blockHeaderLen, SeekOrigin.Begin);
            byte[] byteArr = br.ReadBytes(blockHeaderLen);
            SBlockHeader blockHeader = StructBytesConvertor.BytesToStruct<SBlockHeader>(byteArr, 0);
            blockHeader.headerCrc = CRC16.CalHeaderCrcWithBlockBytes(byteArr);
            byteArr = StructBytesConvertor.StructToBytes(blockHeader);
            binaryWriter.BaseStream.Seek(dataStartPos - blockHeaderLen, SeekOrigin.Begin);
            binaryWriter.Write(byteArr);
            return ret;
        }

        /// <summary>
        /// Serializes obj once and derives both CRCs from those same bytes; obj is a copy taken
        /// before the out fields are assigned, so the CRC fields inside those bytes hold the
        /// caller's values at call time.
        /// </summary>
        private void CalcCrc <T>(T obj, out ushort headerCrc, out ushort bodyCrc)
        {
            byte[] objByte = StructBytesConvertor.StructToBytes(obj);
            headerCrc = CRC16.CalHeaderCrcWithBlockBytes(objByte);
            bodyCrc = CRC16.CalBodyCrcWithBlockBytes(objByte);
        }
        #endregion
    }
}
