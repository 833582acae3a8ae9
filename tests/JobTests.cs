using System;
using System.IO;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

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
            string path = WriteFile(0, 3, "start", "stop");

            byte[] file = File.ReadAllBytes(path);
            int pos = 0;
            foreach (int kind in new[] { 1, 2, 3, 7, 9 })
            {
                Assert.Equal(kind, BitConverter.ToInt32(file, pos + 8));
                pos += BitConverter.ToInt32(file, pos);
            }
            // The data block: its header blocks (176 bytes + 16 a channel), then each scan padded to 24 bytes.
            int dataBlockPos = pos - (176 + 32 + 3 * 24);
            Assert.Equal(3, BitConverter.ToInt32(file, dataBlockPos + 60));
            for (int no = 0; no < 3; no++)
            {
                Assert.Equal(Scan(no), file.AsSpan(dataBlockPos + 208 + no * 24, 20).ToArray());
            }
            Assert.Equal(13, BitConverter.ToInt32(file, pos + 8));
            Assert.Equal(2, BitConverter.ToInt32(file, pos + 56));
            Assert.Equal(15, BitConverter.ToInt32(file, pos + 72 + 8));
            Assert.Equal(pos + 72 + 2 * 200, file.Length);
            Assert.False(File.Exists(path + ".mrk"));
        }

        [Fact]
        public void ReadInfo_GivesBackTheHeaderAsWritten()
        {
            DisplaySetting setting = new DisplaySetting(DataHelper.NUM_Group, DataHelper.NUM_WavePerGroup);
            setting.Initialize(2);
            setting.groups[1].groupName = "Flows";
            WaveSetting wave = setting.groups[1].waves[0];
            wave.logicalChNo = 12;
            wave.scaleMin = -5.25;
            wave.scaleMax = 40;
            wave.color = new ColorValue { R = 255, G = 0, B = 128, A = 255 };
            wave.yAxis.title = "m3/h";
            wave.yAxis.tripValue = new[] { 1.5, 2.5, 0, 0 };
            wave.yAxis.tripUse = new[] { true, false, true, false };
            wave.yAxis.gridUse = true;
            wave.yAxis.gridValue = 10;
            Guid startGuid = Guid.NewGuid(), fileGuid = Guid.NewGuid();
            string path = NewFile();
            FileDataProvider writer = new FileDataProvider(MakeTags(), 0, Start, 0.5, 1000, setting: setting);
            writer.ModelCode = "ML-200";
            writer.FileHeaderStr = "line 3";
            writer.Index = 2;
            writer.StartGuid = startGuid;
            writer.FileGuid = fileGuid;
            writer.OpenWriter(path);
            writer.WriteInfo();
            Append(writer, 0, 4);
            writer.WriteData();
            writer.CloseWriter();
            writer.MergeMarkFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            Assert.Equal(2, reader.TagNum);
            for (int i = 0; i < 2; i++)
            {
                TagInfo expected = MakeTags()[i], actual = reader.GetChannel(i).GetTagInfo();
                Assert.Equal((expected.tagNo, expected.tagComment, expected.decimalPoint, expected.dataType, expected.devChNo, expected.devIndex),
                    (actual.tagNo, actual.tagComment, actual.decimalPoint, actual.dataType, actual.devChNo, actual.devIndex));
                Assert.Equal((expected.channelInfo.no, expected.channelInfo.unit, expected.channelInfo.min, expected.channelInfo.max),
                    (actual.channelInfo.no, actual.channelInfo.unit, actual.channelInfo.min, actual.channelInfo.max));
                Assert.Equal(expected.channelInfo.alarmTypes, actual.channelInfo.alarmTypes);
                Assert.Equal(expected.channelInfo.alarmValues, actual.channelInfo.alarmValues);
            }
            Assert.Equal(("ML-200", "line 3", 2, startGuid, fileGuid, 4L), (reader.ModelCode, reader.FileHeaderStr, reader.Index, reader.StartGuid, reader.FileGuid, reader.FileDataNum));
            Assert.True(reader.DispSetting.groups[0].use && reader.DispSetting.groups[1].use);
            Assert.False(reader.DispSetting.groups[2].use);
            WaveSetting read = reader.DispSetting.groups[1].waves[0];
            Assert.Equal("Flows", reader.DispSetting.groups[1].groupName);
            Assert.Equal((12L, -5.25, 40.0, "m3/h", true, 10.0), (read.logicalChNo, read.scaleMin, read.scaleMax, read.yAxis.title, read.yAxis.gridUse, read.yAxis.gridValue));
            Assert.Equal(wave.color, read.color);
            Assert.Equal(wave.yAxis.tripValue, read.yAxis.tripValue);
            Assert.Equal(wave.yAxis.tripUse, read.yAxis.tripUse);
            Assert.Equal(DataHelper.NUM_WavePerGroup, reader.DispSetting.groups[1].waves.Length);
        }

        [Fact]
        public void ReadMark_GivesBackEachMarkAsWritten()
        {
            string path = WriteFile(0, 10, "start", "valve", "stop");

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            Assert.True(reader.ReadMark(0));

            Assert.Equal(3, reader.Marks.Count);
            string[] labels = { "start", "valve", "stop" };
            for (int i = 0; i < 3; i++)
            {
                DataMark expected = Mark(i, labels[i]), actual = reader.Marks[i];
                Assert.Equal((expected.dataNo, expected.dataTime, expected.groupMask, expected.label, expected.time),
                    (actual.dataNo, actual.dataTime, actual.groupMask, actual.label, actual.time));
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

            Assert.Equal((5, 0.5, Start, Start.AddSeconds(2)), (dataNum, interval, startTime, endTime));
        }

        [Fact]
        public void MutexExec_RunsTheActionUnderTheNamedMutexAndLogsWhatItThrows()
        {
            string name = "melvirix-test-" + Guid.NewGuid();
            bool heldDuringAction = false;
            FileMutexExecutor.MutexExec(name, () => heldDuringAction = !TryTakeElsewhere(name));
            Assert.True(heldDuringAction);

            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                FileMutexExecutor.MutexExec(name, () => throw new InvalidOperationException("disk gone"));
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("disk gone", log.ToString());
            Assert.True(TryTakeElsewhere(name));
        }

        /// <summary>
        /// Whether another thread can take the named mutex at once.
        /// </summary>
        private static bool TryTakeElsewhere(string name)
        {
            bool taken = false;
            Thread thread = new Thread(() =>
            {
                using (Mutex mutex = new Mutex(false, name))
                {
                    taken = mutex.WaitOne(0);
                    if (taken)
                    {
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
