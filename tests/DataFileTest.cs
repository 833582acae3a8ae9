using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.Tests
{
    /// <summary>
    /// Real files in a temporary folder of each test, tags of two channels (an Int32 and a
    /// Double, 20 bytes a scan with statuses) and scans whose bytes follow their number.
    /// </summary>
    public abstract class DataFileTest : IDisposable
    {
        protected static readonly DateTime Start = new DateTime(2026, 12, 1, 8, 0, 0).AddTicks(1234560);
        private readonly string dir = Directory.CreateTempSubdirectory("melvirix").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// An empty file, as the caller creates it before OpenWriter.
        /// </summary>
        protected string NewFile()
        {
            string path = Path.Combine(dir, Guid.NewGuid() + ".dat");
            File.Create(path).Close();
            return path;
        }

        protected static List<TagInfo> MakeTags()
        {
            TagInfo temp = new TagInfo { index = 0, tagNo = "TEMP", tagComment = "inlet temperature", decimalPoint = 1, dataType = 0, devChNo = 3, devIndex = 1 };
            temp.channelInfo.no = 11;
            temp.channelInfo.decimalPoint = 1;
            temp.channelInfo.unit = "C";
            temp.channelInfo.min = 0;
            temp.channelInfo.max = 150;
            temp.channelInfo.alarmTypes = new[] { 1, 2, 0, 0 };
            temp.channelInfo.alarmValues = new[] { 20.5, 120.5, 0, 0 };
            TagInfo flow = new TagInfo { index = 1, tagNo = "FLOW", tagComment = "main flow", decimalPoint = 2, dataType = 2, devChNo = 4, devIndex = 1 };
            flow.channelInfo.no = 12;
            flow.channelInfo.decimalPoint = 2;
            flow.channelInfo.unit = "m3/h";
            flow.channelInfo.max = 40;
            return new List<TagInfo> { temp, flow };
        }

        protected static byte[] Scan(long no)
        {
            byte[] scan = new byte[20];
            BitConverter.GetBytes((int)no * 10).CopyTo(scan, 4);
            BitConverter.GetBytes(no * 0.25).CopyTo(scan, 12);
            return scan;
        }

        /// <summary>
        /// The scans firstNo .. lastNo back to back.
        /// </summary>
        protected static byte[] Scans(long firstNo, long lastNo)
        {
            List<byte> bytes = new List<byte>();
            for (long no = firstNo; no <= lastNo; no++)
            {
                bytes.AddRange(Scan(no));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// What a number the file does not hold reads back as: each channel's status DATA_LACK.
        /// </summary>
        protected static byte[] LackScan()
        {
            byte[] scan = new byte[20];
            BitConverter.GetBytes((int)StatusCode.DATA_LACK).CopyTo(scan, 0);
            BitConverter.GetBytes((int)StatusCode.DATA_LACK).CopyTo(scan, 8);
            return scan;
        }

        /// <summary>
        /// Positions of the file's top-level blocks by kind, walked by the sizes in their headers up
        /// to a block of size 0, as a mark block is before the first WriteMark.
        /// </summary>
        protected static List<(int kind, int pos)> Blocks(byte[] file)
        {
            List<(int, int)> blocks = new List<(int, int)>();
            for (int pos = 0, size = 1; pos < file.Length && size > 0; pos += size)
            {
                size = BitConverter.ToInt32(file, pos);
                blocks.Add((BitConverter.ToInt32(file, pos + 8), pos));
            }
            return blocks;
        }

        protected static DataMark Mark(long no, string label)
        {
            return new DataMark { dataNo = no, dataTime = Start.AddSeconds(no * 0.5), groupMask = 5, label = label, time = Start.AddSeconds(no * 0.5 + 0.25) };
        }

        /// <summary>
        /// A provider whose writer is open on a new file with its header written.
        /// </summary>
        protected FileDataProvider NewWriter(long originNo, out string path)
        {
            path = NewFile();
            FileDataProvider provider = new FileDataProvider(MakeTags(), originNo, Start, 0.5, 1000);
            provider.OpenWriter(path);
            provider.WriteInfo();
            return provider;
        }

        protected static void Append(FileDataProvider provider, long firstNo, int count)
        {
            for (long no = firstNo; no < firstNo + count; no++)
            {
                provider.AppendData(no, Scan(no));
            }
        }

        /// <summary>
        /// A file of scanNum scans from originNo and one mark per label from originNo on, its writer
        /// closed but not merged: the marks are still in the side file.
        /// </summary>
        protected FileDataProvider WriteUnmerged(long originNo, int scanNum, out string path, params string[] labels)
        {
            FileDataProvider provider = NewWriter(originNo, out path);
            Append(provider, originNo, scanNum);
            provider.WriteData();
            for (int i = 0; i < labels.Length; i++)
            {
                provider.AppendMark(Mark(originNo + i, labels[i]));
            }
            provider.WriteMark();
            provider.CloseWriter();
            return provider;
        }

        /// <summary>
        /// A whole file: scanNum scans from originNo and one mark per label, merged.
        /// </summary>
        protected string WriteFile(long originNo, int scanNum, params string[] labels)
        {
            string path;
            WriteUnmerged(originNo, scanNum, out path, labels).MergeMarkFile();
            return path;
        }

        /// <summary>
        /// A file of scans 0..39, a mark at 5, a gap block over 40..59 from ExtendProvider(60), then
        /// scans 60..79 and a mark at 65.
        /// </summary>
        protected string WriteGapFile()
        {
            string path;
            FileDataProvider writer = NewWriter(0, out path);
            Append(writer, 0, 40);
            writer.WriteData();
            writer.AppendMark(Mark(5, "before"));
            writer.WriteMark();
            Assert.True(writer.ExtendProvider(60, 1000));
            Append(writer, 60, 20);
            writer.WriteData();
            writer.AppendMark(Mark(65, "after"));
            writer.WriteMark();
            writer.CloseWriter();
            writer.MergeMarkFile();
            return path;
        }

        protected static FileDataProvider OpenRead(string path)
        {
            FileDataProvider reader = new FileDataProvider();
            Assert.True(reader.OpenReader(path));
            return reader;
        }
    }
}
