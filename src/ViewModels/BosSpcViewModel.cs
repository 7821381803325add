/*
 * Backs the SPC analysis window. On construction it reads the local database settings, maps the
 * descriptions of the numeric weld columns to their property names, and loads the spot-welder
 * names, all without blocking. The user then picks a property, a welder, a time window and
 * specification limits. LoadSpcData passes these to BosSpcService.CalculateIMR and publishes the
 * returned SpcResult for binding. SelectedParameter holds the property name sent to the service,
 * and SelectedParameterName holds the matching column description; OnSelectedParameterChanged
 * keeps the two in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Biz.Bos6000;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Core.Utils;
using Module.Bos6000.Spc.Services;
using ScottPlot;
using Spc;
using SolleRa.Config;
using SolleRa.Logger;
using SolleRa.Sugar;
using SolleRa.WpfModule.Controls.Controls;
using SolleRa.WpfModule.Data;

namespace Module.Bos6000.Spc.ViewModels;

/// <summary>
/// SPC分析窗口视图模型
/// </summary>
public partial class BosSpcViewModel : ObservableObject
{
    /// <summary>
    /// SPC数据服务
    /// </summary>
    private readonly BosSpcService _spcService = new();

    /// <summary>
    /// 规格下限
    /// </summary>
    [ObservableProperty]
    private double _lsl;

    /// <summary>
    /// 可用参数列表
    /// </summary>
    [ObservableProperty]
    private Dictionary<string, string> _availableParameters = [];

    /// <summary>
    /// 可用点焊机名称列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string?> _availableSpotNames = [];

    /// <summary>
    /// 结束时间
    /// </summary>
    [ObservableProperty]
    private DateTime _endTime = DateTime.Now;

    /// <summary>
    /// 参数选项列表
    /// </summary>
    [ObservableProperty]
    private List<string> _parameterOptions;

    /// <summary>
    /// 选中的参数
    /// </summary>
    [ObservableProperty]
    private string _selectedParameter;

    /// <summary>
    /// SPC分析结果
    /// </summary>
    [ObservableProperty]
    private SpcResult _spcResult;

    /// <summary>
    /// 选中的点焊机名称
    /// </summary>
    [ObservableProperty]
    private string _spotName;

    /// <summary>
    /// 开始时间
    /// </summary>
    [ObservableProperty]
    private DateTime _startTime = DateTime.Now.AddDays(-7);

    /// <summary>
    /// 规格上限
    /// </summary>
    [ObservableProperty]
    private double _usl;

    /// <summary>
    /// 初始化 BosSpcViewModel 类的新实例
    /// </summary>
    public BosSpcViewModel()
    {
        // The constructor does not wait for the parameter map and spot names. A failure inside,
        // including a missing config, is logged and shown once the task faults.
        InitAvailableParameters().ContinueWith(task =>
        {
            Log.Error("加载SPC参数失败", task.Exception);
            MessageBox.Error("加载SPC参数失败", task.Exception!.GetBaseException().Message);
        }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// 当前选中的参数名称
    /// </summary>
    public string SelectedParameterName { get; set; }

    /// <summary>
    /// 初始化可用参数
    /// </summary>
    private async Task InitAvailableParameters()
    {
        var cfg = ConfigManager.Instance.LoadConfig<DatabaseSettings>(
            path: Constants.LocalDbConfigFilePath
        );
        if (cfg is null)
        {
            throw new ConfigurationErrorsException("获取本地数据库配置失败");
        }
        Sugar sugar = new Sugar(cfg.ToSugarConfig());
        // Column metadata comes from the SqlSugar entity mapping of BosRecord, so each column's
        // description is the label the user sees.
        var bosEntityInfo = sugar.GetDb().EntityMaintenance.GetEntityInfo<BosRecord>();

        // Only these properties are offered for analysis, and only those that also appear as
        // mapped columns of BosRecord are kept.
        var numProps = new List<string>()
        {
            nameof(BosRecord.IActual1),
            nameof(BosRecord.IActual2),
            nameof(BosRecord.IActual3),
            nameof(BosRecord.Pha1),
            nameof(BosRecord.Pha2),
            nameof(BosRecord.Pha3),
            nameof(BosRecord.VoltageActualValue),
            nameof(BosRecord.CurrentActualValue),
            nameof(BosRecord.WeldTimeActualValue),
            nameof(BosRecord.EnergyActualValue),
            nameof(BosRecord.PowerActualValue),
            nameof(BosRecord.ResistanceActualValue),
        };

        // Assigning the backing field raises no change notification, so bindings to
        // AvailableParameters are not told of the new map.
        _availableParameters = [];
        foreach (var column in bosEntityInfo.Columns)
        {
            if (numProps.Contains(column.PropertyName))
            {
                // The description is the key, so two columns with the same description would make
                // Add throw ArgumentException.
                _availableParameters.Add(
                    key: column.ColumnDescription,
                    value: column.PropertyName
                );
            }
        }
        // Writing the field skips OnSelectedParameterChanged, which is why the name is set by hand
        // on the next line. On an empty map both values come out null.
        _selectedParameter = _availableParameters.FirstOrDefault().Value;
        SelectedParameterName = _availableParameters.FirstOrDefault().Key;
        var spotNames = await new BosRepository(sugar).GetAllSpotNames();
        AvailableSpotNames = new ObservableCollection<string?>(spotNames);

    }

    /// <summary>
    /// 选中参数变化时更新参数名称
    /// </summary>
    /// <param name="value">选中的参数</param>
    partial void OnSelectedParameterChanged(string value)
    {
        // This is a linear search by property name. If no entry matches, the previous
        // SelectedParameterName is left in place.
        foreach (var parameter in _availableParameters)
        {
            if (parameter.Value.Equals(value))
            {
                SelectedParameterName = parameter.Key;
                return;
            }
        }
    }

    /// <summary>
    /// 加载SPC数据
    /// </summary>
    [RelayCommand]
    private async Task LoadSpcData()
    {

        try
        {
            // SelectedParameter carries the property name, not the description, and a null
            // SpotName is passed on as null.
            SpcResult = await _spcService.CalculateIMR(
                SelectedParameter,
                SpotName,
                StartTime,
                EndTime,
                Usl,
                Lsl
            );
            // The notification is raised again even when the generated setter saw no change, so
            // the bound view always refreshes.
            OnPropertyChanged(nameof(SpcResult));
            UpdateChart();
        }
        catch (Exception ex)
        {
            // The failure is logged and shown; the previous result and charts stay as they are.
            Log.Error("SPC分析失败", ex);
            MessageBox.Error("SPC分析失败", ex.Message);
        }
    }

    /// <summary>
    /// 更新图表
    /// </summary>
    private void UpdateChart()
    {
    }
}
