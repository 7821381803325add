/*
 * Renders an SpcResult and two ScottPlot charts into an HTML report. GenerateReportAsync reads a
 * template and saves both plots as PNG files in a cache folder. It then maps each placeholder to
 * text built from the result's limits, capability figures, sample statistics and an anomaly table.
 * After substituting every placeholder, it writes the page to a timestamped file in the output
 * directory and returns that file's path.
 */
using ScottPlot;
using Spc;
using System.IO;
using System.Text;

namespace Module.Bos6000.Spc.Services
{
    /// <summary>
    /// SPC报告生成器服务
    /// </summary>
    public static class SpcReportGenerator
    {
        /// <summary>
        /// This is a mutable static shared by all callers; the PNG files are written here under the
        /// application's base directory.
        /// </summary>
        public static string ImageCachePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".cache");

        /// <summary>
        /// 生成SPC分析报告
        /// </summary>
        /// <param name="result">SPC分析结果</param>
        /// <param name="iChartPlot">I图</param>
        /// <param name="mrChartPlot">MR图</param>
        /// <param name="templatePath">模板路径</param>
        /// <param name="outputDirectory">输出目录</param>
        /// <returns>生成的报告文件路径</returns>
        public static async Task<string> GenerateReportAsync(
            SpcResult result,
            Plot iChartPlot,
            Plot mrChartPlot,
            string templatePath,
            string outputDirectory,
            string parameterName,
            string? spotName
        )
        {
            // 读取模板文件
            string template = await File.ReadAllTextAsync(templatePath);

            // 将Plot保存为PNG文件
            var iChartImagePath = SavePlotAsPng(iChartPlot);
            // The map built next reads DataPoints[0] and calls Max/Min, so a result with no points
            // throws before anything is written. Start and end times are the first and last points
            // in list order, and Sigma repeats the service's MR_CL / 1.128 estimate.
            var mrChartImagePath = SavePlotAsPng(mrChartPlot);

            // 替换模板占位符
            var replacements = new Dictionary<string, string>
            {
                 { "{{ReportGenerateTime}}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "{{ParameterName}}", parameterName }, // 参数名称
                { "{{SpotName}}", string.IsNullOrEmpty(spotName) ? "全部" : spotName }, // 点焊机名称
                {
                    "{{StartTime}}",
                    result.DataPoints[0].Timestamp.ToString("yyyy-MM-dd HH:mm:ss")
                },
                {
                    "{{EndTime}}",
                    result.DataPoints[result.DataPoints.Count - 1].Timestamp.ToString(
                        "yyyy-MM-dd HH:mm:ss"
                    )
                },
                { "{{SampleCount}}", result.DataPoints.Count.ToString() },
                { "{{KeyConclusion}}", GetKeyConclusion(result.CPK) },
                { "{{CPK}}", result.CPK.ToString("F3") },
                { "{{CP}}", result.CP.ToString("F3") },
                { "{{Sigma}}", (result.MR_CL / 1.128).ToString("F4") },
                { "{{CapabilitySuggestion}}", result.CapabilitySuggestion },
                { "{{I_UCL}}", result.I_UCL.ToString("F4") },
                { "{{I_CL}}", result.I_CL.ToString("F4") },
                { "{{I_LCL}}", result.I_LCL.ToString("F4") },
                { "{{MR_UCL}}", result.MR_UCL.ToString("F4") },
                { "{{MR_CL}}", result.MR_CL.ToString("F4") },
                { "{{IChartImageBase64}}", iChartImagePath },
                { "{{MRChartImageBase64}}", mrChartImagePath },
                { "{{Average}}", result.I_CL.ToString("F4") },
                { "{{MaxValue}}", result.DataPoints.Max(dp => dp.Value).ToString("F4") },
                { "{{MinValue}}", result.DataPoints.Min(dp => dp.Value).ToString("F4") },
                {
                    "{{Range}}",
                    (result.DataPoints.Max(dp => dp.Value) - result.DataPoints.Min(dp => dp.Value))
                        .ToString("F4")
                },
                { "{{AnomalousPointsSection}}", GenerateAnomalousPointsTable(result.AnomalousPoints) }
            };

            foreach (var kvp in replacements)
            {
                // Every occurrence of each placeholder is replaced. Values are inserted as-is, so
                // anomaly table markup becomes part of the page.
                template = template.Replace(kvp.Key, kvp.Value);
            }

            // 确保输出目录存在
            Directory.CreateDirectory(outputDirectory);

            // 生成报告文件路径
            string fileName = $"SPC_Report_{parameterName}_{DateTime.Now:yyyyMMdd_HHmmss}.html";
            // The name has only second precision, so a second report for the same parameter within
            // the same second gets the same path and replaces the first file.
            string outputFilePath = Path.Combine(outputDirectory, fileName);

            // 写入报告文件
            await File.WriteAllTextAsync(outputFilePath, template);

            return outputFilePath;
        }

        private static string SavePlotAsPng(Plot plot)
        {
            if (!Directory.Exists(ImageCachePath))
            {
                Directory.CreateDirectory(ImageCachePath);
            }
            // The GUID keeps the two charts saved in the same second from sharing a file name; the
            // cache files are never removed here.
            var fileName = Path.Combine(ImageCachePath, $"{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.png");
            // Each chart is rendered at a fixed 1000 × 600 pixels, whatever the on-screen size.
            return plot.SavePng(fileName, 1000, 600).Path;
        }

        /// <summary>
        /// 获取关键结论
        /// </summary>
        /// <param name="cpk">CPK值</param>
        /// <returns>关键结论</returns>
        private static string GetKeyConclusion(double cpk)
        {
            // This uses coarser bands than the service's advice text, and everything from 1.33
            // upward shows the same green conclusion.
            return cpk switch
            {
                < 1.0 => "🔴 过程能力不足",
                >= 1.0 and < 1.33 => "🟡 过程能力尚可",
                _ => "🟢 过程能力优秀"
            };
        }

        /// <summary>
        /// 生成异常点表格HTML
        /// </summary>
        /// <param name="anomalousPoints">异常点列表</param>
        /// <returns>异常点表格HTML</returns>
        private static string GenerateAnomalousPointsTable(List<AnomalyPoint>? anomalousPoints)
        {
            // A null or empty list yields a short paragraph instead of an empty table.
            if (anomalousPoints == null || anomalousPoints.Count == 0)
            {
                return "<p>本次分析未检测到异常点。</p>";
            }

            var tableBuilder = new StringBuilder();
            tableBuilder.AppendLine("<table>");
            tableBuilder.AppendLine("<tr><th>序号</th><th>发生时间</th><th>零件</th><th>数值</th><th>异常原因</th></tr>");

            foreach (var point in anomalousPoints)
            {
                tableBuilder.AppendLine("<tr>");
                // The stored index is shown one-based, so the point at index 0 appears as 1.
                tableBuilder.AppendLine($"<td>{point.Index + 1}</td>");
                tableBuilder.AppendLine($"<td>{point.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")}</td>");
                // A null OriginData produces an empty cell, because the null-conditional result
                // interpolates as empty text.
                tableBuilder.AppendLine($"<td>{point.OriginData?.ToString()}</td>");
                tableBuilder.AppendLine($"<td>{point.Value:F4}</td>");
                tableBuilder.AppendLine($"<td>{point.Reason}</td>");
                tableBuilder.AppendLine("</tr>");
            }

            tableBuilder.AppendLine("</table>");
            return tableBuilder.ToString();
        }
    }
}
