/*
 * A data point that lies outside the individual chart's control limits, with the reason it was
 * flagged.
 */
namespace Spc
{
    /// <summary>
    /// 异常点
    /// </summary>
    public class AnomalyPoint : SpcDataPoint
    {
        /// <summary>
        /// 异常原因
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }
}
