/*
 * Covers the library's main jobs, one per test: it writes a whole file and checks its block layout
 * byte by byte, then reads back the header, display setting, marks and scans. Further tests cover
 * clamped read ranges, the unsaved-changes flag, refusal of damaged files, the file summary and
 * actions run under a named mutex. Each file is written with DataFileTest's helpers and read by a
 * new provider, so nothing carries over in memory from writing to reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Lib.Math;

namespace MelviRix.Data.Tests
{
    /// <summary>
    /// One test a job of the library, each on a real file read back by a new provider.
    /// </summary>
    public class JobTests : DataFileTest
    {
        [Fact]
        public void WriteNewFile_PutsEveryBlockInOrderAndMergesTheMarks()
        {
            // Three scans and the marks "start" at 0 and "stop" at 1, merged.
            string path = WriteFile(0, 3, "start", "stop");

            byte[] file = File.ReadAllBytes(path);
            var blocks = Blocks(file);
            // Six top-level blocks in this fixed order; the text marks after the mark block do not
            // show up as blocks.
            Assert.Equal(new[] { 1, 2, 3, 7, 9, 13 }, blocks.Select(block => block.kind));
            // The data block: its header blocks (176 bytes + 16 a channel), then each scan padded to 24 bytes.
            int dataBlockPos = blocks[4].pos;
            // Two channels make 176 + 32 = 208 header bytes, and 3 scans of 24 bytes make 72, so
            // the mark block starts 280 bytes after the data block.
            Assert.Equal(176 + 32 + 3 * 24, blocks[5].pos - dataBlockPos);
            // The scan count sits 60 bytes into the data block.
            Assert.Equal(3, BitConverter.ToInt32(file, dataBlockPos + 60));
            for (int no = 0; no < 3; no++)
            {
                // Only each scan's 20 bytes are compared; the 4 padding bytes are not checked.
                Assert.Equal(Scan(no), file.AsSpan(dataBlockPos + 208 + no * 24, 20).ToArray());
            }
            // The mark block counts its text marks, which follow it to the end of the file.
            int markPos = blocks[5].pos;
            // Two marks: 72 + 400 = 472 bytes.
            Assert.Equal(72 + 2 * 200, file.Length - markPos);
            Assert.Equal(2, BitConverter.ToInt32(file, markPos + 56));
            // Each 200-byte text mark, at 72 and 272, holds 15 at its offset 8, where Blocks reads
            // a block's kind.
            Assert.Equal((15, 15), (BitConverter.ToInt32(file, markPos + 72 + 8), BitConverter.ToInt32(file, markPos + 272 + 8)));
            Assert.False(File.Exists(path + ".mrk"));
        }

        [Fact]
        public void ReadInfo_GivesBackTheHeaderAsWritten()
        {
            // A full 50 × 50 setting with groups 0 and 1 in use.
            DisplaySetting setting = new DisplaySetting(DataHelper.NUM_Group, DataHelper.NUM_WavePerGroup);
            setting.Initialize(2);
            setting.groups[1].groupName = "Flows";
            WaveSetting wave = setting.groups[1].waves[0];
            wave.logicalChNo = 12;
            wave.scaleMin = -5.25;
            wave.scaleMax = 40;
            wave.color = new ColorValue { R = 255, G = 0, B = 128, A = 255 };
            wave.yAxis.title = "m3/h";
            // The trip arrays keep the 4 entries the file holds.
            wave.yAxis.tripValue = new[] { 1.5, 2.5, 0, 0 };
            wave.yAxis.tripUse = new[] { true, false, true, false };
            wave.yAxis.gridUse = true;
            wave.yAxis.gridValue = 10;
            Guid startGuid = Guid.NewGuid(), fileGuid = Guid.NewGuid();
            string path = NewFile();
            FileDataProvider writer = new FileDataProvider(MakeTags(), 0, Start, 0.5, 1000, setting: setting);
            // Header fields the reader must give back unchanged.
            writer.ModelCode = "ML-200";
            writer.FileHeaderStr = "line 3";
            writer.Index = 2;
            writer.StartGuid = startGuid;
            writer.FileGuid = fileGuid;
            writer.OpenWriter(path);
            writer.WriteInfo();
            Append(writer, 0, 4);
            writer.WriteData();
            writer.AppendMark(Mark(1, "start"));
            writer.WriteMark();
            writer.CloseWriter();
            writer.MergeMarkFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            Assert.Equal(2, reader.TagNum);
            for (int i = 0; i < 2; i++)
            {
                // MakeTags builds new objects on each call, so the writer cannot have changed the
                // expected values.
                TagInfo expected = MakeTags()[i], actual = reader.GetChannel(i).GetTagInfo();
                Assert.Equal((expected.tagNo, expected.tagComment, expected.decimalPoint, expected.dataType, expected.devChNo, expected.devIndex),
                    (actual.tagNo, actual.tagComment, actual.decimalPoint, actual.dataType, actual.devChNo, actual.devIndex));
                Assert.Equal((expected.channelInfo.no, expected.channelInfo.unit, expected.channelInfo.min, expected.channelInfo.max),
                    (actual.channelInfo.no, actual.channelInfo.unit, actual.channelInfo.min, actual.channelInfo.max));
                Assert.Equal(expected.channelInfo.alarmTypes, actual.channelInfo.alarmTypes);
                Assert.Equal(expected.channelInfo.alarmValues, actual.channelInfo.alarmValues);
            }
            // Four scans and one mark are counted.
            Assert.Equal(("ML-200", "line 3", 2, startGuid, fileGuid, 4L, 1L), (reader.ModelCode, reader.FileHeaderStr, reader.Index, reader.StartGuid, reader.FileGuid, reader.FileDataNum, reader.FileMarkNum));
            Assert.True(reader.DispSetting.groups[0].use && reader.DispSetting.groups[1].use);
            // Group 2 was never initialised, so it stays unused.
            Assert.False(reader.DispSetting.groups[2].use);
            WaveSetting read = reader.DispSetting.groups[1].waves[0];
            Assert.Equal("Flows", reader.DispSetting.groups[1].groupName);
            Assert.Equal((12L, -5.25, 40.0, "m3/h", true, 10.0), (read.logicalChNo, read.scaleMin, read.scaleMax, read.yAxis.title, read.yAxis.gridUse, read.yAxis.gridValue));
            // ColorValue is a struct, so Equal compares its four fields.
            Assert.Equal(wave.color, read.color);
            Assert.Equal(wave.yAxis.tripValue, read.yAxis.tripValue);
            Assert.Equal(wave.yAxis.tripUse, read.yAxis.tripUse);
            // Every group comes back with its full 50 waves.
            Assert.Equal(DataHelper.NUM_WavePerGroup, reader.DispSetting.groups[1].waves.Length);
        }

        [Fact]
        public void ReadMark_GivesBackEachMarkAsWritten()
        {
            // Marks "start", "valve" and "stop" at numbers 0, 1 and 2.
            string path = WriteFile(0, 10, "start", "valve", "stop");

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            // From the second mark to the last, then the first one alone.
            Assert.True(reader.ReadMark(1));
            // ReadMark adds to Marks rather than replacing them, so after both calls the order is
            // valve, stop, start.
            Assert.True(reader.ReadMark(0, 1));

            Assert.Equal(3, reader.Marks.Count);
            string[] labels = { "valve", "stop", "start" };
            long[] numbers = { 1, 2, 0 };
            for (int i = 0; i < 3; i++)
            {
                DataMark expected = Mark(numbers[i], labels[i]), actual = reader.Marks[i];
                // DateTime equality is exact, so Start's fractional 0.123456 s must survive in
                // both times.
                Assert.Equal((expected.dataNo, expected.dataTime, expected.groupMask, expected.label, expected.time),
                    (actual.dataNo, actual.dataTime, actual.groupMask, actual.label, actual.time));
            }
        }

        [Fact]
        public void ReadData_FillsTheBufferWithTheStoredScans()
        {
            // Origin 1000 and 30 scans: numbers 1000..1029.
            string path = WriteFile(1000, 30);

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            // Ten scans, then on from there to the end.
            Assert.True(reader.ReadData(1000, 10));
            // Without a count, the read runs from 1010 to the file's end; the buffer then spans
            // both reads.
            Assert.True(reader.ReadData(1010));

            long startNo, endNo;
            reader.GetDataRange(out startNo, out endNo);
            Assert.Equal((1000L, 1029L), (startNo, endNo));
            for (long no = 1000; no <= 1029; no++)
            {
                Assert.Equal(Scan(no), reader.GetScanData(no));
            }
        }

        [Fact]
        public void ReadDataIntoArray_ClampsTheRangeToTheFile()
        {
            string path = WriteFile(1000, 30);

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            // 990 lies before the first scan and 1100 past the last.
            long startNo = 990, endNo = 1100;
            byte[] data;
            Assert.True(reader.ReadData(ref startNo, ref endNo, out data));

            Assert.Equal((1000L, 1029L), (startNo, endNo));
            // The array holds the clamped scans back to back: 30 × 20 = 600 bytes.
            Assert.Equal(Scans(1000, 1029), data);
        }

        [Fact]
        public void NewDataOrMarkAdded_TellsWhetherAnythingIsUnsaved()
        {
            string path;
            FileDataProvider writer = NewWriter(1000, out path);
            // A fresh writer has nothing unsaved; appending sets the flag and each Write call
            // clears it.
            Assert.False(writer.NewDataOrMarkAdded);
            Append(writer, 1000, 5);
            Assert.True(writer.NewDataOrMarkAdded);
            writer.WriteData();
            Assert.False(writer.NewDataOrMarkAdded);
            writer.AppendMark(Mark(1002, "valve"));
            Assert.True(writer.NewDataOrMarkAdded);
            writer.WriteMark();
            Assert.False(writer.NewDataOrMarkAdded);
            writer.CloseWriter();
        }

        [Fact]
        public void DamagedOrForeignFile_IsRefused()
        {
            string path = WriteFile(0, 5, "start");
            byte[] good = File.ReadAllBytes(path);
            var blocks = Blocks(good);
            // A byte flipped in the body of the id, info, group and data blocks, another format
            // mark under a valid CRC, and a file that ends early.
            var damages = new List<(string what, byte[] bytes, bool summaryRefused)>();
            // Each entry gives a block kind, a byte offset inside that block, and whether
            // ReadDataFileInfo must fail too. Damage at offset 24 in the id block or 56 in the
            // data block breaks the summary as well; damage to the info or group block fails only
            // ReadInfo.
            foreach ((int kind, int offset, bool summaryRefused) in new[] { (1, 24, true), (2, 24 + 40, false), (3, 48 + 40, false), (9, 48 + 8, true) })
            {
                byte[] bad = (byte[])good.Clone();
                // XOR with 0x10 flips one bit.
                bad[blocks.First(block => block.kind == kind).pos + offset] ^= 0x10;
                damages.Add(("kind " + kind, bad, summaryRefused));
            }
            byte[] foreign = (byte[])good.Clone();
            // Overwrites the id block's 8-byte body at 24..31.
            Encoding.ASCII.GetBytes("FOREIGN\0").CopyTo(foreign, 24);
            // Treating the first 40 bytes as the id block, its body CRC covers 24..31 (40 − 24 − 8
            // = 8 bytes) and is stored at 38, so only the format mark is wrong.
            BitConverter.GetBytes(CRC16.CalBodyCrcWithBlockBytes(foreign.AsSpan(0, 40).ToArray())).CopyTo(foreign, 38);
            damages.Add(("format mark", foreign, true));
            // Only the first 100 bytes.
            damages.Add(("cut inside the info block", good.AsSpan(0, 100).ToArray(), true));

            foreach ((string what, byte[] bytes, bool summaryRefused) in damages)
            {
                File.WriteAllBytes(path, bytes);
                // A fresh reader each time, so no state carries over.
                Assert.False(OpenRead(path).ReadInfo(), what);
                if (summaryRefused)
                {
                    Assert.False(OpenRead(path).ReadDataFileInfo(out _, out _, out _, out _), what);
                }
            }
        }

        [Fact]
        public void ReadDataFileInfo_SummarisesTheFile()
        {
            string path = WriteFile(0, 5);

            FileDataProvider reader = OpenRead(path);
            int dataNum;
            double interval;
            DateTime startTime, endTime;
            Assert.True(reader.ReadDataFileInfo(out dataNum, out interval, out startTime, out endTime));

            // Scan 4 at 4 × 0.5 s makes the end time Start + 2 s.
            Assert.Equal((5, 0.5, Start, Start.AddSeconds(2)), (dataNum, interval, startTime, endTime));
        }

        [Fact]
        public void MutexExec_RunsTheActionUnderTheNamedMutexAndLogsWhatItThrows()
        {
            string name = "melvirix-test-" + Guid.NewGuid();
            bool heldDuringAction = false;
            // The check runs on another thread inside the action, so the mutex must be held while
            // the action runs.
            FileMutexExecutor.MutexExec(name, () => heldDuringAction = !TryTakeElsewhere(name));
            Assert.True(heldDuringAction);

            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            // LogWriter writes to Console.Error, so redirecting it captures the log.
            Console.SetError(log);
            try
            {
                // The exception does not reach the test; it is only logged.
                FileMutexExecutor.MutexExec(name, () => throw new InvalidOperationException("disk gone"));
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("disk gone", log.ToString());
            // The mutex was released even though the action threw.
            Assert.True(TryTakeElsewhere(name));

            // A thread that ended holding the mutex leaves it abandoned: it is taken all the same,
            // the action runs and the mutex is released after it.
            Thread owner = new Thread(() => new Mutex(false, name).WaitOne());
            owner.Start();
            // Join makes sure the owner has ended without releasing, which leaves the mutex
            // abandoned.
            owner.Join();
            bool ran = false;
            FileMutexExecutor.MutexExec(name, () => ran = true);
            Assert.True(ran);
            // Released again after the run.
            Assert.True(TryTakeElsewhere(name));
        }

        /// <summary>
        /// Whether another thread can take the named mutex at once.
        /// </summary>
        private static bool TryTakeElsewhere(string name)
        {
            // Runs on a new thread because a Mutex can be taken again by the thread that owns it;
            // a check on the calling thread would succeed inside MutexExec.
            bool taken = false;
            Thread thread = new Thread(() =>
            {
                using (Mutex mutex = new Mutex(false, name))
                {
                    // WaitOne(0) returns at once instead of waiting.
                    taken = mutex.WaitOne(0);
                    if (taken)
                    {
                        // Released at once, so this probe never leaves the mutex held or
                        // abandoned.
                        mutex.ReleaseMutex();
                    }
                }
            });
            thread.Start();
            thread.Join();
            return taken;
        }
    }
}
