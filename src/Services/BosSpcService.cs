/*
 * Turns stored weld measurements into individual and moving-range chart statistics. CalculateIMR
 * opens a database connection from the local settings file, fetches points through
 * BosSpcRepository, and fills one SpcResult in a fixed order. Control limits come first, because
 * anomaly detection compares values against I_UCL and I_LCL and the capability step reads MR_CL
 * and I_CL. Anomalies, Cp/Cpk and the advice text chosen from Cpk follow.
 */
using System.Configuration;
using System.Linq;
using Biz.Bos6000;
using Core.Utils;
using ScottPlot;
using ScottPlot.Plottables;
using Spc;
using SolleRa.Config;
using SolleRa.Sugar;
using SolleRa.WpfModule.Data;

namespace Module.Bos6000.Spc.Services
{
    /// <summary>
    /// SPC数据服务类，负责获取和分析SPC数据
    /// </summary>
    public class BosSpcService
    {
        /// <summary>
        /// 计算I-MR统计过程控制
        /// </summary>
        /// <param name="parameterName">参数名称</param>
        /// <param name="spotName">点焊机名称</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="usl">规格上限</param>
        /// <param name="lsl">规格下限</param>
        /// <returns>SPC分析结果</returns>
        public async Task<SpcResult> CalculateIMR(
            string parameterName,
            string? spotName,
            DateTime startTime,
            DateTime endTime,
            double usl,
            double lsl
        )
        {
            // The settings and connection are rebuilt on every call, so no state carries over
            // between analyses.
            var cfg = ConfigManager.Instance.LoadConfig<DatabaseSettings>(
                path: Constants.LocalDbConfigFilePath
            );
            if (cfg is null)
            {
                throw new ConfigurationErrorsException("获取本地数据库配置失败");
            }
            var sugar = new Sugar(cfg.ToSugarConfig());
            BosSpcRepository spcGetter = new BosSpcRepository(sugar);
            // 从数据库获取SPC数据
            List<SpcDataPoint> dataPoints = await spcGetter.GetSpcDataAsync(
                parameterName,
                spotName,
                startTime,
                endTime
            );

            // At least two values are needed to form one moving range; Average over an empty
            // MovingRanges list would throw. The early result holds only the points, so its
            // limits, Cp, Cpk and advice are left unset.
            if (dataPoints.Count < 2)
            {
                // 数据点不足，返回空结果
                return new SpcResult { DataPoints = dataPoints };
            }

            // 执行计算
            var result = new SpcResult { DataPoints = dataPoints };

            // 1. 计算控制限
            CalculateControlLimits(result);

            // 2. 检测异常点
            DetectAnomalies(result);

            // 3. 计算过程能力
            CalculateProcessCapability(result, usl, lsl);

            // 4. 生成过程能力建议
            result.CapabilitySuggestion = GenerateCapabilitySuggestion(result.CPK);

            return result;
        }

        /// <summary>
        /// 计算控制限
        /// </summary>
        /// <param name="result">SPC分析结果</param>
        private void CalculateControlLimits(SpcResult result)
        {
            // Example: values 10, 12, 11 give I_CL 11, moving ranges 2 and 1, MR_CL 1.5, I_UCL 11
            // + 2.66 × 1.5 = 14.99, I_LCL 7.01, MR_UCL 4.9005.
            var values = result.DataPoints.Select(dp => dp.Value).ToList();

            // 计算I控制图中心线
            result.I_CL = values.Average();

            // 计算移动极差
            for (int i = 1; i < values.Count; i++)
            {
                // Each range pairs a point with the one before it in list order, so n points yield
                // n − 1 ranges.
                result.MovingRanges.Add(Math.Abs(values[i] - values[i - 1]));
            }

            // 计算MR控制图中心线
            result.MR_CL = result.MovingRanges.Average();

            // 计算控制限 (使用2.66系数计算I图的控制限)
            result.I_UCL = result.I_CL + 2.66 * result.MR_CL;
            // The moving-range chart gets no lower limit here; for subgroups of two the standard
            // D3 factor is zero.
            result.I_LCL = result.I_CL - 2.66 * result.MR_CL;

            // 计算MR控制图控制限 (D4 = 3.267 for n=2)
            result.MR_UCL = 3.267 * result.MR_CL;
        }

        /// <summary>
        /// 检测异常点
        /// </summary>
        /// <param name="result">SPC分析结果</param>
        private void DetectAnomalies(SpcResult result)
        {
            // Only the individual values are checked. Moving ranges are not compared with MR_UCL.
            foreach (var point in result.DataPoints)
            {
                // The comparisons are strict, so a value exactly on a control limit is not
                // flagged.
                if (point.Value > result.I_UCL)
                {
                    result.AnomalousPoints.Add(
                        new AnomalyPoint
                        {
                            Index = point.Index,
                            Value = point.Value,
                            Timestamp = point.Timestamp,
                            OriginData = point.OriginData,
                            Reason = $"超出上控制限 (UCL: {result.I_UCL:F4})",
                        }
                    );
                }
                else if (point.Value < result.I_LCL)
                {
                    result.AnomalousPoints.Add(
                        new AnomalyPoint
                        {
                            Index = point.Index,
                            Value = point.Value,
                            Timestamp = point.Timestamp,
                            OriginData = point.OriginData,
                            Reason = $"低于下控制限 (LCL: {result.I_LCL:F4})",
                        }
                    );
                }
            }
        }

        /// <summary>
        /// 计算过程能力
        /// </summary>
        /// <param name="result">SPC分析结果</param>
        /// <param name="usl">规格上限</param>
        /// <param name="lsl">规格下限</param>
        private void CalculateProcessCapability(SpcResult result, double usl, double lsl)
        {
            // 估计标准差 (使用移动极差估计)
            var sigma = result.MR_CL / 1.128; // d2 = 1.128 for n=2

            // Sigma is zero only when every consecutive pair is equal. Cp is then infinite, and so
            // is Cpk, negative when the centre line lies outside the specification limits.
            if (sigma == 0)
            {
                // 如果标准差为0，说明数据完全一致，过程能力无限大
                result.CP = double.PositiveInfinity;
                result.CPK = Math.Min(usl - result.I_CL, result.I_CL - lsl) < 0
                    ? double.NegativeInfinity
                    : double.PositiveInfinity;
                return;
            }

            // 计算CP
            var sigma6 = 6 * sigma;
            // If the values contain NaN, sigma is NaN: the zero test above fails, this test fails
            // too, and Cp becomes 0 while Cpk comes out NaN.
            if (sigma6 > 0)
            {
                // Example: USL 12, LSL 8, MR_CL 1.5 give sigma 1.3298, 6σ 7.979 and Cp 0.501. If
                // USL is below LSL, Cp is negative.
                result.CP = (usl - lsl) / sigma6;
            }
            else
            {
                result.CP = 0; // 避免除零错误
            }

            // 计算CPK
            var cpkUsl = (usl - result.I_CL) / (3 * sigma);
            var cpkLsl = (result.I_CL - lsl) / (3 * sigma);
            // Continuing the example with I_CL 11, the upper side gives 1/3.989 = 0.251 and the
            // lower side 3/3.989 = 0.752. Cpk takes the smaller value, 0.251, so the side nearer
            // its limit decides.
            result.CPK = Math.Min(cpkUsl, cpkLsl);
        }

        /// <summary>
        /// 生成过程能力建议
        /// </summary>
        /// <param name="cpk">CPK值</param>
        /// <returns>过程能力建议</returns>
        private string GenerateCapabilitySuggestion(double cpk)
        {
            // Lower bounds are inclusive, so 1.33 falls in the "good" band. NaN matches none of
            // the relational patterns and reaches the final default arm.
            return cpk switch
            {
                < 1.0 => "过程能力不足。需要立即分析并采取措施减少变异。",
                >= 1.0 and < 1.33 => "过程能力尚可，但有待改进。建议关注过程中心偏移和变异。",
                >= 1.33 and < 1.67 => "过程能力良好。应继续保持监控，确保过程稳定。",
                >= 1.67 and < 2.0 => "过程能力优秀。过程非常稳定，变异很小。",
                >= 2.0 => "过程能力达到世界级水平（六西格玛水平）。",
                _ => "无法计算CPK或数据不足。",
            };
        }
    }
}
