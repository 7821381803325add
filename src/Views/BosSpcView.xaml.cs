/*
 * Hosts the two stacked ScottPlot charts of the SPC view and redraws them whenever its view model
 * publishes a new SpcResult. The constructor creates its own BosSpcViewModel, makes it the
 * DataContext and subscribes to its PropertyChanged event, so the charts update only when that
 * event is raised for SpcResult. UpdateCharts keeps the latest result in _spcResult. ExportReport
 * passes that result, both plots, and the view model's selected parameter and spot to
 * SpcReportGenerator.
 */
using Microsoft.Win32;
using Module.Bos6000.Spc.Services;
using Module.Bos6000.Spc.ViewModels;
using ScottPlot;
using ScottPlot.Palettes;
using Spc;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolleRa.Logger;
using SolleRa.WpfModule.Controls.Controls;

namespace Module.Bos6000.Spc.Views
{
    /// <summary>
    /// BosSpcView.xaml 的交互逻辑
    /// </summary>
    public partial class BosSpcView : UserControl
    {
        /// <summary>
        /// Holds the last result drawn by UpdateCharts. It stays null until the first result
        /// arrives, and while it is null ExportReport refuses to run.
        /// </summary>
        SpcResult _spcResult;
        /// <summary>
        /// The path is resolved against the application's base directory. This class never checks
        /// that the file exists there.
        /// </summary>
        private readonly string _templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report_template.html");
        private readonly BosSpcViewModel _viewModel;

        public BosSpcView()
        {
            InitializeComponent();

            // 初始化并设置 ViewModel
            _viewModel = new BosSpcViewModel();
            DataContext = _viewModel;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // Both plots get the same dark styling once, so the two stacked charts look alike.
            InitPlotStyle(IChart.Plot);
            InitPlotStyle(MrChart.Plot);
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to SpcResult triggers a redraw. Changing the parameter or spot
            // selection leaves the charts as they are until a new result is published.
            if (e.PropertyName == nameof(BosSpcViewModel.SpcResult))
            {
                UpdateCharts();
            }
        }
        private void InitPlotStyle(ScottPlot.Plot plot)
        {
            plot.Add.Palette = new Penumbra();
            plot.Axes.Color(ScottPlot.Color.FromHex("#d7d7d7"));
            plot.Grid.MajorLineColor = Color.FromHex("#404040");

            plot.FigureBackground.Color = Color.FromHex("#0D1128");
            plot.DataBackground.Color = Color.FromHex("#0D1128");


            plot.Axes.Bottom.Label.FontSize = 14;
            plot.Axes.Left.Label.FontSize = 14;
            // Lets ScottPlot pick fonts that can render the Chinese titles and labels set in
            // UpdateCharts.
            plot.Font.Automatic();

            var legend = plot.Legend;
            legend.FontColor = Color.FromHex("#ffffff");
            legend.BackgroundColor = Color.FromHex("#04081C");
            legend.OutlineStyle.Color = Color.FromHex("#d7d7d7");
        }

        private void UpdateCharts()
        {
            // Returns before anything is cleared, so the previous charts stay on screen when there
            // is no result.
            if (_viewModel?.SpcResult == null) return;

            var result = _viewModel.SpcResult;
            _spcResult = result;

            IChart.Plot.Clear();

            // 绘制 I-Chart（个体值控制图）
            if (result != null && result.DataPoints.Any())
            {
                // Signal places values at x = 0, 1, 2 and so on. The x axis is therefore the
                // sample index, not the timestamp.
                var values = result.DataPoints.Select((d) => d.Value).ToArray();
                var signal = IChart.Plot.Add.Signal(values);
                signal.LegendText = "测量值";
                // Point markers appear once the view is zoomed in far enough, and they grow no
                // larger than this size.
                signal.MaximumMarkerSize = 20;

                // 添加控制线
                IChart.Plot.Add.HorizontalLine(result.I_UCL, 2, Colors.Red, LinePattern.Dashed).LabelText = "UCL";
                IChart.Plot.Add.HorizontalLine(result.I_CL, 2, Colors.BlueViolet, LinePattern.Solid).LabelText = "CL";
                IChart.Plot.Add.HorizontalLine(result.I_LCL, 2, Colors.Red, LinePattern.Dashed).LabelText = "LCL";

                // 设置标题和标签
                IChart.Plot.Title("I-Chart (个体值图)");
                IChart.Plot.XLabel("样本序号");
                IChart.Plot.YLabel("测量值");
                IChart.Plot.Legend.IsVisible = true;
                IChart.Plot.Font.Automatic();
            }

            // 绘制 MR-Chart（移动极差图）
            MrChart.Plot.Clear();
            if (result != null && result.MovingRanges.Any())
            {
                var mr = result.MovingRanges.ToArray();
                var mrSignal = MrChart.Plot.Add.Signal(mr);
                mrSignal.LegendText = "移动极差";
                mrSignal.MaximumMarkerSize = 20;

                // 添加控制线
                MrChart.Plot.Add.HorizontalLine(result.MR_UCL, 2, Colors.Red, LinePattern.Dashed).LabelText = "UCL";
                MrChart.Plot.Add.HorizontalLine(result.MR_CL, 2, Colors.BlueViolet, LinePattern.Solid).LabelText = "CL";
                MrChart.Plot.Add.HorizontalLine(result.MR_LCL, 2, Colors.Red, LinePattern.Dashed).LabelText = "LCL";

                // 设置标题和标签
                MrChart.Plot.Title("MR-Chart (移动极差图)");
                MrChart.Plot.XLabel("样本序号");
                MrChart.Plot.YLabel("移动极差");
                MrChart.Plot.Legend.IsVisible = true;
                MrChart.Plot.Font.Automatic();
            }

            // Both plots are unlinked before they are linked again, so every update starts from no
            // links, however often UpdateCharts has run. The links cover only the x axis: panning
            // or zooming one chart horizontally moves the other, while each chart keeps its own y
            // scale.
            IChart.Plot.Axes.UnlinkAll();
            MrChart.Plot.Axes.UnlinkAll();

            IChart.Plot.Axes.Link(MrChart.Plot, true, false); // I-Chart X轴 -> MR-Chart X轴
            MrChart.Plot.Axes.Link(IChart.Plot, true, false); // MR-Chart X轴 -> I-Chart X轴

            // Autoscaling after linking lets each chart fit its own data and limit lines.
            IChart.Plot.Axes.AutoScale();
            MrChart.Plot.Axes.AutoScale();


            // Refresh is required for the cleared and newly added plottables to appear.
            IChart.Refresh();
            MrChart.Refresh();
        }

        /// <summary>
        /// Restores the automatic view after the user has panned or zoomed. It works on whatever
        /// the plots currently hold, including empty plots.
        /// </summary>
        public void ResetPlotScale(object sender, EventArgs e)
        {
            IChart.Plot.Axes.AutoScale();
            MrChart.Plot.Axes.AutoScale();
            IChart.Refresh();
            MrChart.Refresh();
        }

        public async void ExportReport(object sender, EventArgs e)
        {
            if (_spcResult == null)
            {
                SolleRa.WpfModule.Controls.Controls.MessageBox.Show("请先进行分析");
                return;
            }
            // The dialog starts in the application's base directory and allows one folder only.
            var folderDialog = new OpenFolderDialog();
            try
            {
                folderDialog.Multiselect = false;
                folderDialog.DefaultDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var result = folderDialog.ShowDialog();
                if (result == false || !(bool)result)
                {
                    return;
                }
                if (string.IsNullOrEmpty(folderDialog.FolderName))
                {
                    return;
                }
                // Passes the live plot objects rather than copies of the data, together with the
                // chosen folder.
                await SpcReportGenerator.GenerateReportAsync(_spcResult, IChart.Plot, MrChart.Plot, _templatePath, folderDialog.FolderName, _viewModel.SelectedParameterName, _viewModel.SpotName);
                SolleRa.WpfModule.Controls.Controls.MessageBox.Success("导出成功!");
            }
            catch (Exception ex)
            {
                // Exceptions thrown while showing the dialog or writing the report are logged
                // together with the exception and shown to the user with its message.
                Log.Error("导出SPC报告失败", ex);
                SolleRa.WpfModule.Controls.Controls.MessageBox.Error("导出SPC报告失败", ex.Message);
            }
        }
    }
}
