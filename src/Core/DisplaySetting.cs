/*
 * Holds a display layout as a tree that the constructors build whole: groups, each with its waves,
 * each wave with one axis. No slot is null once a DisplaySetting is made. Initialize only switches
 * use flags on; every other field keeps its default until a caller sets it.
 */
namespace MelviRix.Data.Core
{
    /// <summary>
    /// No members: fields of these enum types stay at their default 0.
    /// </summary>
    public enum DigitFormat
    {
    }

    public enum AxisType
    {
    }

    public enum TitleMode
    {
    }

    public enum MeterType
    {
        /// <summary>
        /// Being 0, DEFAULT is what a new wave's meterType holds.
        /// </summary>
        DEFAULT,
    }

    public static class DataHelper
    {
        /// <summary>
        /// Passed to the DisplaySetting constructor, the two sizes give 50 × 50 = 2500 waves.
        /// </summary>
        public const int NUM_Group = 50;
        public const int NUM_WavePerGroup = 50;
    }

    public struct ColorValue
    {
        public int R;
        public int G;
        public int B;
        public int A;
    }

    /// <summary>
    /// Display groups, each with a fixed number of waves.
    /// </summary>
    public class DisplaySetting
    {
        public GroupSetting[] groups;

        public DisplaySetting(int groupNum, int wavePerGroup)
        {
            groups = new GroupSetting[groupNum];
            for (int i = 0; i < groupNum; i++)
            {
                groups[i] = new GroupSetting(wavePerGroup);
            }
        }

        /// <summary>
        /// Puts the first groupNum groups in use with all their waves shown.
        /// </summary>
        public void Initialize(int groupNum)
        {
            // groupNum must not exceed the number of groups built, or groups[i] throws
            // IndexOutOfRangeException.
            for (int i = 0; i < groupNum; i++)
            {
                groups[i].use = true;
                foreach (WaveSetting wave in groups[i].waves)
                {
                    // WaveSetting is a class, so setting use through the loop variable changes the
                    // stored wave.
                    wave.use = true;
                }
            }
        }
    }

    public class GroupSetting
    {
        public bool use;
        public string groupName = "";
        public WaveSetting[] waves;

        public GroupSetting(int waveNum)
        {
            waves = new WaveSetting[waveNum];
            for (int i = 0; i < waveNum; i++)
            {
                waves[i] = new WaveSetting();
            }
        }
    }

    public class WaveSetting
    {
        public bool use;
        public DigitFormat format;
        public long logicalChNo;
        public double scaleMin;
        public double scaleMax;
        public double zoneMin;
        public double zoneMax;
        public MeterType meterType;
        public ColorValue color;
        /// <summary>
        /// Each wave gets its own axis object.
        /// </summary>
        public AxisSetting yAxis = new AxisSetting();
    }

    /// <summary>
    /// The trip arrays hold exactly 4 entries, the fixed length of the wave block's trip fields.
    /// </summary>
    public class AxisSetting
    {
        public short no;
        public short mode;
        public AxisType type;
        public TitleMode titleMode;
        public string title = "";
        public double[] tripValue = new double[4];
        public bool[] tripUse = new bool[4];
        public ColorValue[] tripColor = new ColorValue[4];
        public bool gridUse;
        public double gridValue;
    }
}
