/*
 * The outcome of one I-MR analysis: the points and their moving ranges, the control limits of
 * both charts, the points outside the limits, the capability indexes and the advice text.
 */
namespace Spc
{
    /// <summary>
    /// SPC分析结果
    /// </summary>
    public class SpcResult
    {
        /// <summary>
        /// 数据点
        /// </summary>
        public List<SpcDataPoint> DataPoints { get; set; } = [];

        /// <summary>
        /// 移动极差
        /// </summary>
        public List<double> MovingRanges { get; set; } = [];

        /// <summary>
        /// 异常点
        /// </summary>
        public List<AnomalyPoint> AnomalousPoints { get; set; } = [];

        /// <summary>
        /// I图中心线
        /// </summary>
        public double I_CL { get; set; }

        /// <summary>
        /// I图上控制限
        /// </summary>
        public double I_UCL { get; set; }

        /// <summary>
        /// I图下控制限
        /// </summary>
        public double I_LCL { get; set; }

        /// <summary>
        /// MR图中心线
        /// </summary>
        public double MR_CL { get; set; }

        /// <summary>
        /// MR图上控制限
        /// </summary>
        public double MR_UCL { get; set; }

        /// <summary>
        /// MR图下控制限
        /// </summary>
        public double MR_LCL { get; set; }

        /// <summary>
        /// 过程能力指数CP
        /// </summary>
        public double CP { get; set; }

        /// <summary>
        /// 过程能力指数CPK
        /// </summary>
        public double CPK { get; set; }

        /// <summary>
        /// 过程能力建议
        /// </summary>
        public string? CapabilitySuggestion { get; set; }
    }
}
