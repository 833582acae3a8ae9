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
                Assert.Equal(no >= 40 && no < 60 ? LackScan() : Scan(no), reader.GetScanData(no));
            }
            Assert.Equal(new[] { (5L, "before"), (65L, "after") }, reader.Marks.Select(mark => (mark.dataNo, mark.label)));
        }
    }
}
