/*
 * Checks the jobs that reopen or change a file after it is written, using DataFileTest's files of
 * two channels and numbered scans. Each test finishes its file, then reads it back through fresh
 * providers and compares scans, marks or raw block fields with what was written.
 */
using System;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.Tests
{
    /// <summary>
    /// The jobs that change a file already written: rewrite the interval, continue, recover,
    /// extend past a gap.
    /// </summary>
    public class ContinueTests : DataFileTest
    {
        [Fact]
        public void RewriteInterval_ChangesEveryDataBlockAndKeepsTheFileReadable()
        {
            string path;
            FileDataProvider writer = NewWriter(0, out path);
            Append(writer, 0, 10);
            writer.WriteData();
            // Starts a second data block at number 10, so the file holds two data blocks.
            Assert.True(writer.ExtendProvider(10, 1000));
            Append(writer, 10, 10);
            writer.WriteData();
            Assert.True(writer.RewriteInterval(0.25));
            writer.CloseWriter();
            writer.MergeMarkFile();

            var dataBlocks = Blocks(File.ReadAllBytes(path)).Where(block => block.kind == 9).ToList();
            Assert.Equal(2, dataBlocks.Count);
            // The interval sits 32 bytes into the data block's body as millionths of a second:
            // 0.25 s gives 250000.
            Assert.All(dataBlocks, block => Assert.Equal(250000, BitConverter.ToInt32(File.ReadAllBytes(path), block.pos + 24 + 32)));
            double interval;
            // Each check uses a fresh reader: first the summary, then the full header.
            Assert.True(OpenRead(path).ReadDataFileInfo(out _, out interval, out _, out _));
            Assert.Equal(0.25, interval);
            Assert.True(OpenRead(path).ReadInfo());
        }

        [Fact]
        public void OpenContinueWriter_AppendsScansAndMarksAfterTheStoredOnes()
        {
            // The first writer stops before MergeMarkFile: its marks stay in the side file.
            string path;
            // Scans 0..49 and a mark "old" at 0, still in the side file.
            WriteUnmerged(0, 50, out path, "old");

            FileDataProvider next = new FileDataProvider();
            // The writer resumes after the 50 stored scans, with nothing yet unsaved.
            Assert.True(next.OpenContinueWriter(path, 1000));
            Assert.Equal(50, next.NextNo);
            Assert.False(next.NewDataOrMarkAdded);
            Append(next, 50, 30);
            next.WriteData();
            next.AppendMark(Mark(60, "new"));
            next.WriteMark();
            next.CloseWriter();
            next.MergeMarkFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            // 50 stored plus 30 appended scans; the side file's mark plus the new one.
            Assert.Equal((80L, 2L), (reader.FileDataNum, reader.FileMarkNum));
            Assert.True(reader.ReadData(0));
            for (long no = 0; no < 80; no++)
            {
                Assert.Equal(Scan(no), reader.GetScanData(no));
            }
            Assert.True(reader.ReadMark(0));
            Assert.Equal(new[] { (0L, "old"), (60L, "new") }, reader.Marks.Select(mark => (mark.dataNo, mark.label)));
        }

        [Fact]
        public void RecoverFile_PutsTheSideFilesMarksInTheFile()
        {
            string path;
            WriteUnmerged(0, 20, out path, "left over");

            // The side file is the data path with .mrk appended.
            new FileDataProvider().RecoverFile(path, path + ".mrk");

            // Recovery deletes the side file once its mark is in the data file.
            Assert.False(File.Exists(path + ".mrk"));
            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            Assert.True(reader.ReadMark(0));
            Assert.Equal(new[] { (0L, "left over") }, reader.Marks.Select(mark => (mark.dataNo, mark.label)));
        }

        [Fact]
        public void FileClosedWithoutScans_KeepsItsMarksReadable()
        {
            // Zero scans and one mark.
            string path = WriteFile(0, 0, "armed");

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            Assert.True(reader.ReadMark(0));
            Assert.Equal("armed", Assert.Single(reader.Marks).label);
        }

        [Fact]
        public void ExtendProvider_ReadsTheGapAsLackScansAndKeepsLaterScansAndMarks()
        {
            string path = WriteGapFile();

            FileDataProvider reader = OpenRead(path);
            Assert.True(reader.ReadInfo());
            Assert.True(reader.ReadData(0));
            Assert.True(reader.ReadMark(0));

            Assert.Equal(80, reader.FileDataNum);
            for (long no = 0; no < 80; no++)
            {
                // Numbers 40..59 fall in the gap block and read back as lack scans.
                Assert.Equal(no >= 40 && no < 60 ? LackScan() : Scan(no), reader.GetScanData(no));
            }
            Assert.Equal(new[] { (5L, "before"), (65L, "after") }, reader.Marks.Select(mark => (mark.dataNo, mark.label)));
            // The gap block starts at the time of its first number, 40 scans of 0.5 s on.
            byte[] file = File.ReadAllBytes(path);
            int gapPos = Blocks(file).Where(block => block.kind == 9).ElementAt(1).pos;
            // Rebuilds the block's start time from seconds, milliseconds and microseconds since
            // 1970-01-01: Start's extra 1234560 ticks, or 0.123456 s, come back as 123 ms and 456
            // µs.
            long ticks = (long)BitConverter.ToUInt64(file, gapPos + 64) * 10000000 + BitConverter.ToUInt32(file, gapPos + 72) * 10000L + BitConverter.ToUInt32(file, gapPos + 76) * 10L;
            // 40 scans of 0.5 s put the gap's first number 20 s after Start.
            Assert.Equal(Start.AddSeconds(20), new DateTime(1970, 1, 1).AddTicks(ticks));
        }
    }
}
