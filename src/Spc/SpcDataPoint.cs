/*
 * One value of the series that the SPC charts plot: its position in the time-ordered list, the
 * measured value, when it was taken, and the serial number of the part it came from.
 */
namespace Spc
{
    /// <summary>
    /// SPC数据点
    /// </summary>
    public class SpcDataPoint
    {
        /// <summary>
        /// 序号（从0开始）
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 测量值
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// 测量时间
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 原始数据（零件序列号）
        /// </summary>
        public string? OriginData { get; set; }
    }
}
