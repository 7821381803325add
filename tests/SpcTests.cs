/*
 * Tests of the module's jobs through its own code, on a real SQLite database. Each test makes a
 * new database, points the settings file at Constants.LocalDbConfigFilePath to it and lets the
 * module's table type create bos_record, so the tests run one at a time. Values go into the Pha2
 * column, row i at T0 plus i minutes.
 */
using System.Configuration;
using System.Text.Json;
using System.Text.RegularExpressions;
using Biz.Bos6000;
using Core.Utils;
using Microsoft.Data.Sqlite;
using Module.Bos6000.Spc;
using Module.Bos6000.Spc.Services;
using Module.Bos6000.Spc.ViewModels;
using ScottPlot;
using SolleRa.Config;
using SolleRa.Sugar;
using SolleRa.WpfModule.Data;
using Spc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Module.Bos6000.Spc.Tests;

public class SpcTests
{
    /// <summary>
    /// This is the advice that the service gives in its lowest capability band; several tests
    /// expect it.
    /// </summary>
    private const string LowestAdvice = "过程能力不足。需要立即分析并采取措施减少变异。";
    /// <summary>
    /// This is a fixed base time. Seed stamps row i at T0 plus i minutes, so a window of T0 to T0
    /// plus n minutes picks rows by their position.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 8, 0, 0);

    /// <summary>
    /// The module's service and view model find the database through the settings file at the
    /// shared path. Writing that file is what points them at this fresh database, and the returned
    /// Sugar serves tests that build a repository directly.
    /// </summary>
    private static Sugar Seed(params (string Spot, double Value)[] rows)
    {
        var file = Path.Combine(Path.GetTempPath(), $"bos_{Guid.NewGuid():N}.db");
        // The Config folder may not exist in the test output, and WriteAllText would then fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Constants.LocalDbConfigFilePath)!);
        File.WriteAllText(Constants.LocalDbConfigFilePath,
            JsonSerializer.Serialize(new DatabaseSettings { ConnectionString = $"Data Source={file}" }));
        var sugar = new Sugar(ConfigManager.Instance.LoadConfig<DatabaseSettings>(Constants.LocalDbConfigFilePath)!.ToSugarConfig());
        // The table comes from the module's own declared types, so bos_record has the columns that
        // BosRecord's attributes name.
        sugar.GetDb().CodeFirst.InitTables(new Bos6000SpcModule().GetDatabaseTableTypes().ToArray());

        using var connection = new SqliteConnection($"Data Source={file}");
        connection.Open();
        for (var i = 0; i < rows.Length; i++)
        {
            using var command = connection.CreateCommand();
            // Only these four columns are filled, and every other measured column stays NULL. That
            // is why the Pha1 query in the repository test returns nothing.
            command.CommandText = "INSERT INTO bos_record (serial_no, spot_name, create_time, pha2) VALUES ($serial, $spot, $time, $value)";
            command.Parameters.AddWithValue("$serial", $"SN{i}");
            command.Parameters.AddWithValue("$spot", rows[i].Spot);
            command.Parameters.AddWithValue("$time", T0.AddMinutes(i));
            command.Parameters.AddWithValue("$value", rows[i].Value);
            command.ExecuteNonQuery();
        }
        return sugar;
    }

    /// <summary>
    /// Every row goes to spot A, and the analysis runs with no spot and a one-day window, so each
    /// seeded value is analysed in insertion order.
    /// </summary>
    private static Task<SpcResult> Analyse(double usl, double lsl, params double[] values)
    {
        Seed(values.Select(v => ("A", v)).ToArray());
        return new BosSpcService().CalculateIMR(nameof(BosRecord.Pha2), null, T0, T0.AddDays(1), usl, lsl);
    }

    [Fact]
    public async Task Module_DeclaresItsTableAndInitializes()
    {
        var module = new Bos6000SpcModule();

        Assert.Equal("Bos6000SpcModule", module.ModuleId);
        Assert.False(module.HasSettingsPage);
        Assert.Equal([typeof(BosRecord)], module.GetDatabaseTableTypes());
        Assert.True(await module.InitializeAsync());
    }

    [Fact]
    public async Task ViewModel_OffersParametersAndSpots_AndAnalysesThePickedParameter()
    {
        Seed(("A", 10), ("B", 50), ("A", 12), ("A", 11));
        var viewModel = new BosSpcViewModel();

        // The parameter list is every BosRecord property after SerialNo, SpotName and CreateTime,
        // in declaration order. The keys are the display names, and the first one is selected by
        // default.
        Assert.Equal(typeof(BosRecord).GetProperties().Skip(3).Select(p => p.Name), viewModel.AvailableParameters.Values);
        Assert.Equal(nameof(BosRecord.IActual1), viewModel.SelectedParameter);
        Assert.Equal(viewModel.AvailableParameters.Keys.First(), viewModel.SelectedParameterName);
        // The spot names come back once each and sorted, although A was inserted three times.
        Assert.Equal(["A", "B"], viewModel.AvailableSpotNames);

        viewModel.SelectedParameter = nameof(BosRecord.Pha2);
        Assert.Equal("二段相位角", viewModel.SelectedParameterName);

        viewModel.SpotName = "A";
        viewModel.StartTime = T0;
        viewModel.EndTime = T0.AddMinutes(3);
        viewModel.Usl = 12;
        viewModel.Lsl = 8;
        await viewModel.LoadSpcDataCommand.ExecuteAsync(null);

        var result = viewModel.SpcResult;
        Assert.Equal([10, 12, 11], result.DataPoints.Select(p => p.Value));
        Assert.Equal([2, 1], result.MovingRanges);
        Assert.Equal(11, result.I_CL, 3);
        Assert.Equal(1.5, result.MR_CL, 3);
        Assert.Equal(14.99, result.I_UCL, 3);
        Assert.Equal(7.01, result.I_LCL, 3);
        Assert.Equal(4.9005, result.MR_UCL, 3);
        // σ is 1.5 / 1.128 ≈ 1.3298. CP is (12 − 8) / (6σ) ≈ 0.501, and CPK is min(12 − 11, 11 −
        // 8) / (3σ) ≈ 0.251, which falls in the lowest advice band.
        Assert.Equal(0.501, result.CP, 3);
        Assert.Equal(0.251, result.CPK, 3);
        Assert.Equal(LowestAdvice, result.CapabilitySuggestion);
    }

    [Fact]
    public async Task ViewModel_LogsFailuresOfLoadingAndOfAnalysis()
    {
        var log = new StringWriter();
        // The stub log writes to standard error, so redirecting it lets the test read the logged
        // lines.
        Console.SetError(log);
        Seed();
        // With the settings file gone before construction, the view model logs the failure instead
        // of throwing.
        File.Delete(Constants.LocalDbConfigFilePath);
        _ = new BosSpcViewModel();
        Assert.Contains("获取本地数据库配置失败", log.ToString());

        Seed();
        var viewModel = new BosSpcViewModel();
        // The file is deleted only after construction, so this part checks that the load command
        // itself logs the failure.
        File.Delete(Constants.LocalDbConfigFilePath);
        log.GetStringBuilder().Clear();
        // The error box that follows the log line needs WPF, which does not load here.
        await Record.ExceptionAsync(() => viewModel.LoadSpcDataCommand.ExecuteAsync(null));
        Assert.Contains("获取本地数据库配置失败", log.ToString());
    }

    [Fact]
    public async Task Repository_FiltersBySpotAndInclusiveTimes_AndRejectsUnknownNames()
    {
        // The rows are 0:A1, 1:A2, 2:B3, 3:A4 and 4:A5 at T0 plus 0 to 4 minutes.
        var repository = new BosSpcRepository(Seed(("A", 1), ("A", 2), ("B", 3), ("A", 4), ("A", 5)));

        // The window of +1 to +3 minutes at spot A keeps rows 1 and 3. Their indexes restart at 0
        // in the result, and the second timestamp equals the end time, so both ends of the window
        // are included.
        var spotA = await repository.GetSpcDataAsync(nameof(BosRecord.Pha2), "A", T0.AddMinutes(1), T0.AddMinutes(3));
        Assert.Equal([2, 4], spotA.Select(p => p.Value));
        Assert.Equal([0, 1], spotA.Select(p => p.Index));
        Assert.Equal(["SN1", "SN3"], spotA.Select(p => p.OriginData));
        Assert.Equal(T0.AddMinutes(3), spotA[1].Timestamp);

        // An empty spot name applies no spot filter, so row 2 from spot B is included as well.
        var allSpots = await repository.GetSpcDataAsync(nameof(BosRecord.Pha2), "", T0.AddMinutes(1), T0.AddMinutes(3));
        Assert.Equal([2, 3, 4], allSpots.Select(p => p.Value));
        Assert.Empty(await repository.GetSpcDataAsync(nameof(BosRecord.Pha1), "", T0, T0.AddDays(1)));

        // Parameter names must match a BosRecord property exactly; the column name pha2 is
        // rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetSpcDataAsync("pha2", "", T0, T0.AddDays(1)));
    }

    [Fact]
    public async Task Service_FewerThanTwoPoints_ReturnsThePointsOnly()
    {
        // With a single point there is no moving range, so the limits keep their default of 0 and
        // no advice is set.
        var result = await Analyse(12, 8, 10);

        Assert.Single(result.DataPoints);
        Assert.Empty(result.MovingRanges);
        Assert.Equal(0, result.I_UCL);
        Assert.Null(result.CapabilitySuggestion);
    }

    [Fact]
    public async Task Service_SigmaZero_GivesInfiniteCapability_AndPointsOnTheLimitsAreNotAnomalies()
    {
        // Equal values give MR̄ = 0 and σ = 0. CP is 4 / 0 = +∞, and CPK is min(12 − 5, 5 − 8) / 0
        // = −3 / 0 = −∞. The limits collapse to 5, and points lying on them are not flagged.
        var result = await Analyse(12, 8, 5, 5, 5);

        Assert.Equal(double.PositiveInfinity, result.CP);
        Assert.Equal(double.NegativeInfinity, result.CPK);
        Assert.Equal(LowestAdvice, result.CapabilitySuggestion);
        Assert.Empty(result.AnomalousPoints);
    }

    [Fact]
    public async Task Service_FlagsPointsAboveUclAndBelowLcl()
    {
        // There are 14 values with mean 140 / 14 = 10. The moving ranges are eleven zeros, then 10
        // and 20, so MR̄ = 30 / 13 ≈ 2.308 and the limits are about 16.14 and 3.86. That flags 20
        // at index 12 and 0 at index 13.
        var result = await Analyse(12, 8, [.. Enumerable.Repeat(10.0, 12), 20, 0]);

        Assert.Equal([12, 13], result.AnomalousPoints.Select(p => p.Index));
        Assert.StartsWith("超出上控制限", result.AnomalousPoints[0].Reason);
        Assert.StartsWith("低于下控制限", result.AnomalousPoints[1].Reason);
        Assert.Equal("SN12", result.AnomalousPoints[0].OriginData);
    }

    [Fact]
    public async Task Service_CapableProcess_GetsAHigherAdviceBand()
    {
        // With the same values as the view model test but wider limits, CPK is min(30 − 11, 11 +
        // 10) / (3 × 1.3298) ≈ 4.76, which reaches the top advice band.
        var result = await Analyse(30, -10, 10, 12, 11);

        Assert.Equal("过程能力达到世界级水平（六西格玛水平）。", result.CapabilitySuggestion);
    }

    [Fact]
    public async Task Service_MissingSettingsFile_Throws()
    {
        Seed();
        File.Delete(Constants.LocalDbConfigFilePath);

        // The service reports a missing settings file as ConfigurationErrorsException.
        await Assert.ThrowsAsync<ConfigurationErrorsException>(() =>
            new BosSpcService().CalculateIMR(nameof(BosRecord.Pha2), null, T0, T0.AddDays(1), 12, 8));
    }

    /// <summary>
    /// This builds plain signal charts for both series, writes the report from the template copied
    /// to the output folder, and checks the report's shape. The file must land in the given folder,
    /// no {{ placeholder may remain, and exactly two img tags must point to existing PNG files.
    /// </summary>
    private static async Task<string> Report(SpcResult result)
    {
        var iChart = new Plot();
        iChart.Add.Signal(result.DataPoints.Select(p => p.Value).ToArray());
        var mrChart = new Plot();
        mrChart.Add.Signal(result.MovingRanges.ToArray());
        var folder = Path.Combine(Path.GetTempPath(), $"spc_{Guid.NewGuid():N}");

        var path = await SpcReportGenerator.GenerateReportAsync(result, iChart, mrChart,
            Path.Combine(AppContext.BaseDirectory, "report_template.html"), folder, "二段相位角", null);

        Assert.Equal(folder, Path.GetDirectoryName(path));
        var html = await File.ReadAllTextAsync(path);
        Assert.DoesNotContain("{{", html);
        var images = Regex.Matches(html, "<img src=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, images.Count);
        Assert.All(images, image => Assert.True(File.Exists(image) && image.EndsWith(".png")));
        return html;
    }

    [Fact]
    public async Task Report_ShowsCapabilityChartsAndAnomalies()
    {
        // Twelve 10s and then 20 give a mean of about 10.77 and MR̄ = 10 / 12 ≈ 0.833, so the UCL
        // is about 12.99 and 20 at index 12 (SN12) is the only anomaly.
        var result = await Analyse(12, 8, [.. Enumerable.Repeat(10.0, 12), 20]);

        var html = await Report(result);

        Assert.Contains($"<td>{result.CPK:F3}</td>", html);
        Assert.Contains("<td>13</td>", html);
        Assert.Contains("<td>SN12</td>", html);
    }

    [Fact]
    public async Task Report_WithoutAnomalies_SaysSo()
    {
        // The values 10, 12 and 11 lie inside 7.01 to 14.99, so the report carries the no-anomaly
        // sentence instead of rows.
        var html = await Report(await Analyse(12, 8, 10, 12, 11));

        Assert.Contains("本次分析未检测到异常点。", html);
    }
}
