/*
 * Builds two Single tags and writes the file in the order the writer takes it: open, header,
 * buffered scans, marks, close, then merge the marks. A default-constructed provider then learns
 * tags and counts from ReadInfo before it reads scans and marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

// Writes a data file with two channels, ten scans and two marks, then reads it back with a new
// provider and prints what it read.
string path = Path.Combine(Path.GetTempPath(), "melvirix-example.dat");
// Creates the file empty and closes its handle so the writer can open it.
File.Create(path).Close();

List<TagInfo> tags = new List<TagInfo>();
foreach (string name in new[] { "TEMP", "PRESS" })
{
    // dataType 1 picks a 4-byte Single value.
    TagInfo tag = new TagInfo { tagNo = name, tagComment = name + " sensor", decimalPoint = 1, dataType = 1 };
    tag.index = (short)tags.Count;
    tag.channelInfo.no = tags.Count;
    tag.channelInfo.decimalPoint = 1;
    tag.channelInfo.unit = name == "TEMP" ? "C" : "kPa";
    tag.channelInfo.max = 100;
    tags.Add(tag);
}

DateTime start = new DateTime(2026, 12, 1, 8, 0, 0);
FileDataProvider writer = new FileDataProvider(tags, 0, start, 0.5, 1000);
writer.OpenWriter(path);
writer.WriteInfo();
for (int no = 0; no < 10; no++)
{
    // Each channel's slot: a 4-byte status (0), then its Single value.
    byte[] scan = new byte[writer.GetScanSize()];
    // GetScanSize is 16, two channels of 4 + 4 bytes, so TEMP's value sits at 4 and PRESS's at 12;
    // scan 3 holds 23 and 97.
    BitConverter.GetBytes(20.0f + no).CopyTo(scan, 4);
    BitConverter.GetBytes(100.0f - no).CopyTo(scan, 12);
    writer.AppendData(no, scan);
}
writer.WriteData();
// Mark times follow number × 0.5 s: number 2 gives 1 s and number 7 gives 3.5 s.
writer.AppendMark(new DataMark { dataNo = 2, dataTime = start.AddSeconds(1), groupMask = 1, label = "heater on", time = start.AddSeconds(1) });
writer.AppendMark(new DataMark { dataNo = 7, dataTime = start.AddSeconds(3.5), groupMask = 1, label = "valve open", time = start.AddSeconds(3.5) });
writer.WriteMark();
writer.CloseWriter();
writer.MergeMarkFile();
Console.WriteLine("wrote {0}: 10 scans, 2 marks", path);

FileDataProvider reader = new FileDataProvider();
reader.OpenReader(path);
// Arguments are evaluated left to right, so the properties are read after ReadInfo has filled
// them.
Console.WriteLine("ReadInfo: {0}, model {1}, {2} scans, {3} marks", reader.ReadInfo(), reader.ModelCode, reader.FileDataNum, reader.FileMarkNum);
for (int i = 0; i < reader.TagNum; i++)
{
    TagInfo tag = reader.GetChannel(i).GetTagInfo();
    Console.WriteLine("tag {0}: {1} ({2}) [{3}] {4}..{5}", i, tag.tagNo, tag.tagComment, tag.channelInfo.unit, tag.channelInfo.min, tag.channelInfo.max);
}
reader.ReadData(0);
long startNo, endNo;
reader.GetDataRange(out startNo, out endNo);
Console.WriteLine("scans {0}..{1}", startNo, endNo);
// Prints scans 0, 3, 6 and 9.
for (long no = startNo; no <= endNo; no += 3)
{
    byte[] scan = reader.GetScanData(no);
    Console.WriteLine("scan {0}: TEMP {1}, PRESS {2}", no, BitConverter.ToSingle(scan, 4), BitConverter.ToSingle(scan, 12));
}
reader.ReadMark(0);
foreach (DataMark mark in reader.Marks)
{
    Console.WriteLine("mark at {0}, {1:HH:mm:ss.f}: {2}", mark.dataNo, mark.dataTime, mark.label);
}
reader.CloseReader();
File.Delete(path);
