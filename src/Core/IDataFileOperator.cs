/*
 * Names the steps of writing one data file (open, header, data, marks, close, merging the marks)
 * and of reading it back; the bool results report whether a step succeeded.
 */
namespace MelviRix.Data.Core
{
    /// <summary>
    /// Writes and reads one data file.
    /// </summary>
    public interface IDataFileOperator
    {
        bool OpenWriter(string path);
        bool OpenReader(string path);
        void CloseWriter();
        void CloseReader();
        void MergeMarkFile();
        bool ReadInfo();
        bool ReadData(long startNo, int requestDataNum = -1);
        bool ReadData(ref long startNo, ref long endNo, out byte[] data);
        bool ReadMark(int index, int markNum = -1);
        bool WriteInfo();
        bool WriteData();
        bool WriteMark();
        bool RewriteInterval(double interval);
    }
}
