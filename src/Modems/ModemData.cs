/*
 * Holds the statistics from one modem reading, with rates in kbps and loop lengths converted to
 * metres by the reader.
 */
namespace Modems
{
    public class ModemData
    {
        public int downstream { get; set; }
        public int upstream { get; set; }

        public int modemmaxdownstream { get; set; }
        public int modemmaxupstream { get; set; }

        public int calcmaxdownstream { get; set; }
        public int calcmaxupstream { get; set; }

        public double distanceA { get; set; }
        public double distanceB { get; set; }
        public double distanceC{ get; set; }

        /// <summary>
        /// Averages the three loop-length estimates and truncates, e.g. 300, 310 and 321 give 931 /
        /// 3 = 310.33, so 310.
        /// </summary>
        public int distanceAVG { get { return (int)((distanceA + distanceB + distanceC) / 3); } }
        public double training { get; set; }
        public double att { get; set; }
        public string profile { get; set; }

        public string modem { get; set; }
    }
}
