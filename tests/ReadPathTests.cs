/*
 * Round-trips data files through FileDataProvider and checks what comes back. Most tests first
 * write a file, either with a helper or with the writer sequence OpenWriter, WriteInfo, Append,
 * WriteData, optional AppendMark and WriteMark, CloseWriter and MergeMarkFile. They then reopen
 * the file with OpenRead and call ReadInfo before any other read. The last test parses the
 * separate mark file directly with BinaryDataFileReader and checks its block's CRC statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.BinaryFile;
using MelviRix.Data.BinaryFile.BlockInfo;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.Tests
{
    /// <summary>
    /// Faults of the read path seen on real files: block boundaries, stored limits and times, and
    /// the mark block's CRCs.
    /// </summary>
    public class ReadPathTests : DataFileTest
    {
        [Fact]
        public void GapFile_CountAndInclusiveEndFindTheirOwnBlocks()
        {
            string path = WriteGapFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            // 41 scans from 0 end at 40, the gap block's first number.
            Assert.True(reader.ReadData(0, 41));
            long startNo, endNo;
            reader.GetDataRange(out startNo, out endNo);
            // GetDataRange reports the inclusive range just read, so 41 scans starting at 0 give
            // (0, 40).
            Assert.Equal((0L, 40L), (startNo, endNo));
            Assert.Equal(LackScan(), reader.GetScanData(40));

            // An end that is the first number of the block after the gap.
            startNo = 40;
            endNo = 60;
            byte[] data;
            Assert.True(reader.ReadData(ref startNo, ref endNo, out data));
            // Each scan is 20 bytes. The range 40..60 is inclusive, so it holds 21 scans. Scan 40
            // is the gap's lack scan at offset 0, and scan 60 sits at offset (60 - 40) * 20 = 400.
            Assert.Equal(LackScan(), data.AsSpan(0, 20).ToArray());
            Assert.Equal(Scan(60), data.AsSpan(20 * 20, 20).ToArray());
        }

        [Fact]
        public void WriteData_WritesNumbersTheBufferDroppedOrSkippedAsLackScans()
        {
            // A buffer of 5 scans: 0..2 are dropped by the time WriteData runs, 3 was never appended.
            string path = NewFile();
            // The last argument is the buffer size of 5 scans that the test's own comment refers
            // to.
            FileDataProvider writer = new FileDataProvider(MakeTags(), 0, Start, 0.5, 5);
            writer.OpenWriter(path);
            writer.WriteInfo();
            Append(writer, 0, 3);
            Append(writer, 4, 4);
            writer.WriteData();
            writer.CloseWriter();
            writer.MergeMarkFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            long startNo = 0, endNo = 7;
            byte[] data;
            Assert.True(reader.ReadData(ref startNo, ref endNo, out data));
            // Reading 0..7 inclusive returns 8 scans. The four lack scans are flattened to bytes
            // with SelectMany and followed by scans 4 to 7, so the whole buffer is compared byte
            // for byte.
            Assert.Equal(Enumerable.Repeat(LackScan(), 4).SelectMany(scan => scan).Concat(Scans(4, 7)), data);
        }

        [Fact]
        public void NegativeRoundedLimitsAndLateTimes_ReadBackAsWritten()
        {
            List<TagInfo> tags = MakeTags();
            // These are a negative limit, a negative fractional alarm value and a fractional
            // maximum, so the stored limit fields must keep both sign and fraction.
            tags[0].channelInfo.min = -50;
            tags[0].channelInfo.alarmValues[0] = -20.3;
            tags[1].channelInfo.max = 4.35;
            // Past 2^54 ticks from 1970, where a double no longer holds every tick.
            DateTime lateStart = new DateTime(2027, 3, 1, 8, 0, 0).AddTicks(1234560);
            string path = NewFile();
            FileDataProvider writer = new FileDataProvider(tags, 0, lateStart, 0.5, 1000);
            writer.OpenWriter(path);
            writer.WriteInfo();
            Append(writer, 0, 3);
            writer.WriteData();
            // The mark times differ by only 10 ticks, so any loss of tick precision would make
            // them collapse or shift.
            DateTime[] times = { lateStart.AddTicks(10), lateStart.AddTicks(20), lateStart.AddTicks(30) };
            foreach (DateTime time in times)
            {
                writer.AppendMark(new DataMark { dataNo = 1, dataTime = time, time = time, label = "m" });
            }
            writer.WriteMark();
            writer.CloseWriter();
            writer.MergeMarkFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            ChannelInfo temp = reader.GetChannel(0).GetTagInfo().channelInfo, flow = reader.GetChannel(1).GetTagInfo().channelInfo;
            Assert.Equal(-50.0, temp.min);
            // The comparison allows 9 decimal places, so the stored value only needs to match to
            // that precision rather than exactly.
            Assert.Equal(-20.3, temp.alarmValues[0], 9);
            Assert.Equal(4.35, flow.max, 9);
            Assert.True(reader.ReadMark(0));
            Assert.Equal(times, reader.Marks.ConvertAll(mark => mark.dataTime));
            Assert.Equal(times, reader.Marks.ConvertAll(mark => mark.time));
            DateTime startTime;
            // A fresh reader is used, so ReadDataFileInfo must find the start time without an
            // earlier ReadInfo call.
            Assert.True(OpenRead(path).ReadDataFileInfo(out _, out _, out startTime, out _));
            Assert.Equal(lateStart, startTime);
        }

        [Fact]
        public void MarkBlock_CarriesValidCrcs()
        {
            string path;
            // The file is left unmerged, so the mark block stays in its own ".mrk" file, which is
            // opened next.
            WriteUnmerged(0, 0, out path, "start");

            BinaryDataFileReader reader = new BinaryDataFileReader();
            Assert.True(reader.Open(path + ".mrk"));
            byte[] bytes;
            reader.ReadComMarkBlockBytes(out bytes);
            SComMarkBlcok markBlock;
            int headerCrcStatus, bodyCrcStatus;
            reader.ParseComMarkBlockBytes(bytes, out markBlock, out headerCrcStatus, out bodyCrcStatus);
            reader.Close();

            // The test expects exactly one mark, for the one "start" label written, and a status
            // of 1 for both the header CRC and the body CRC.
            Assert.Equal((1u, 1, 1), (markBlock.markInfoBlock.markNum, headerCrcStatus, bodyCrcStatus));
        }
    }
}
