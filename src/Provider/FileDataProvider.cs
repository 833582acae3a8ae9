/*
 * Keeps a scan buffer in step with a block-structured binary file, writing the buffer out and
 * reading ranges back in. A write session opens the writer, calls WriteInfo for the header blocks
 * and the first data block, then calls WriteData and WriteMark again and again. WriteData appends
 * scans to the last data block, and WriteMark appends marks to a separate side file. CloseWriter
 * and MergeMarkFile then append that side file to the main one. A read session opens the reader,
 * parses the headers with ReadInfo or ReadMainInfo, which rebuild channels and display settings,
 * and then loads ranges with ReadData and ReadMark. The in-memory list of data blocks is shared
 * state: number ranges, file offsets and block sizes are all derived from it, and gaps are kept as
 * lack blocks that read back as lack-status scans.
 */
using MelviRix.Data.BinaryFile;
using MelviRix.Data.BinaryFile.BlockInfo;
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// 二进制文件数据提供器
    /// </summary>
    public class FileDataProvider : MemDataProvider, IDataFileOperator
    {
        #region local data define
        /// <summary>
        /// Size limit for one data block, 3 × 1024³ bytes (3,221,225,472, within uint range).
        /// WriteScanData starts a new data block once the last block grows past it.
        /// </summary>
        private const uint MaxBlockSize = 3u * 1024 * 1024 * 1024;
        #endregion

        #region fields

        /// <summary>
        /// Header text stored in the file info block, cut to 30 characters by MakeFileInfoBlock and
        /// reloaded by ReadMainInfo.
        /// </summary>
        private string fileHeaderStr = "";
        /// <summary>
        /// Default model code, written as ASCII and cut to 15 characters by MakeFileInfoBlock;
        /// ReadMainInfo replaces it with the stored value.
        /// </summary>
        private string modelCode = "PLOGGER";

        /// <summary>
        /// Main file path, set by each open method. The side file is this path plus ".mrk", and
        /// MergeMarkFile and ExtendProvider reuse the stored path.
        /// </summary>
        private string path;
        /// <summary>
        /// Eight-character mark put into the id block on write and compared character by character
        /// by CheckFormatMark on read.
        /// </summary>
        private char[] formatMark = new char[] { 'P', 'R', 'O', 'M', 'I', 'S', 'E', '\0' };

        /// <summary>
        /// Index, StartGuid and FileGuid go into the file info block as startFileNo, startGUID and
        /// fileGUID, and ReadMainInfo loads them back from there.
        /// </summary>
        private int index;
        private Guid startGuid;
        private Guid fileGuid;

        /// <summary>
        /// The main writer writes the headers and scan data, while the mark writer below works on
        /// the side file only.
        /// </summary>
        private BinaryDataFileWriter binaryFileWriter;
        private BinaryDataFileWriter binaryMarkFileWriter;
        /// <summary>
        /// Used for the main file, and in OpenContinueWriter also briefly for the side file before
        /// it is closed again.
        /// </summary>
        protected BinaryDataFileReader binaryFileReader;

        /// <summary>
        /// These header blocks are either built by MakeBlocks for writing or parsed by ReadMainInfo
        /// for reading, so they hold whichever of the two ran last.
        /// </summary>
        private SFileIDBlock fileIdBlock;
        private SFileInfoBlock fileInfoBlock;
        private SComGroupBlock comGroupBlock;
        private SComChannelBlock comChannelBlock;
        /// <summary>
        /// One entry per data block, in file order, each with a start number and a count.
        /// GetStartDataNo, GetEndDataNo, FindComDataBlockIndex and GetComDataBlockOffset all derive
        /// their results from this list, so it must match the file.
        /// </summary>
        protected List<SComDataBlock> comDataBlockList;
        /// <summary>
        /// Parsed by ReadInfo or OpenContinueWriter; its markNum bounds the range ReadMark may
        /// request.
        /// </summary>
        private SComMarkBlcok comMarkBlock;

        /// <summary>
        /// Side file path. It stays empty until OpenWriter or OpenContinueWriter sets it to the
        /// main path plus ".mrk".
        /// </summary>
        private string markTempFilePath = "";
        /// <summary>
        /// Next data number to be written to the file. WriteScanData writes from here to the buffer
        /// end, and NewDataOrMarkAdded compares the buffer end against it.
        /// </summary>
        private long nextWriteDataPos = 0;
        /// <summary>
        /// Index into marks of the first mark not yet written to the side file.
        /// </summary>
        private int lastWriteMarkPos;
        private long fileDataNum;
        private long fileMarkNum;
        protected bool markEnabled;
        /// <summary>
        /// Number of scans in the last data block. WriteScanData derives that block's size and
        /// count from it, and AddNewComDataBlock resets it to 0.
        /// </summary>
        private long currentBlockDataNum = 0;
        #endregion

        #region propertys
        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public Guid StartGuid
        {
            get { return startGuid; }
            set { startGuid = value; }
        }

        public Guid FileGuid
        {
            get { return fileGuid; }
            set { fileGuid = value; }
        }

        public string FileHeaderStr
        {
            get { return fileHeaderStr; }
            set { fileHeaderStr = value; }
        }

        /// <summary>
        /// 文件存储的总数据条目
        /// </summary>
        public long FileDataNum
        {
            get { return fileDataNum; }
            private set { fileDataNum = value; }
        }

        /// <summary>
        /// 文件存储的总Mark条目
        /// </summary>
        public long FileMarkNum
        {
            get { return fileMarkNum; }
            private set { fileMarkNum = value; }
        }

        /// <summary>
        /// 显示设定情报
        /// </summary>
        public DisplaySetting DispSetting
        {
            // Set only by the first constructor or by ConstructDisplaySetting during ReadMainInfo.
            get;
            private set;
        }

        /// <summary>
        /// 机种代码
        /// </summary>
        public string ModelCode
        { 
            get { return modelCode; }
            set { modelCode = value; }
        }
        #endregion

        #region 构造函数

        /// <summary>
        /// Sets up a provider for writing. The base class gets the channel layout and buffer size,
        /// and this class adds its writers and reader, zero counters, the mark switch and a display
        /// setting.
        /// </summary>
        public FileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum, bool dataStatusExist = true, bool fastMode = false, bool enableMark = true, DisplaySetting setting = null)
            :base(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode)
        {
            path = "";

            binaryFileWriter = new BinaryDataFileWriter();
            binaryFileReader = new BinaryDataFileReader();
            binaryMarkFileWriter = new BinaryDataFileWriter();
            fileDataNum = 0;
            fileMarkNum = 0;
            index = 0;
            startGuid = new Guid();
            fileGuid = new Guid();
            if (setting != null)
            {
                DispSetting = setting;
            }
            else
            {
                // Without a given setting, a 50 by 50 DisplaySetting is created and initialized
                // with 1, because MakeComGroupBlock needs one when WriteInfo builds the group
                // block.
                DispSetting = new DisplaySetting(50, 50);
                DispSetting.Initialize(1);
            }

            markEnabled = enableMark;
            comDataBlockList = new List<SComDataBlock> ();
            currentBlockDataNum = 0;
        }

        /// <summary>
        /// Sets up a provider that is filled from a file. DispSetting stays null until ReadMainInfo
        /// builds it, and the channels are created there through CreateChWithBlocks.
        /// </summary>
        public FileDataProvider()
        {
            path = "";
            // ReadMark appends to this list, and WriteTextMark and OpenContinueWriter read its
            // count.
            marks = new List<DataMark>();
            comDataBlockList = new List<SComDataBlock>();
            binaryFileWriter = new BinaryDataFileWriter();
            binaryFileReader = new BinaryDataFileReader();
            binaryMarkFileWriter = new BinaryDataFileWriter();
            markEnabled = true;
            currentBlockDataNum = 0;
            fileDataNum = 0;
        }

        #endregion

        #region interface methods
        /// <summary>
        /// 打开二进制写入流
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns></returns>
        public bool OpenWriter(string path)
        {
            // The result reflects only the main writer; a failure with the side file is logged but
            // does not turn it false.
            bool ret = false;
            this.path = path;
            if (binaryFileWriter.Open(path))
            {
                ret = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when opening main writer");
            }

            if (ret && markEnabled)
            {
                try
                {
                    // File.Exists is false for an empty path, so the first open creates a new side
                    // file holding a fresh mark block. A later open, or a continue write that
                    // already found an existing side file, reuses the file markTempFilePath names.
                    if (!System.IO.File.Exists(markTempFilePath))
                    {
                        markTempFilePath = path + ".mrk";
                        CreateMarkTempFile(markTempFilePath);
                    }
                    // The return value of Open is not checked here; only an exception is caught
                    // and logged.
                    binaryMarkFileWriter.Open(markTempFilePath);
                }
                catch 
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when opening mark writer");
                }
            }
            return ret;
        }

        /// <summary>
        /// 打开二进制读取流
        /// 读取文件各部分的PositionType
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns></returns>
        public bool OpenReader(string path)
        {
            bool ret = false;
            this.path = path;
            if (binaryFileReader.Open(path))
            {
                ret = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when opening reader");
            }
            return ret;
        }

        public void CloseWriter()
        {
            try
            {
                // Both closes share one try, so an exception from the main writer also skips
                // closing the mark writer.
                binaryFileWriter.Close();
                if (markEnabled)
                {
                    binaryMarkFileWriter.Close();
                }
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when closing writer");
            }
        }

        public void CloseReader()
        {
            binaryFileReader.Close();
        }

        public void MergeMarkFile()
        {
            // Appends the whole side file to the end of the main file and then deletes the side
            // file. With marks disabled or no side file present, the main file is opened and
            // closed unchanged.
            if (markEnabled)
            {
                try
                {
                    using System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Write);
                    if (System.IO.File.Exists(markTempFilePath))
                    {
                        using System.IO.FileStream fs2 = new System.IO.FileStream(markTempFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        // The side file is read into one array in a single Read call, with its
                        // length cast to int.
                        byte[] bytes = new byte[fs2.Length];
                        fs2.Read(bytes, 0, (int)fs2.Length);
                        fs.Seek(0L, System.IO.SeekOrigin.End);
                        fs.Write(bytes, 0, bytes.Length);

                        fs.Close();
                        fs2.Close();

                        // Deleted only after its bytes were appended, so a failure before this
                        // point leaves the side file in place for RecoverFile.
                        System.IO.File.Delete(markTempFilePath);
                    }
                }
                catch
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when merging mark file with main file");
                }
            }
        }

        /// <summary>
        /// 从二进制文件读取重要信息头
        /// </summary>
        /// <returns></returns>
        public bool ReadInfo()
        {
            bool ret = false;

            ret = ReadMainInfo();

            // Sum of dataSize × dataNum over all blocks, with lack blocks counted too. If this
            // plus 655520 exceeds int.MaxValue, the mark block is not loaded: 2,147,000,000 +
            // 655,520 = 2,147,655,520, which is above 2,147,483,647, so the marks are skipped.
            long dataBlockSize = GetDataBlockSize();
            bool bigSizeData = dataBlockSize + 655520L > int.MaxValue;
            if (bigSizeData)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Skip to load mark block due to bigSizeData({0})!", dataBlockSize));
            }

            //头部信息读取
            if (ret && !bigSizeData)
            {
                try
                {
                    byte[] bytes;
                    binaryFileReader.ReadComMarkBlockBytes(out bytes);
                    if (bytes != null && bytes.Length > 0)
                    {
                        int markInfoBlockResult;
                        int markBlockResult;
                        binaryFileReader.ParseComMarkBlockBytes(bytes, out comMarkBlock, out markInfoBlockResult, out markBlockResult);
                        FileMarkNum = (long)comMarkBlock.markInfoBlock.markNum;
                        // The mark parse can only confirm ret; a failed parse leaves the value
                        // from ReadMainInfo, and an exception is only logged.
                        if (markInfoBlockResult != 0 && markBlockResult != 0)
                        {
                            ret = true;
                        }
                    }
                }
                catch
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when reading mark info");
                }
            }
            return ret;
        }

        /// <summary>
        /// 从二进制文件读取指定范围的数据
        /// </summary>
        /// <param name="startNo">起始数据序号</param>
        /// <param name="requestDataNum">需读取的数据个数</param>
        /// <returns></returns>
        public bool ReadData(long startNo, int requestDataNum = -1)
        {
            // The file's number range comes from comDataBlockList, so ReadInfo or ReadMainInfo
            // must have run first.
            long startDataNo = GetStartDataNo();
            long endDataNo = GetEndDataNo();

            // A start before the file moves to the first stored number; a start after the last
            // stored number returns false without appending anything.
            if (startNo < startDataNo)
            {
                startNo = startDataNo;
            }
            else if (startNo > endDataNo)
            {
                return false;
            }

            // -1 means everything from startNo to the end. For a file holding 100..199 and startNo
            // 150, this gives 50.
            if (requestDataNum == -1)
            {
                requestDataNum = (int)(endDataNo - startNo + 1);
            }
            // The last wanted number; it is clamped per block below.
            long endNo = startNo + requestDataNum - 1;

            long bufStartNo, bufEndNo;
            GetDataRange(out bufStartNo, out bufEndNo);

            // Scans are passed to AppendData starting after the current buffer end, not at
            // startNo: with the buffer holding 0..99, the first scan read goes to position 100.
            long dataOffset = bufEndNo + 1;
            // The count, not the data number, limits the read.
            long dataEndOffset = dataOffset + requestDataNum;
            // An endNo past the file is clamped by FindComDataBlockIndex to the last block, and
            // each block's own end then limits the read.
            int comDataBlockStartIndex = FindComDataBlockIndex(startNo);
            int comDataBlockEndIndex = FindComDataBlockIndex(endNo);

            // The scan size of the first block is used for every block.
            uint dataSize = comDataBlockList.First().scanInfoBlock.dataSize;

            // Built once and reused for every number that falls in a lack block.
            byte[] lackScanData = GetLackScanData();
            bool ret = true;
            for (int i = comDataBlockStartIndex; i <= comDataBlockEndIndex && ret; i++)
            {
                SComDataBlock comDataBlock = comDataBlockList[i];

                // The block's range is clipped to the request: a block 100..149 and a request
                // 120..300 give 120..149, which is 30 scans.
                long comStartNo = (long)comDataBlock.dataInfoBlock.startSerial;
                long comEndNo = (long)comDataBlock.dataInfoBlock.startSerial + comDataBlock.dataInfoBlock.dataNum - 1;

                if (comStartNo < startNo)
                {
                    comStartNo = startNo;
                }
                if (comEndNo > endNo)
                {
                    comEndNo = endNo;
                }
                long comRequestDataNum = comEndNo - comStartNo + 1;

                // A first padding byte of 1 marks a lack block, which stores no scans, so each
                // requested number gets the lack scan instead.
                if (comDataBlock.dataInfoBlock.padding_1[0] == 1)
                {
                    for (int k = 0; k < comRequestDataNum; k++)
                    {
                        AppendData(dataOffset, lackScanData);
                        dataOffset += 1;
                    }
                }
                else
                {
                    // Scans per read for about 10 KiB: a dataSize of 48 gives 10240 / 48 + 1 =
                    // 214.
                    long readPerTime = 10 * 1024 / dataSize + 1;
                    long dataIndex = 0;
                    while (dataIndex < comRequestDataNum && dataOffset < dataEndOffset && ret)
                    {
                        try
                        {
                            byte[] bytes;

                            // Scans left in the block after the current read position, which is
                            // counted from the block's startSerial.
                            long canReadNum = (long)comDataBlock.dataInfoBlock.dataNum - (comStartNo - (long)comDataBlock.dataInfoBlock.startSerial + dataIndex);
                            if (canReadNum <= 0)
                            {
                                break;
                            }
                            // The chunk is cut to the smallest of what the request, the block and
                            // the overall count still allow. A 30-scan range with 214-scan chunks
                            // is therefore read in one call of 30.
                            readPerTime = comRequestDataNum - dataIndex > readPerTime ? readPerTime : comRequestDataNum - dataIndex;
                            readPerTime = canReadNum > readPerTime ? readPerTime : canReadNum;
                            readPerTime = dataEndOffset - dataOffset > readPerTime ? readPerTime : dataEndOffset - dataOffset;
                            // Scan bytes start after the block's 176 + TagNum × 16 header bytes.
                            // Offsets count from the first data block, so with 4 tags a block at
                            // offset 2640 has its scans at 2640 + 240 = 2880.
                            long scanDatasPos =  GetComDataBlockOffset(i) + 176 + TagNum * 16;
                            // The first argument is the scan index within the block, not the data
                            // number.
                            binaryFileReader.ReadScanDatas(comStartNo - (long)comDataBlock.dataInfoBlock.startSerial + dataIndex, out bytes, (int)dataSize, (int)readPerTime, scanDatasPos);
                            AppendData(dataOffset, bytes);
                            dataIndex += readPerTime;
                            dataOffset += readPerTime;
                        }
                        catch (Exception e)
                        {
                            // An exception ends both loops and returns false; scans appended
                            // before it stay in the buffer.
                            LogWriter.Instance.WriteToLog(e);
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when appending data");
                            ret = false;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 从二进制文件读取指定范围的数据
        /// </summary>
        /// <param name="startNo">起始数据序号</param>
        /// <param name="endNo">结束数据序号</param>
        /// <param name="data">读取到的</param>
        /// <returns></returns>
        public bool ReadData(ref long startNo, ref long endNo, out byte[] data)
        {
            // data stays null when the requested range misses the file.
            data = null;

            long startDataNo = GetStartDataNo();
            long endDataNo = GetEndDataNo();
            bool ret = true;

            // Only a range that misses the file completely fails. A partly overlapping range is
            // clipped, and the clipped ends go back to the caller through the ref parameters.
            if (endNo < startDataNo || startNo > endDataNo)
            {
                ret = false;
            }

            if (ret)
            {
                if (startNo < startDataNo)
                {
                    startNo = startDataNo;
                }
                if (endNo > endDataNo)
                {
                    endNo = endDataNo;
                }

                int comDataBlockStartIndex = FindComDataBlockIndex(startNo);
                int comDataBlockEndIndex = FindComDataBlockIndex(endNo);

                long dataIndex = 0;
                uint dataSize = comDataBlockList.First().scanInfoBlock.dataSize;
                // For example, a file holding 100..199 and a request 90..110 clip to 100..110, so
                // data gets 11 × dataSize bytes.
                int dataLength = (int)(endNo - startNo + 1);
                data = new byte[dataSize * dataLength];

                byte[] lackScanData = GetLackScanData();
                for (int i = comDataBlockStartIndex; i <= comDataBlockEndIndex && ret; i++)
                {
                    SComDataBlock comDataBlock = comDataBlockList[i];

                    long comStartSerial = (long)comDataBlock.dataInfoBlock.startSerial;
                    long comEndSerial = (long)comDataBlock.dataInfoBlock.startSerial + comDataBlock.dataInfoBlock.dataNum - 1;

                    if (comStartSerial < startNo)
                    {
                        comStartSerial = startNo;
                    }
                    if (comEndSerial > endNo)
                    {
                        comEndSerial = endNo;
                    }

                    long requestDataNum = comEndSerial - comStartSerial + 1;
                    if (comDataBlock.dataInfoBlock.padding_1[0] == 1)
                    {
                        for (int k = 0; k < requestDataNum; k++)
                        {
                            // Each lack scan fills the slot at dataIndex × dataSize, so the layout
                            // stays one slot per number.
                            Array.Copy(lackScanData, 0, data, dataIndex * dataSize, lackScanData.Length);
                            dataIndex++;
                        }
                    }
                    else
                    {
                        // Chunks of about 100 KiB here: a dataSize of 48 gives 102400 / 48 + 1 =
                        // 2134 scans per read.
                        long readPerTime = 100 * 1024 / dataSize + 1;
                        long index = 0;

                        while (index < requestDataNum && dataIndex < dataLength && ret)
                        {
                            try
                            {
                                byte[] bytes;

                                long canReadNum = (long)comDataBlock.dataInfoBlock.dataNum - (comStartSerial - (long)comDataBlock.dataInfoBlock.startSerial + index);

                                if (canReadNum <= 0)
                                {
                                    break;
                                }
                                readPerTime = requestDataNum - index > readPerTime ? readPerTime : requestDataNum - index;
                                readPerTime = canReadNum > readPerTime ? readPerTime : canReadNum;
                                readPerTime = dataLength - dataIndex > readPerTime ? readPerTime : dataLength - dataIndex;

                                // Same layout as the other ReadData: header bytes of 176 + TagNum
                                // × 16 after the block's offset from the first data block.
                                long scanDatasPos = GetComDataBlockOffset(i) + 176 + TagNum * 16;
                                binaryFileReader.ReadScanDatas(comStartSerial - (long)comDataBlock.dataInfoBlock.startSerial + index, out bytes, (int)dataSize, (int)readPerTime, scanDatasPos);
                                // The chunk is copied at the slot of its first number, so
                                // consecutive chunks fill data in order.
                                Array.Copy(bytes, 0, data, dataIndex * dataSize, bytes.Length);
                                index += readPerTime;
                                dataIndex += readPerTime;
                            }
                            catch (Exception e)
                            {
                                LogWriter.Instance.WriteToLog(e);
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when appending data");
                                ret = false;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads marks [index, index + markNum) from the mark block into marks. markNum of -1 reads
        /// the marks from index to the last. A count that runs past the end is cut to what remains,
        /// and an index past the last mark returns false.
        /// </summary>
        public bool ReadMark(int index, int markNum = -1)
        {
            bool ret = true;

            // comMarkBlock must have been parsed by ReadInfo or OpenContinueWriter; its markNum is
            // the bound checked here.
            if (index > (long)(comMarkBlock.markInfoBlock.markNum - 1))
            {
                ret = false;
            }
            if (ret)
            {
                if (markNum == -1)
                {
                    markNum = (int)comMarkBlock.markInfoBlock.markNum - index;
                }
                else
                {
                    // For example, with 10 marks, index 7 and markNum 5, the count is cut to 3.
                    if (markNum + index > (long)comMarkBlock.markInfoBlock.markNum)
                    {
                        markNum = (int)((long)comMarkBlock.markInfoBlock.markNum - index);
                    }
                }
                ArrayList arrayList;
                binaryFileReader.ReadDataMarks(index, markNum, out arrayList);
                if (arrayList.Count > 0)
                {
                    foreach (STextMarkBlock textMark in arrayList)
                    {
                        DataMark dataMark;
                        dataMark = new DataMark();
                        dataMark.dataNo = (long)textMark.markNo;
                        dataMark.dataTime = GetDateTime(textMark.dateTime);
                        dataMark.groupMask = (long)textMark.groupId;
                        // Labels are stored as zero-padded UTF-8, so the padding zeros are removed
                        // after decoding.
                        dataMark.label = System.Text.Encoding.UTF8.GetString(textMark.message).Replace("\0", "");
                        dataMark.time = GetDateTime(textMark.time);

                        AppendMark(dataMark);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds every header block from the current channels, settings and identity fields. It
        /// then writes the id, info, group and channel blocks and the first data block in that
        /// order, and flushes. Marks are not written here; they go to the side file. Any exception
        /// is logged and returns false.
        /// </summary>
        public bool WriteInfo()
        {
            bool ret = false;
            try
            {
                // This also resets comDataBlockList to one empty block and nextWriteDataPos to
                // OriginNo.
                MakeBlocks();
                binaryFileWriter.WriteFileIdBlock(fileIdBlock);
                binaryFileWriter.WriteFileInfoBlock(fileInfoBlock);
                binaryFileWriter.WriteComGroupBlock(comGroupBlock);
                binaryFileWriter.WriteComChBlock(comChannelBlock);
                binaryFileWriter.WriteComDataBlock(comDataBlockList.First());
                binaryFileWriter.Flush();
                ret = true;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when writing info");
            }

            return ret;
        }

        public bool WriteData()
        {
            // WriteScanData returns 0 whenever it finishes, so this is true unless an exception
            // escapes from the writer.
            return WriteScanData() == 0;
        }

        public bool WriteMark()
        {
            bool retVal = false;
            if (markEnabled)
            {
                // With marks disabled, nothing is written and true is returned.
                retVal = WriteTextMark() == 0;
            }
            else
            {
                retVal = true;
            }

            return retVal;
        }

        public bool RewriteInterval(double interval)
        {
            bool ret = false;
            try
            {
                // update computing_data block feilds.
                for (int i = 0; i < comDataBlockList.Count; i++)
                {
                    // The interval is converted from seconds to microseconds: 0.5 s is stored as
                    // 500,000 in every data block. Only the file is changed; comDataBlockList
                    // keeps its old scanInterval.
                    binaryFileWriter.UpdateScanInterval((uint)(interval * 1000 * 1000), GetComDataBlockOffset(i));
                }

                // update getting write time.
                STimeType writeTime = GetTime(DateTime.Now);
                binaryFileWriter.UpdateLastWriteTime(writeTime);
                // CRCs are refreshed after the field changes, once for the main part and once per
                // data block.
                binaryFileWriter.UpdateMainCrc();
                for (int i = 0; i < comDataBlockList.Count; i++)
                {
                    binaryFileWriter.UpdateDataComDataBlockCrc(GetComDataBlockOffset(i));
                }
                binaryFileWriter.Flush();
                ret = true;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when rewriting scan interval" );
            }
            return ret;
        }

        #endregion

        #region interfance&reuseable methods

        /// <summary>
        /// Resumes writing a file that was not closed cleanly. It reads the headers with
        /// continueWrite so the channels start at the next number after the stored data. A provider
        /// without a side file of its own reloads the stored marks from the one the interrupted
        /// writer left, so that new marks are appended after them. It records the block positions
        /// before closing the reader, then reopens the file for writing at those positions.
        /// </summary>
        public bool OpenContinueWriter(string path, int maxDataNum)
        {
            bool ret = false;
            this.path = path;
            // With continueWrite, CreateChWithBlocks starts the channels at the number after the
            // last stored scan, and maxDataNum sizes the buffer.
            if (OpenReader(path) && ReadMainInfo(true, maxDataNum))
            {
                long comChannelBlockPos, comDataBlockPos, dataStartPos;
                // The block positions are taken from the reader before it closes, so that they can
                // be given to the reopened writer.
                binaryFileReader.GetBlockPos(out comChannelBlockPos, out comDataBlockPos, out dataStartPos);
                CloseReader();
                if (!System.IO.File.Exists(markTempFilePath) && System.IO.File.Exists(path + ".mrk"))
                {
                    // The side file starts with its mark block. OpenWriter keeps the file once
                    // markTempFilePath names it.
                    markTempFilePath = path + ".mrk";
                    binaryFileReader.Open(markTempFilePath);
                    binaryFileReader.comMarkBlockPos = 0;
                    byte[] bytes;
                    int markInfoBlockResult, markBlockResult;
                    binaryFileReader.ReadComMarkBlockBytes(out bytes);
                    binaryFileReader.ParseComMarkBlockBytes(bytes, out comMarkBlock, out markInfoBlockResult, out markBlockResult);
                    FileMarkNum = (long)comMarkBlock.markInfoBlock.markNum;
                    ReadMark(0);
                    // Setting lastWriteMarkPos to the reloaded count keeps WriteTextMark from
                    // writing these marks again.
                    lastWriteMarkPos = marks.Count;
                    CloseReader();
                }
                // The private overload opens both writers and then hands them the recorded block
                // positions.
                ret = OpenWriter(path, comChannelBlockPos, comDataBlockPos, dataStartPos);
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when opening continue writer");
            }

            return ret;
        }

        /// <summary>
        /// Restores the main file from a leftover side file. The main file is cut at the position
        /// of its mark block, and the side file's contents are written there, replacing any old
        /// mark block. The side file is deleted once its contents stand in the main file. Nothing
        /// happens when no side file exists.
        /// </summary>
        public void RecoverFile(string mainFilePath, string markFilePath)
        {
            if (System.IO.File.Exists(markFilePath))
            {
                OpenReader(mainFilePath);
                // comMarkBlockPos is taken from the reader after ReadMainInfo has parsed the
                // headers.
                ReadMainInfo();

                long comMarkBlockPos = binaryFileReader.comMarkBlockPos;
                CloseReader();

                // merge file
                System.IO.FileStream markFs = new System.IO.FileStream(markFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                byte[] bytes = new byte[markFs.Length];
                markFs.Read(bytes, 0, (int)markFs.Length);
                markFs.Close();

                System.IO.FileStream mainFs = new System.IO.FileStream(mainFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Write);
                // The length is set one byte past the mark block position and writing starts at
                // that position. A non-empty side file therefore overwrites that extra byte with
                // its first byte, and the rest of its bytes extend the file.
                mainFs.SetLength(comMarkBlockPos + 1);
                mainFs.Seek(comMarkBlockPos, System.IO.SeekOrigin.Begin);
                mainFs.Write(bytes, 0, bytes.Length);
                mainFs.Close();
                System.IO.File.Delete(markFilePath);
            }
        }

        /// <summary>
        /// 读取文件信息
        /// </summary>
        /// <param name="continueWrite">标志位，标示读取文件是否用于意外中断的追加写</param>
        /// <returns></returns>
        public bool ReadMainInfo(bool continueWrite = false, int maxDataNum = -1)
        {
            // Parses the id, info, group and channel blocks in order, each only if every earlier
            // step passed. A zero result code from any parse counts as failure. After that the
            // data block list is walked.
            bool ret = true;
            //头部信息读取
            try
            {
                byte[] bytes;
                binaryFileReader.ReadFileIdBlockbytes(out bytes);
                int fileIdBlockResult;
                int idBlockResult;
                binaryFileReader.ParseFileIdBlockBytes(bytes, out fileIdBlock, out fileIdBlockResult, out idBlockResult);
                if (fileIdBlockResult == 0 || idBlockResult == 0)
                {
                    ret = false;
                }

                if (ret)
                {
                    if (!CheckFormatMark(fileIdBlock.formatMark))
                    {
                        ret = false;
                    }
                }

                if (ret)
                {
                    byte[] fileInfoBytes;
                    binaryFileReader.ReadFileInfoBlockBytes(out fileInfoBytes);
                    int fileInfoBlockResult;
                    int infoBlockResult;
                    binaryFileReader.ParseFileInfoBlockBytes(fileInfoBytes, out fileInfoBlock, out fileInfoBlockResult, out infoBlockResult);
                    if (fileInfoBlockResult == 0 || infoBlockResult == 0)
                    {
                        ret = false;
                    }
                }

                if (ret)
                {
                    byte[] groupInfoBytes;
                    binaryFileReader.ReadComGroupBlockBytes(out groupInfoBytes);
                    int comGroupBlockResult;
                    int singleGroupResult;
                    binaryFileReader.ParseComGroupBlockBytes(groupInfoBytes, out comGroupBlock, out comGroupBlockResult, out singleGroupResult);
                    if (comGroupBlockResult == 0 || singleGroupResult == 0)
                    {
                        ret = false;
                    }
                }

                if (ret)
                {
                    byte[] channelInfoBytes;
                    binaryFileReader.ReadComChannelBlockBytes(out channelInfoBytes);
                    int comChBlockResult;
                    int channelBlockResult;
                    binaryFileReader.ParseComChannelBlockBytes(channelInfoBytes, out comChannelBlock, out comChBlockResult, out channelBlockResult);
                    if (comChBlockResult == 0 || channelBlockResult == 0)
                    {
                        ret = false;
                    }
                }

                if (ret)
                {
                    ret = ReadComDataBlockList(out comDataBlockList);
                }

                if (ret)
                {
                    // Channels and tags are rebuilt first because ConstructDisplaySetting reads
                    // the rebuilt tags for channel numbers and decimal points.
                    CreateChWithBlocks(continueWrite, maxDataNum);
                    ConstructDisplaySetting();
                    index = (int)fileInfoBlock.startFileNo;
                    startGuid = fileInfoBlock.startGUID;
                    fileGuid = fileInfoBlock.fileGUID;
                    // The model code is decoded as ASCII and the header text as Unicode, matching
                    // the encodings MakeFileInfoBlock used.
                    modelCode = GetStrFromUtf8ByteArray(fileInfoBlock.modelCode, System.Text.Encoding.ASCII);
                    fileHeaderStr = GetStrFromUtf8ByteArray(fileInfoBlock.fileHeader, System.Text.Encoding.Unicode);
                    // Writing resumes after the last stored number: a last block starting at 150
                    // with 50 scans gives 200.
                    nextWriteDataPos = GetEndDataNo()+1;
                }

            }
            catch(Exception e)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when reading main file info: " + e.Message );
            }

            return ret;
        }

        /// <summary>
        /// Reads only the id block and the data blocks, skipping the info, group and channel
        /// blocks, to report the count, interval and time span without building channels.
        /// </summary>
        public bool ReadDataFileInfo(out int dataNum, out double interval, out DateTime startTime, out DateTime endTime)
        {
            bool ret = true;

            dataNum = 0;
            // These defaults are what the caller gets on failure.
            interval = 1.0;
            startTime = DateTime.MinValue;
            endTime = DateTime.MinValue;
            try
            {
                byte[] bytes;
                binaryFileReader.ReadFileIdBlockbytes(out bytes);
                int fileIdBlockResult;
                int idBlockResult;
                binaryFileReader.ParseFileIdBlockBytes(bytes, out fileIdBlock, out fileIdBlockResult, out idBlockResult);
                if (fileIdBlockResult == 0 || idBlockResult == 0)
                {
                    ret = false;
                }

                if (ret)
                {
                    if (!CheckFormatMark(fileIdBlock.formatMark))
                    {
                        ret = false;
                    }
                }

                if (ret)
                {
                    binaryFileReader.SkipToComDataBlock();
                    ret = ReadComDataBlockList(out comDataBlockList);
                }

                if (ret)
                {
                    dataNum = (int)GetDataNum();
                    // The interval is stored in microseconds: 500,000 becomes 0.5 s.
                    interval =  comDataBlockList.First().dataInfoBlock.scanInterval/1000.0/1000.0;
                    startTime = GetDateTime(comDataBlockList.First().dataInfoBlock.startTime);
                    // The end time is that of the last scan: 100 scans at 0.5 s end 49.5 s after
                    // the start.
                    endTime = startTime.AddSeconds(interval * (dataNum - 1));
                }
            }
            catch (Exception e)
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when reading data file info: " + e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Continues recording at startNo. A gap after NextNo is filled with a lack block, a new
        /// data block is started at startNo, and after a gap the writer is reopened from the file.
        /// </summary>
        public bool ExtendProvider(long startNo, int maxDataNum)
        {
            bool ret = false;
            // A startNo before NextNo is refused with false, and nothing changes.
            if (startNo >= NextNo)
            {
                if (startNo > NextNo)
                {
                    nextWriteDataPos = startNo;
                    // For example, with NextNo 100 and startNo 150, the lack block covers
                    // 100..149, which is 50 numbers.
                    AddNewLackComDataBlock(startNo-1);
                }

                AddNewComDataBlock(startNo);

                // The new block's count is 0, so after the reopen GetEndDataNo is startNo - 1 and
                // the continue read starts the channels at startNo. For example, 150 + 0 - 1 = 149
                // and the channels restart at 150.
                if (startNo > NextNo)
                {
                    //reopen writer        
                    CloseWriter();
                    OpenContinueWriter(path, maxDataNum);
                    this.maxDataNum = maxDataNum;
                }

                ret = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Unable jump to when start No little then next No.");
            }
            return ret;
        }

        public long GetDataNum() 
        {
            // Counts every number between the first and last stored, lack blocks included: data
            // 0..99 followed by a lack block 100..149 gives 150.
            return GetEndDataNo()+1 - GetStartDataNo(); 
        }

        #endregion

        #region privates methods

        /// <summary>
        /// 检查文档标记是否匹配
        /// </summary>
        /// <param name="mark"></param>
        /// <returns></returns>
        private bool CheckFormatMark(char[] mark)
        {
            // A null mark or one of a different length fails before any character is compared.
            bool ret = mark != null && mark.Length == formatMark.Length;
            for (int i = 0; ret && i < formatMark.Length; i++)
            {
                ret = mark[i] == formatMark[i];
            }
            return ret;
        }

        /// <summary>
        /// MakeBlocks
        /// </summary>
        /// <returns></returns>
        private int MakeBlocks()
        {
            // Builds the blocks that WriteInfo writes; the mark block is built separately when the
            // side file is created. The return value is always 0.
            int ret = 0;
            MakeFileIdBlock();
            MakeFileInfoBlock();
            MakeComGroupBlock();
            MakeComChannelBlock();
            MakeComDataBlockList();
            return ret;
        }

        /// <summary>
        ///  MakeBlockHeader
        /// </summary>
        /// <param name="size"></param>
        /// <param name="type"></param>
        /// <param name="footer"></param>
        /// <param name="kind"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        private SBlockHeader MakeBlockHeader(uint size, UInt16 type, UInt16 footer, BlockKind kind, BlockVersion version)
        {
            // Byte order, padding and header CRC start at zero here.
            SBlockHeader blockHeader = new SBlockHeader();
            blockHeader.size = size;
            blockHeader.type = type;
            blockHeader.footer = footer;
            blockHeader.kind = (UInt32)kind;
            blockHeader.version = (UInt32)version;
            blockHeader.byteOrder = 0;
            blockHeader.padding = 0;
            blockHeader.headerCrc = 0;
            return blockHeader;
        }

        private SBlockFooter MakeBlockFooter()
        {
            SBlockFooter blockFooter = new SBlockFooter();
            blockFooter.bodyCrc = 0;
            blockFooter.padding = new ushort[3];

            return blockFooter;
        }

        /// <summary>
        /// MakeFileIdBlock
        /// </summary>
        /// <returns></returns>
        private int MakeFileIdBlock()
        {
            int ret = 0;
            fileIdBlock = new SFileIDBlock();
            // The block size is the marshalled size of the struct.
            fileIdBlock.blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SFileIDBlock)), 0, 1, BlockKind.BLK_FileId, BlockVersion.R10101);
            fileIdBlock.blockFooter = MakeBlockFooter();
            fileIdBlock.formatMark = formatMark;
            return ret;
        }

        /// <summary>
        /// MakeFileInfoBlock
        /// </summary>
        /// <returns></returns>
        private int MakeFileInfoBlock()
        {
            int ret = 0;
            fileInfoBlock = new SFileInfoBlock();
            fileInfoBlock.blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SFileInfoBlock)), 0, 1, BlockKind.BLK_FileInfo, BlockVersion.R10101);
            fileInfoBlock.blockFooter = MakeBlockFooter();

            fileInfoBlock.fileGUID = fileGuid;
            fileInfoBlock.startGUID = startGuid;
            fileInfoBlock.startFileNo = (UInt64)index;
            fileInfoBlock.startFactor = 0;
            fileInfoBlock.stopFactor = 0;
            // Creation time and last write time both start as OriginTime; WriteScanData and
            // RewriteInterval update the last write time later.
            fileInfoBlock.creationTime = GetTime(OriginTime);
            fileInfoBlock.lastWriteTime = GetTime(OriginTime);
            // The header text keeps at most 30 characters in 96 bytes and the model code at most
            // 15 in 16, both as zero-padded UTF-8.
            fileInfoBlock.fileHeader = GetUtf8BytesFromStr(FileHeaderStr, System.Text.Encoding.Unicode, 96, 30);
            fileInfoBlock.modelCode = GetUtf8BytesFromStr(modelCode, System.Text.Encoding.ASCII, 16, 15);
            return ret;
        }

        /// <summary>
        /// MakeChannelBlock
        /// </summary>
        /// <returns></returns>
        private int MakeComChannelBlock()
        {
            int ret = 0;

            uint comChannelBlockSize=0;
            comChannelBlock = new SComChannelBlock();
            // One channel block per tag, indexed 0..TagNum-1 through chIndex.
            comChannelBlock.channelBlocks = new SChannelBlock[TagNum];
            for (int i = 0; i < TagNum; i++)
            {
                IChannel channel = GetChannel(i);
                comChannelBlock.channelBlocks[i].chIndex = (UInt16)i;
                //升级后，仪器内部缩放后无实际的通道，仅只日志中存放实际的通道，通过原通道信息进行缩放。
                comChannelBlock.channelBlocks[i].chNo =  (uint)channel.GetTagInfo().channelInfo.no;
                comChannelBlock.channelBlocks[i].logType = 0;
                comChannelBlock.channelBlocks[i].decimalPos = (byte)channel.GetDeciPos();
                comChannelBlock.channelBlocks[i].unit = GetUtf8BytesFromStr(channel.GetUnit(), System.Text.Encoding.Unicode, 24, 8);
                comChannelBlock.channelBlocks[i].channelName = GetUtf8BytesFromStr(channel.GetTagInfo().tagNo, System.Text.Encoding.Unicode, 48, 15);
                comChannelBlock.channelBlocks[i].tagName = GetUtf8BytesFromStr(channel.GetTagInfo().tagComment, System.Text.Encoding.Unicode, 96, 30);
                TagInfo tag = channel.GetTagInfo();
                // Limits and alarm values are stored as signed integers scaled by 10^decimalPoint and
                // rounded. For example, 12.34 with 2 decimals is stored as 1234. CreateChWithBlocks
                // divides by the same factor.
                double factor = Math.Pow(10, tag.decimalPoint);
                // Negative values pass through int: -5.5 with 1 decimal gives -55, stored as the
                // uint 0xFFFFFFC9, and the int cast in CreateChWithBlocks gives back -55.
                comChannelBlock.channelBlocks[i].scaleLower = (uint)(int)Math.Round(tag.channelInfo.min * factor);
                comChannelBlock.channelBlocks[i].scaleUpper = (uint)(int)Math.Round(tag.channelInfo.max * factor);
                // The mantissa fields carry devChNo and devIndex, and CreateChWithBlocks reads
                // them back from the same fields.
                comChannelBlock.channelBlocks[i].mantissaLower = (uint)channel.GetTagInfo().devChNo;
                comChannelBlock.channelBlocks[i].mantissaUpper = (uint)channel.GetTagInfo().devIndex;
                comChannelBlock.channelBlocks[i].exponentLower = 1;
                comChannelBlock.channelBlocks[i].exponentUpper = 1;
                comChannelBlock.channelBlocks[i].lowValueStr = new byte[16];
                comChannelBlock.channelBlocks[i].highValueStr = new byte[16];
                comChannelBlock.channelBlocks[i].alarmSetting = new SAlarmSetting[4];
                // Four alarm slots, each taking its kind and its value scaled like the limits.
                for (int j = 0; j < 4; j++)
                {
                    comChannelBlock.channelBlocks[i].alarmSetting[j].kind = (byte)tag.channelInfo.alarmTypes[j];
                    comChannelBlock.channelBlocks[i].alarmSetting[j].pad = new byte[3];
                    comChannelBlock.channelBlocks[i].alarmSetting[j].value = (uint)(int)Math.Round(tag.channelInfo.alarmValues[j] * factor);
                    comChannelBlock.channelBlocks[i].alarmSetting[j].color = 0;
                }
                comChannelBlock.channelBlocks[i].blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(comChannelBlock.channelBlocks[i]), 0, 1, BlockKind.BLK_Channel, BlockVersion.R10101);
                comChannelBlock.channelBlocks[i].blockFooter = MakeBlockFooter();

                comChannelBlockSize += comChannelBlock.channelBlocks[i].blockHeader.size;
            }
            // The container size is the sum of the channel block sizes plus one SBlockHeader.
            comChannelBlock.blockHeader = MakeBlockHeader((uint)(comChannelBlockSize + System.Runtime.InteropServices.Marshal.SizeOf(typeof(SBlockHeader))), 1, 0, BlockKind.BLK_COM_Channel, BlockVersion.R10101);

            return ret;
        }

        /// <summary>
        /// MakeComDataBlock
        /// </summary>
        /// <returns></returns>
        private int MakeComDataBlockList()
        {
            int ret = 0;

            // The list is reset to a single empty block, so whatever was loaded before is dropped.
            SComDataBlock comDataBlock = CreateComDataBlock();
            comDataBlockList = new List<SComDataBlock>();
            comDataBlockList.Add(comDataBlock);

            // The first scan WriteScanData writes is OriginNo.
            nextWriteDataPos = OriginNo;

            return ret;
        }

        /// <summary>
        /// Builds an empty data block that starts at OriginNo and OriginTime. AddNewComDataBlock
        /// and AddNewLackComDataBlock then override its number, time and index.
        /// </summary>
        private SComDataBlock CreateComDataBlock()
        {
            SComDataBlock comDataBlock = new SComDataBlock();
            comDataBlock.dataInfoBlock = new SDataInfoBlock();
            comDataBlock.scanInfoBlock = new SScanInfoBlock();

            comDataBlock.dataInfoBlock.recordKind = 0;
            comDataBlock.dataInfoBlock.padding_1 = new byte[3];
            comDataBlock.dataInfoBlock.dataBlockNo = 0;
            // The interval is stored in microseconds, so 0.5 s becomes 500,000.
            comDataBlock.dataInfoBlock.scanInterval = (uint)(Interval * 1000 * 1000);
            comDataBlock.dataInfoBlock.dataNum = 0;
            comDataBlock.dataInfoBlock.startTime = GetTime(OriginTime);
            comDataBlock.dataInfoBlock.startTimeUnderMicroSec = GetTimeUnderMicro(OriginTime);
            comDataBlock.dataInfoBlock.padding_2 = new byte[4];
            comDataBlock.dataInfoBlock.startSerial = (ulong)OriginNo;
            comDataBlock.dataInfoBlock.triggerSerial = (ulong)OriginNo;
            comDataBlock.dataInfoBlock.blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SDataInfoBlock)), 0, 1, BlockKind.BLK_DataInfo, BlockVersion.R10101);
            comDataBlock.dataInfoBlock.blockFooter = MakeBlockFooter();

            comDataBlock.scanDataBlockHeader = MakeBlockHeader(0, 0, 0, BlockKind.BLK_ScanData, BlockVersion.R10101);

            comDataBlock.scanInfoBlock.chNum = (UInt16)TagNum;
            comDataBlock.scanInfoBlock.padding = new byte[2];
            comDataBlock.scanInfoBlock.dataSize = (uint)GetScanSize();
            comDataBlock.scanInfoBlock.scan_Info = new SScan_Info[TagNum];

            // The scan info size is 0x28 plus 16 per channel: 4 channels give 40 + 64 = 104.
            comDataBlock.scanInfoBlock.blockHeader = MakeBlockHeader((uint)(0x28 + comDataBlock.scanInfoBlock.chNum * 16), 0, 1, BlockKind.BLK_ScanInfo, BlockVersion.R10101);
            comDataBlock.scanInfoBlock.blockFooter = MakeBlockFooter();

            // Channel 0 decides the status flag for all channels; with no channel 0 the value is
            // null, which counts as no status.
            bool? dataStatus = GetChannel(0)?.DataStatusExist;
            for (int i = 0; i < comDataBlock.scanInfoBlock.chNum; i++)
            {
                IChannel channel = GetChannel(i);
                comDataBlock.scanInfoBlock.scan_Info[i].chIndex = (UInt32)i;
                comDataBlock.scanInfoBlock.scan_Info[i].type = (UInt32)channel.GetDataType();
                // 0 when a status exists, otherwise -1 cast to uint, which is uint.MaxValue;
                // CreateChWithBlocks tests for that exact value.
                comDataBlock.scanInfoBlock.scan_Info[i].statusOffset = (uint)((dataStatus == true) ? 0 : -1);
                comDataBlock.scanInfoBlock.scan_Info[i].dataOffset = 0;
            }

            // The header blocks of an empty data block, as WriteScanData, ReadData and
            // AddNew*ComDataBlock size it.
            comDataBlock.blockHeader = MakeBlockHeader((uint)(176 + TagNum * 16), 1, 0, BlockKind.BLK_COM_Data, BlockVersion.R10101);
            return comDataBlock;
        }

        /// <summary>
        /// MakeComGroupBlock
        /// </summary>
        /// <returns></returns>
        private int MakeComGroupBlock()
        {
            int ret = 0;
            uint comGroupBlockSize = 0;
            // One single-group block is written for each group in DispSetting.
            int groupNum = DispSetting.groups.Count();
            comGroupBlock.comSingleGroup = new SComSingleGroupBlock[groupNum];

            // Maps each channel number to its decimal count, so wave scales can be stored as
            // integers like the channel limits.
            Dictionary<long, int> chInfo = new Dictionary<long, int>();
            for (int k = 0; k < TagNum; k++)
            {
                chInfo[tags[k].channelInfo.no] = tags[k].channelInfo.decimalPoint;
            }

            for (int i = 0; i < groupNum; i++)
            {
                int waveNum = 0;
                // A group not in use is written with zero waves.
                if (DispSetting.groups[i].use)
                {
                    waveNum = DispSetting.groups[i].waves.Count();
                }
                comGroupBlock.comSingleGroup[i].groupInfoBlock.waveNum = (uint)waveNum;
                comGroupBlock.comSingleGroup[i].groupInfoBlock.padding = new byte[4];
                comGroupBlock.comSingleGroup[i].groupInfoBlock.groupName = GetUtf8BytesFromStr(DispSetting.groups[i].groupName, System.Text.Encoding.Unicode, 64, 20);
                comGroupBlock.comSingleGroup[i].groupInfoBlock.blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SGroupInfoBlock)), 0, 1, BlockKind.BLK_GroupInfo, BlockVersion.R10101);
                comGroupBlock.comSingleGroup[i].groupInfoBlock.blockFooter = MakeBlockFooter();
                uint waveInfoBlockSize = comGroupBlock.comSingleGroup[i].groupInfoBlock.blockHeader.size;

                comGroupBlock.comSingleGroup[i].waveInfoBlocks = new SWaveInfoBlock[waveNum];

                for (int j = 0; j < waveNum; j++)
                {
                    WaveSetting waveSetting = DispSetting.groups[i].waves[j];
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].show = System.Convert.ToByte(waveSetting.use);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].padding01 = 0;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].format = (UInt16)(waveSetting.format);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].chIndex = (UInt32)waveSetting.logicalChNo;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].yAxisNo = (UInt16)waveSetting.yAxis.no;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].yAxisMode = (UInt16)waveSetting.yAxis.mode;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].yAxisType = (UInt16)(waveSetting.yAxis.type);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].yAxisTitleMode = (UInt16)(waveSetting.yAxis.titleMode);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].yAxisTitle = GetUtf8BytesFromStr(waveSetting.yAxis.title, System.Text.Encoding.Unicode, 96, 24);

                    long scaleMin = 0, scaleMax = 0, zoneMin = 0, zoneMax = 0; 
                    // Scale and zone values are multiplied by 10^decimals and truncated toward
                    // zero, not rounded: 12.345 with 2 decimals gives 1234. A wave whose channel
                    // is not among the tags stores zeros.
                    if (chInfo.ContainsKey(waveSetting.logicalChNo))
                    {
                        double factor = Math.Pow(10, chInfo[waveSetting.logicalChNo]);
                        scaleMin = (long)(waveSetting.scaleMin * factor);
                        scaleMax = (long)(waveSetting.scaleMax * factor);
                        zoneMin = (long)(waveSetting.zoneMin * factor);
                        zoneMax = (long)(waveSetting.zoneMax * factor);
                    }
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].scaleMin = scaleMin;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].scaleMax = scaleMax;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].zoneMin = zoneMin;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].zoneMax = zoneMax;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].tripsValue = waveSetting.yAxis.tripValue;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].tripsColor = new UInt32[4];
                    // One color per trip entry of the wave's axis, written into a four-slot array.
                    for (int k = 0; k < waveSetting.yAxis.tripColor.Length; k++)
                    {
                        comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].tripsColor[k] = ConvertColorValueToUInt32(waveSetting.yAxis.tripColor[k]);
                    }
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].tripShow = new byte[4];
                    for (int k = 0; k < 4; k++)
                    {
                        comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].tripShow[k] = System.Convert.ToByte(waveSetting.yAxis.tripUse[k]);
                    }
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].color = ConvertColorValueToUInt32(waveSetting.color);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].padding02 = new byte[7];
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].gridUse = Convert.ToByte(waveSetting.yAxis.gridUse);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].gridValue = (long)waveSetting.yAxis.gridValue;
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SWaveInfoBlock)), 0, 1, BlockKind.BLK_GroupWave, BlockVersion.R10101);
                    comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].blockFooter = MakeBlockFooter();

                    waveInfoBlockSize += comGroupBlock.comSingleGroup[i].waveInfoBlocks[j].blockHeader.size;
                }

                // The group size is one SBlockHeader plus its info block and wave blocks, and
                // these sizes are summed into the container size.
                comGroupBlock.comSingleGroup[i].blockHeader = MakeBlockHeader((uint)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SBlockHeader)) + waveInfoBlockSize), 1, 0, BlockKind.BLK_COM_SingleGroup, BlockVersion.R10101);

                comGroupBlockSize += comGroupBlock.comSingleGroup[i].blockHeader.size;
            }
            comGroupBlock.blockHeader = MakeBlockHeader((uint)(comGroupBlockSize + System.Runtime.InteropServices.Marshal.SizeOf(typeof(SBlockHeader))), 1, 0, BlockKind.BLK_COM_Group, BlockVersion.R10101);
            return ret;
        }

        /// <summary>
        /// MakeComMarkBlock
        /// </summary>
        /// <returns></returns>
        private int MakeComMarkBlock()
        {
            int ret = 0;

            // The count is the number of marks when the side file is created; WriteTextMark later
            // passes the size and count through UpdateMarkInfo.
            comMarkBlock.markInfoBlock.startMarkNo = 0;
            comMarkBlock.markInfoBlock.markNum = (uint)marks.Count;
            comMarkBlock.markInfoBlock.padding = 0;
            comMarkBlock.markInfoBlock.blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SMarkInfoBlock)), 0, 1, BlockKind.BLK_MarkInfo, BlockVersion.R10101);
            comMarkBlock.markInfoBlock.blockFooter = MakeBlockFooter();

            comMarkBlock.blockHeader = MakeBlockHeader(0, 0, 1, BlockKind.BLK_COM_Mark, BlockVersion.R10101);

            return ret;
        }

        private int MakeTextMarkBlock(DataMark dataMark, out STextMarkBlock textMarkBlock)
        {
            int ret = 0;
            textMarkBlock = new STextMarkBlock();

            textMarkBlock.time = GetTime(dataMark.time);
            textMarkBlock.dateTime = GetTime(dataMark.dataTime);
            textMarkBlock.markNo = (UInt64)dataMark.dataNo;
            textMarkBlock.groupId = (UInt64)dataMark.groupMask;
            // Every mark gets the same fixed user-name text, up to 15 characters in 48 bytes.
            textMarkBlock.userName = GetUtf8BytesFromStr("Username", System.Text.Encoding.Unicode, 48, 15);
            textMarkBlock.kind = 0;
            textMarkBlock.padding = new byte[7];
            // The label keeps at most 20 characters in 64 bytes of zero-padded UTF-8.
            textMarkBlock.message = GetUtf8BytesFromStr(dataMark.label, System.Text.Encoding.Unicode, 64, 20);
            textMarkBlock.blockHeader = MakeBlockHeader((uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(STextMarkBlock)), 0, 1, BlockKind.BLK_StringMark, BlockVersion.R10101);
            textMarkBlock.blockFooter = MakeBlockFooter();
            return ret;
        }
        #endregion
        
        /// <summary>
        /// Appends every buffered scan from nextWriteDataPos through the buffer end to the current
        /// data block. It then rewrites that block's size and count and refreshes the CRCs. Numbers
        /// already dropped from the buffer are only logged. Returns 0.
        /// </summary>
        private int WriteScanData()
        {
            // write sacanData
            int resultVal = 0;
            byte[] scanData = null;
            ArrayList scanDatas = new ArrayList();
            long bufStartNo, bufEndNo;
            GetDataRange(out bufStartNo, out bufEndNo);
            // Numbers between nextWriteDataPos and the buffer start are only reported in the log.
            if (nextWriteDataPos < bufStartNo)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format( "WriteScanData data lack happened. nextWriteDataPos:{0}, buffer startNo:{1}, endNo:{2}, lack data num:{3}", nextWriteDataPos, bufStartNo, bufEndNo, bufStartNo - nextWriteDataPos));
            }
            for (long i = nextWriteDataPos; i < bufEndNo + 1; i++)  
            {
                scanData = GetScanData(i);
                // Each scan is padded with zeros to a multiple of 8 bytes: 20 bytes get 4 more and
                // become 24, while 16 bytes stay as they are.
                int dataPadding = 8 - (scanData.Length % 8);
                if (dataPadding < 8)
                {
                    byte[] tmp = new byte[dataPadding];
                    byte[] cont = new byte[scanData.Length + dataPadding];
                    scanData.CopyTo(cont, 0);
                    tmp.CopyTo(cont, scanData.Length);
                    scanData = cont;
                }
                scanDatas.Add(scanData);
            }

            // scanData is null only when no scan was collected. In that case nothing, not even
            // the write time, is updated.
            if (scanData != null)
            {
                // For example, with nextWriteDataPos 100 and the buffer ending at 149, 50 scans
                // are counted into the file and block totals.
                long lastDataNum = bufEndNo + 1 - nextWriteDataPos;
                fileDataNum += lastDataNum;
                currentBlockDataNum += lastDataNum;
                nextWriteDataPos = bufEndNo + 1;
                SScanDataBlock scanDataBlock;
                scanDataBlock = new SScanDataBlock();
                scanDataBlock.scanDatas = scanDatas;

                STimeType writeTime = GetTime(DateTime.Now);

                binaryFileWriter.WriteScanDataBlock(scanDataBlock);
                binaryFileWriter.UpdateLastWriteTime(writeTime);
                // The size is the header plus all scans in the block, using the last scan's padded
                // length for every scan: 4 tags and 100 scans of 24 bytes give 240 + 2400 = 2640.
                uint blockSize = (uint)(176 + TagNum * 16 + currentBlockDataNum * scanData.Length);
                // The scan data part alone: 24 header bytes plus 2400 scan bytes gives 2424.
                uint scanDataBlockSize = 24 + (uint)(currentBlockDataNum * scanData.Length);
                // Size and count are rewritten at the last block's offset, which is the sum of the
                // sizes of the blocks before it.
                binaryFileWriter.UpdateDataInfo(blockSize, (uint)currentBlockDataNum, TagNum, scanDataBlockSize, GetComDataBlockOffset(comDataBlockList.Count - 1));
                // CRCs are refreshed only after the size, count and time fields have changed.
                binaryFileWriter.UpdateMainCrc();
                binaryFileWriter.UpdateDataComDataBlockCrc(GetComDataBlockOffset(comDataBlockList.Count - 1));

                //update last data block
                SComDataBlock comDataBlock = comDataBlockList.Last();
                // The in-memory header size is kept in step so that later GetComDataBlockOffset
                // sums match the file.
                comDataBlock.blockHeader.size = blockSize;
                comDataBlockList[comDataBlockList.Count - 1] = comDataBlock;

                //allocate a new comData Block when this one is too big
                if (blockSize > MaxBlockSize)
                {
                    // The new block starts at the next number to be written, with its count reset
                    // to 0.
                    AddNewComDataBlock(this.nextWriteDataPos);
                }
                binaryFileWriter.Flush();
            }

            return resultVal;
        }

        private int WriteTextMark()
        {
            int ret = 0;
            STextMarkBlock textMarkBlock;
            textMarkBlock = new STextMarkBlock();

            // Only marks from lastWriteMarkPos on are written: with 3 marks written before and 5
            // now, marks 3 and 4 are appended.
            int currentMarkNum = marks.Count;
            for (int i = lastWriteMarkPos; i < currentMarkNum; i++)
            {
                MakeTextMarkBlock(marks[i], out textMarkBlock);
                binaryMarkFileWriter.WriteTextMarkBlock(textMarkBlock);
            }
            lastWriteMarkPos = currentMarkNum;
            // The size and count cover all marks, so the example stores a count of 5 and a size of
            // one header, one info block and 5 text mark blocks.
            binaryMarkFileWriter.UpdateMarkInfo((uint)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SBlockHeader)) + System.Runtime.InteropServices.Marshal.SizeOf(typeof(SMarkInfoBlock)) + System.Runtime.InteropServices.Marshal.SizeOf(typeof(STextMarkBlock)) * marks.Count), (uint)marks.Count);
            binaryMarkFileWriter.UpdateMarkCrc();

            fileMarkNum = currentMarkNum;

            return ret;
        }

        private int CreateChWithBlocks(bool continueWrite, int maxDataNum)
        {
            int ret = 0;

            // Tags are rebuilt from the channel blocks, replacing any earlier list.
            tags = new List<TagInfo>();
            // This local count shadows TagNum and is the number of stored channel blocks.
            int TagNum = comChannelBlock.channelBlocks.Length;
            for (int i = 0; i < TagNum; i++)
            {
                TagInfo tag = new TagInfo();
                tag.index = (Int16)comChannelBlock.channelBlocks[i].chIndex;
                // Text fields are zero-padded UTF-8, so the zeros are removed after decoding.
                tag.tagNo = System.Text.Encoding.UTF8.GetString(comChannelBlock.channelBlocks[i].channelName).Replace("\0", "");
                tag.tagComment = System.Text.Encoding.UTF8.GetString(comChannelBlock.channelBlocks[i].tagName).Replace("\0", "");
                tag.decimalPoint = comChannelBlock.channelBlocks[i].decimalPos;

                tag.channelInfo.no = (int)comChannelBlock.channelBlocks[i].chNo;
                tag.channelInfo.decimalPoint = comChannelBlock.channelBlocks[i].decimalPos;
                tag.channelInfo.unit = System.Text.Encoding.UTF8.GetString(comChannelBlock.channelBlocks[i].unit).Replace("\0", "");

                // The data type is taken from the first data block's scan info for each channel.
                tag.dataType = (int)comDataBlockList[0].scanInfoBlock.scan_Info[i].type;
                tag.devChNo = (int)comChannelBlock.channelBlocks[i].mantissaLower;
                tag.devIndex = (Int16)comChannelBlock.channelBlocks[i].mantissaUpper;

                // Divides by 10^decimals and casts to int first, so 0xFFFFFFC9 with 1 decimal
                // gives -55 × 0.1 = -5.5.
                double factor = Math.Pow(10, -tag.channelInfo.decimalPoint);
                tag.channelInfo.min = (int)comChannelBlock.channelBlocks[i].scaleLower * factor; 
                tag.channelInfo.max = (int)comChannelBlock.channelBlocks[i].scaleUpper * factor; 
                // The range and original limits start equal to the stored limits.
                tag.channelInfo.rangeMin = tag.channelInfo.min;
                tag.channelInfo.rangeMax = tag.channelInfo.max;
                tag.channelInfo.origMin = tag.channelInfo.min;
                tag.channelInfo.origMax = tag.channelInfo.max;
                for (int j = 0; j < 4; j++)
                {
                    tag.channelInfo.alarmTypes[j] = comChannelBlock.channelBlocks[i].alarmSetting[j].kind;
                    tag.channelInfo.alarmValues[j] = (int)comChannelBlock.channelBlocks[i].alarmSetting[j].value * factor;
                }
                tags.Add(tag);
            }

            double interval = comDataBlockList[0].dataInfoBlock.scanInterval/1000.0/1000.0;
            long originNo = 0;
            DateTime originTime = DateTime.Now;
            if (continueWrite)
            {
                // On a continue write, numbering goes on after the last stored scan. For example,
                // a last block starting at 150 with 50 scans gives an originNo of 200.
                originNo = GetEndDataNo() + 1;
                // WriteScanData sizes the last block from this count, so it goes on from what
                // the block holds.
                currentBlockDataNum = comDataBlockList.Last().dataInfoBlock.dataNum;
                // The origin time is the last block's start plus its count times the interval: 120
                // scans at 0.5 s put it 60 s after that block's start.
                originTime = GetDateTime(comDataBlockList.Last().dataInfoBlock.startTime).AddSeconds(comDataBlockList.Last().dataInfoBlock.dataNum * interval);
            }
            else
            {
                originNo = (long)comDataBlockList[0].dataInfoBlock.startSerial;
                originTime = GetDateTime(comDataBlockList[0].dataInfoBlock.startTime);
                // When only reading, the buffer is sized to hold the whole file.
                maxDataNum = (int)GetDataNum();
            }

            bool hasDataStatus = true;
            // statusOffset is uint.MaxValue when CreateComDataBlock found no status, and then
            // channels are built without one.
            if (comDataBlockList[0].scanInfoBlock.scan_Info[0].statusOffset == uint.MaxValue) // unknow type.
            { 
                hasDataStatus = false;
            }
            this.CreateChannels(tags, originNo, originTime, interval, maxDataNum, hasDataStatus, false);


            // After reading, the file count is the stored number range, lack blocks included.
            FileDataNum = GetDataNum();

            return ret;
        }

        /// <summary>
        /// Splits the span from the epoch built below into whole seconds, milliseconds and
        /// microseconds, using the DateTime as given with no time-zone conversion. For example, a
        /// span of 12,345,678 ticks gives 1 s, 234 ms and 567 µs.
        /// </summary>
        private STimeType GetTime(DateTime dataTime)
        {
            STimeType time = new STimeType();
            System.DateTime startTimeStruct = new System.DateTime(1970, 1, 1, 0, 0, 0);
            TimeSpan ts = dataTime - startTimeStruct;
            double time1 = (ts.Ticks / TimeSpan.TicksPerSecond);
            double time2 = ts.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMillisecond;
            double time3 = ts.Ticks % TimeSpan.TicksPerSecond % TimeSpan.TicksPerMillisecond / TimeSpan.TicksPerMicrosecond;

            time.time = (ulong)time1;
            time.milliSecond = (uint)time2;
            time.microSecond = (uint)time3;
            return time;
        }

        private uint GetTimeUnderMicro(DateTime dataTime)
        {
            System.DateTime startTimeStruct = new System.DateTime(1970, 1, 1, 0, 0, 0);
            TimeSpan ts = dataTime - startTimeStruct;
            // The 100 ns ticks below one microsecond: 12,345,678 ticks leave 8.
            uint timeUnderMicro = (uint)(ts.Ticks % TimeSpan.TicksPerMillisecond % TimeSpan.TicksPerMicrosecond);
            return timeUnderMicro;

        }

        private DateTime GetDateTime(STimeType time)
        {
            DateTime startTimeStruct = new System.DateTime(1970, 1, 1, 0, 0, 0);
            // The reverse of GetTime, without the ticks below one microsecond: 1 s, 234 ms and 567
            // µs give 12,345,670 ticks after the epoch.
            TimeSpan ts = TimeSpan.FromTicks((long)time.time * TimeSpan.TicksPerSecond + time.milliSecond * TimeSpan.TicksPerMillisecond + time.microSecond * TimeSpan.TicksPerMicrosecond);
            return startTimeStruct + ts;
        }

        /// <summary>
        /// Encodes at most maxLength characters with the given encoding, converts the result to
        /// UTF-8, and returns exactly size bytes, truncated or zero-padded. For example, "AB" with
        /// a size of 16 becomes 'A', 'B' and 14 zero bytes, and an empty string becomes all zeros.
        /// </summary>
        private byte[] GetUtf8BytesFromStr(string UniStr, System.Text.Encoding encoding, int size, int maxLength)
        {
            byte[] bytesEmpty = new byte[size];

            byte[] bytesUni = null;
            int count = 0;
            if (UniStr.Length > 0)
            {
                // The buffer is sized for the whole string but only maxLength characters are
                // encoded into it, so its tail stays zero.
                byte[] bytes = new byte[encoding.GetByteCount(UniStr)];
                if (maxLength > UniStr.Length)
                {
                    maxLength = UniStr.Length;
                }
                encoding.GetBytes(UniStr, 0, maxLength, bytes, 0);
                // The zero tail converts to zero bytes in UTF-8 as well, so the result may be
                // longer than the encoded text.
                bytesUni = System.Text.Encoding.Convert(encoding, System.Text.Encoding.UTF8, bytes);
                count = bytesUni.Length;
            }

            if (count < size)
            {
                if (bytesUni != null && count > 0)
                {
                    Array.Copy(bytesUni, bytesEmpty, count);
                }

                for (int i = count; i < size; i++)
                {
                    bytesEmpty[i] = 0x00;
                }
            }
            else
            {
                // Text of size bytes or more is cut to size, leaving no zero terminator.
                Array.Copy(bytesUni, bytesEmpty,size);
            }
            return bytesEmpty;
        }

        /// <summary>
        /// Converts a zero-padded UTF-8 field into the given encoding and keeps the text before the
        /// first zero. The field must hold a zero: without one, IndexOf returns -1 and Substring
        /// throws, and ReadMainInfo catches and logs that.
        /// </summary>
        private string GetStrFromUtf8ByteArray(byte[] utf8ByteArray, System.Text.Encoding encoding)
        {
            byte[] uniByte = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, encoding, utf8ByteArray);
            string str = encoding.GetString(uniByte);
            return str.Substring(0, str.IndexOf('\0')); 
        }

        private UInt32 ConvertColorValueToUInt32(ColorValue color)
        {
            byte[] bytes = new byte[4];
            bytes[0] = (byte)color.R;
            bytes[1] = (byte)color.G;
            bytes[2] = (byte)color.B;
            bytes[3] = (byte)color.A;

            // Packs R, G, B and A into one value from the high byte down: R 255, G 0, B 128, A 255
            // give 0xFF0080FF.
            return (UInt32)((bytes[0] & 0xFF) << 24) | (UInt32)((bytes[1] & 0xFF) << 16) | (UInt32)((bytes[2] & 0xFF) << 8) | (UInt32)(bytes[3] & 0xFF); 
        }

        /// <summary>
        /// The reverse of ConvertColorValueToUInt32: 0xFF0080FF gives back R 255, G 0, B 128, A
        /// 255.
        /// </summary>
        private ColorValue ConvertUInt32ToColorValue(UInt32 value)
        {
            ColorValue color = new ColorValue();
            color.R = (int)((value >> 24) & 0xFF);
            color.G = (int)((value >> 16) & 0xFF);
            color.B = (int)((value >> 8) & 0xFF);
            color.A = (int)(value & 0xFF);
            return color;
        }

        /// <summary>
        /// Creates or truncates the side file and writes a mark block for the current marks into
        /// it. It returns 0 on success and 1 when an exception was logged.
        /// </summary>
        private int CreateMarkTempFile(string path)
        {
            int ret = 1;

            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                fs.Close();

                BinaryDataFileWriter tempWriter = new BinaryDataFileWriter();
                tempWriter.Open(path);

                MakeComMarkBlock();
                tempWriter.WriteComMarkBlock(comMarkBlock);
                tempWriter.Close();

                ret = 0;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error happened when creating mark temp file");
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds DispSetting from the parsed group block. Stored integer scales are divided by
        /// the channel's decimal factor, so it needs the tags that CreateChWithBlocks rebuilt.
        /// </summary>
        private void ConstructDisplaySetting()
        {
            int groupNum = comGroupBlock.comSingleGroup.Count();
            DispSetting = new DisplaySetting(DataHelper.NUM_Group, DataHelper.NUM_WavePerGroup);

            Dictionary<long, int> chInfo = new Dictionary<long, int>();
            for (int k = 0; k < TagNum; k++)
            {
                chInfo[tags[k].channelInfo.no] = tags[k].channelInfo.decimalPoint;
            }

            // Stored groups and waves beyond the DisplaySetting's fixed counts are ignored.
            for (int i = 0; i < groupNum && i < DataHelper.NUM_Group; i++)
            {
                SComSingleGroupBlock comSingleGroupBlock = comGroupBlock.comSingleGroup[i];
                DispSetting.groups[i].groupName = GetStrFromUtf8ByteArray(comSingleGroupBlock.groupInfoBlock.groupName, System.Text.Encoding.Unicode);
                UInt32 waveNum = comSingleGroupBlock.groupInfoBlock.waveNum;
                UInt32 usedWaveNum = 0;
                for (int j = 0; j < waveNum && j < DataHelper.NUM_WavePerGroup; j++)
                {
                    SWaveInfoBlock sWaveInfoBlock = comSingleGroupBlock.waveInfoBlocks[j];
                    DispSetting.groups[i].waves[j].use = System.Convert.ToBoolean(sWaveInfoBlock.show);
                    if (DispSetting.groups[i].waves[j].use)
                    {
                        usedWaveNum++;
                    }

                    DispSetting.groups[i].waves[j].logicalChNo = sWaveInfoBlock.chIndex;

                    double scaleMin = 0, scaleMax = 0, zoneMin = 0, zoneMax = 0; 
                    if(chInfo.ContainsKey(sWaveInfoBlock.chIndex))
                    {
                        // For example, 1234 stored for a channel with 2 decimals becomes 12.34; a
                        // wave whose channel is not found gets zeros.
                        double factor = Math.Pow(10, -chInfo[sWaveInfoBlock.chIndex]);
                        scaleMin = sWaveInfoBlock.scaleMin * factor;
                        scaleMax = sWaveInfoBlock.scaleMax * factor;
                        zoneMin = sWaveInfoBlock.zoneMin * factor;
                        zoneMax = sWaveInfoBlock.zoneMax * factor;
                    }
                    DispSetting.groups[i].waves[j].scaleMin = scaleMin;
                    DispSetting.groups[i].waves[j].scaleMax = scaleMax;
                    DispSetting.groups[i].waves[j].zoneMin = zoneMin;
                    DispSetting.groups[i].waves[j].zoneMax = zoneMax;
                    DispSetting.groups[i].waves[j].format = (DigitFormat)sWaveInfoBlock.format;
                    DispSetting.groups[i].waves[j].meterType = MeterType.DEFAULT;
                    DispSetting.groups[i].waves[j].color = ConvertUInt32ToColorValue(sWaveInfoBlock.color);
                    DispSetting.groups[i].waves[j].yAxis.no = (Int16)sWaveInfoBlock.yAxisNo;
                    DispSetting.groups[i].waves[j].yAxis.mode = (Int16)sWaveInfoBlock.yAxisMode;
                    DispSetting.groups[i].waves[j].yAxis.type = (AxisType)sWaveInfoBlock.yAxisType;
                    DispSetting.groups[i].waves[j].yAxis.titleMode = (TitleMode)sWaveInfoBlock.yAxisTitleMode;
                    DispSetting.groups[i].waves[j].yAxis.title = GetStrFromUtf8ByteArray(sWaveInfoBlock.yAxisTitle, System.Text.Encoding.Unicode);
                    // At most four trip entries are copied.
                    for (int k = 0; k < sWaveInfoBlock.tripShow.Count() && k < 4; k++)
                    {
                        DispSetting.groups[i].waves[j].yAxis.tripValue[k] = sWaveInfoBlock.tripsValue[k];
                        DispSetting.groups[i].waves[j].yAxis.tripUse[k] = System.Convert.ToBoolean(sWaveInfoBlock.tripShow[k]);
                        DispSetting.groups[i].waves[j].yAxis.tripColor[k] = ConvertUInt32ToColorValue(sWaveInfoBlock.tripsColor[k]);
                    }
                    DispSetting.groups[i].waves[j].yAxis.gridUse = Convert.ToBoolean(sWaveInfoBlock.gridUse);
                    DispSetting.groups[i].waves[j].yAxis.gridValue = sWaveInfoBlock.gridValue;
                }

                // A group counts as in use when at least one of its waves is shown.
                DispSetting.groups[i].use = Convert.ToBoolean(usedWaveNum);
            }
        }

        /// <summary>
        /// True when the buffer ends past the scans written to the file, or when there are more
        /// marks than the file holds.
        /// </summary>
        public bool NewDataOrMarkAdded
        {
            get
            {
                    long startNo, endNo;
                    GetDataRange(out startNo, out endNo);
                    // For example, a buffer ending at 149 with nextWriteDataPos 150 reports no new
                    // data.
                    return (endNo >= nextWriteDataPos) || Marks.Count > FileMarkNum;
            }
        }

        /// <summary>
        /// Opens both writers as the public OpenWriter does, then gives the main writer the block
        /// positions recorded from the existing file; the result reflects only the main open.
        /// </summary>
        private bool OpenWriter(string path, long comChannelBlockPos, long comDataBlockPos, long dataStartPos)
        {
            bool ret = OpenWriter(path);
            binaryFileWriter.UpdateBlockPos(comChannelBlockPos, comDataBlockPos, dataStartPos);
            return ret;
        }

        private long GetStartDataNo()
        {
            // First() throws on an empty list, so the data methods need the block list loaded or
            // built first.
            return (long)comDataBlockList.First().dataInfoBlock.startSerial;
        }

        private long GetEndDataNo()
        {
            // For example, a last block starting at 100 with 50 scans ends at 149, and an empty
            // block starting at 150 gives 149.
            return (long)comDataBlockList.Last().dataInfoBlock.startSerial + comDataBlockList.Last().dataInfoBlock.dataNum-1;
        }

        private long GetDataBlockSize()
        {
            long blockSize = 0;
            foreach (SComDataBlock item in comDataBlockList)
            {
                // Lack blocks add their dataNum here too, although they store no scan bytes.
                blockSize += (long)item.scanInfoBlock.dataSize * item.dataInfoBlock.dataNum;
            }
            return blockSize;
        }

        /// <summary>
        /// Returns the index of the block holding dataNo, clamped to the first or last block when
        /// dataNo is out of range.
        /// </summary>
        private int FindComDataBlockIndex(long dataNo)
        {
            if (dataNo < GetStartDataNo())
            {
                return 0;
            }
            else if (dataNo > GetEndDataNo())
            {
                return comDataBlockList.Count - 1;
            }
            // Returns -1 if no block covers a number inside the overall range.
            return comDataBlockList.FindIndex((item) => { return item.dataInfoBlock.startSerial <= (ulong)dataNo && item.dataInfoBlock.startSerial + item.dataInfoBlock.dataNum > (ulong)dataNo; });
        }

        private long GetComDataBlockOffset(int currentComDataBlockIndex)
        {
            // Offsets count from the first data block: block sizes of 240 and 2640 put index 2 at
            // 2880. An index past the list end gives the total size.
            long comDataBlockPos = 0;
            for (int i = 0; i < currentComDataBlockIndex && i < comDataBlockList.Count; i++)
            {
                comDataBlockPos += comDataBlockList[i].blockHeader.size;
            }
            return comDataBlockPos;
        }

        /// <summary>
        /// Appends a block with no scans that covers NextNo..endNo and writes it at the end of the
        /// block list. It does nothing when endNo is below NextNo.
        /// </summary>
        private void AddNewLackComDataBlock(long endNo)
        {
            long startNo = NextNo;
            if (startNo <= endNo)
            {
                // The start time follows from the origin: OriginNo 0, an interval of 0.5 s and
                // startNo 100 give OriginTime + 50 s.
                DateTime startTime = OriginTime.AddSeconds((startNo - OriginNo) * Interval);
                SComDataBlock comDataBlock = CreateComDataBlock();
                comDataBlock.dataInfoBlock.dataBlockNo = (uint)comDataBlockList.Count;
                comDataBlock.dataInfoBlock.scanInterval = (uint)(Interval * 1000 * 1000);
                comDataBlock.dataInfoBlock.startTime = GetTime(startTime);
                comDataBlock.dataInfoBlock.startTimeUnderMicroSec = GetTimeUnderMicro(startTime);
                comDataBlock.dataInfoBlock.startSerial = (ulong)startNo;
                comDataBlock.dataInfoBlock.triggerSerial = (ulong)startNo;
                comDataBlock.dataInfoBlock.dataNum = (uint)(endNo - startNo+1);
                // A first padding byte of 1 is what both ReadData methods test to fill these
                // numbers with lack scans.
                comDataBlock.dataInfoBlock.padding_1[0] = 1;
                // The size is the header only, since no scan bytes follow.
                comDataBlock.blockHeader.size = (uint)(176 + TagNum * 16);
                comDataBlock.scanDataBlockHeader.size = 24;
                comDataBlockList.Add(comDataBlock);
                long offset = GetComDataBlockOffset(comDataBlockList.Count-1);
                binaryFileWriter.WriteNewComDataBlock(comDataBlockList.Last(), offset);
                binaryFileWriter.UpdateMainCrc();
                binaryFileWriter.UpdateDataComDataBlockCrc(offset);
            }
        }

        private byte[] GetLackScanData()
        {
            // One slot per channel, each zero-filled, with a DATA_LACK status int at its start
            // when a status exists. For example, 3 channels of 8 bytes give 24 bytes with the
            // status at 0, 8 and 16.
            byte[] lackScanData = new byte[GetScanSize()];
            // BitConverter uses the machine's byte order.
            byte[] status = System.BitConverter.GetBytes((int)StatusCode.DATA_LACK);
            int pos = 0;

            for (int i = 0; i < TagNum; i++)
            {
                byte[] emptyData = new byte[channels[i].GetScanSize()];
                Array.Clear(emptyData, 0, emptyData.Length);
                if (dataStatusExist)
                {
                    Array.Copy(status, 0, emptyData, 0, status.Length);
                }
                Array.Copy(emptyData, 0, lackScanData, pos, emptyData.Length);
                pos += emptyData.Length;
            }
            return lackScanData;
        }

        /// <summary>
        /// Walks the data blocks from offset 0, parsing one block per step and advancing by its
        /// header size. Reaching the end or a parse call that returns non-zero stops the walk with
        /// true. A zero result code or an exception returns false.
        /// </summary>
        private bool ReadComDataBlockList(out List<SComDataBlock> dataBlockList)
        {
            bool ret = true;
            dataBlockList = new List<SComDataBlock>();
            //Loop to read each comDataBlock
            long currentPos = 0;
            while (ret)
            {
                try
                {
                    byte[] comDataBytes;
                    binaryFileReader.ReadComDataBlockBytes(currentPos, out comDataBytes);
                    if (comDataBytes.Length == 0)
                    {
                        break;
                    }
                    SComDataBlock comDataBlock;
                    int headerResult;
                    int comDataBlockResult;
                    // A non-zero return ends the walk but keeps the blocks read so far and the
                    // true result.
                    if (binaryFileReader.ParseComDataBlockBytes(comDataBytes, out comDataBlock, out headerResult, out comDataBlockResult) != 0)
                    {
                        break;
                    }
                    if (headerResult == 0 || comDataBlockResult == 0)
                    {
                        ret = false;
                    }
                    else
                    {
                        dataBlockList.Add(comDataBlock);
                        currentPos = currentPos + comDataBlock.blockHeader.size;
                        // A zero size would read the same block again, so the walk stops there.
                        if (comDataBlock.blockHeader.size <= 0)
                        {
                            break;
                        }
                    }
                }
                catch (Exception )
                {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Appends an empty data block starting at startNo and writes it at the end of the block
        /// list. Later scans are counted into this block.
        /// </summary>
        private void AddNewComDataBlock(long startNo)
        {
            // For example, OriginNo 0, an interval of 0.5 s and startNo 150 give a start 75 s
            // after OriginTime.
            double diff = (startNo - OriginNo) * Interval;
            DateTime startTime = OriginTime.AddSeconds(diff);
            SComDataBlock comDataBlock = CreateComDataBlock();
            comDataBlock.dataInfoBlock.dataBlockNo = (uint)comDataBlockList.Count;
            comDataBlock.dataInfoBlock.scanInterval = (uint)(Interval * 1000 * 1000);
            comDataBlock.dataInfoBlock.startTime = GetTime(startTime);
            comDataBlock.dataInfoBlock.startTimeUnderMicroSec = GetTimeUnderMicro(startTime);
            comDataBlock.dataInfoBlock.startSerial = (ulong)startNo;
            comDataBlock.dataInfoBlock.triggerSerial = (ulong)startNo;
            comDataBlock.blockHeader.size = (uint)(176 + TagNum * 16);
            comDataBlock.scanDataBlockHeader.size = 24;
            comDataBlockList.Add(comDataBlock);
            long offset = GetComDataBlockOffset(comDataBlockList.Count-1);
            binaryFileWriter.WriteNewComDataBlock(comDataBlockList.Last(), offset);
            // Resets the block count so that WriteScanData sizes the new block from zero.
            currentBlockDataNum = 0;
        }
    }
}
