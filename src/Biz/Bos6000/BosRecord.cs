/*
 * One weld as the line's data acquisition stores it in bos_record: the part's serial number, the
 * spot, the time and twelve measured values. Each measured column carries its own description,
 * which the SPC view shows as the parameter's name.
 */
using SqlSugar;

namespace Biz.Bos6000
{
    /// <summary>
    /// 博世点焊记录
    /// </summary>
    [SugarTable("bos_record")]
    public class BosRecord
    {
        /// <summary>
        /// 零件序列号
        /// </summary>
        [SugarColumn(ColumnName = "serial_no", ColumnDescription = "零件序列号")]
        public string? SerialNo { get; set; }

        /// <summary>
        /// 点位名称
        /// </summary>
        [SugarColumn(ColumnName = "spot_name", ColumnDescription = "点位名称")]
        public string? SpotName { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [SugarColumn(ColumnName = "create_time", ColumnDescription = "创建时间")]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 一段实际电流
        /// </summary>
        [SugarColumn(ColumnName = "i_actual1", ColumnDescription = "一段实际电流")]
        public double? IActual1 { get; set; }

        /// <summary>
        /// 二段实际电流
        /// </summary>
        [SugarColumn(ColumnName = "i_actual2", ColumnDescription = "二段实际电流")]
        public double? IActual2 { get; set; }

        /// <summary>
        /// 三段实际电流
        /// </summary>
        [SugarColumn(ColumnName = "i_actual3", ColumnDescription = "三段实际电流")]
        public double? IActual3 { get; set; }

        /// <summary>
        /// 一段相位角
        /// </summary>
        [SugarColumn(ColumnName = "pha1", ColumnDescription = "一段相位角")]
        public double? Pha1 { get; set; }

        /// <summary>
        /// 二段相位角
        /// </summary>
        [SugarColumn(ColumnName = "pha2", ColumnDescription = "二段相位角")]
        public double? Pha2 { get; set; }

        /// <summary>
        /// 三段相位角
        /// </summary>
        [SugarColumn(ColumnName = "pha3", ColumnDescription = "三段相位角")]
        public double? Pha3 { get; set; }

        /// <summary>
        /// 实际电压
        /// </summary>
        [SugarColumn(ColumnName = "voltage_actual_value", ColumnDescription = "实际电压")]
        public double? VoltageActualValue { get; set; }

        /// <summary>
        /// 实际电流
        /// </summary>
        [SugarColumn(ColumnName = "current_actual_value", ColumnDescription = "实际电流")]
        public double? CurrentActualValue { get; set; }

        /// <summary>
        /// 实际焊接时间
        /// </summary>
        [SugarColumn(ColumnName = "weld_time_actual_value", ColumnDescription = "实际焊接时间")]
        public double? WeldTimeActualValue { get; set; }

        /// <summary>
        /// 实际能量
        /// </summary>
        [SugarColumn(ColumnName = "energy_actual_value", ColumnDescription = "实际能量")]
        public double? EnergyActualValue { get; set; }

        /// <summary>
        /// 实际功率
        /// </summary>
        [SugarColumn(ColumnName = "power_actual_value", ColumnDescription = "实际功率")]
        public double? PowerActualValue { get; set; }

        /// <summary>
        /// 实际电阻
        /// </summary>
        [SugarColumn(ColumnName = "resistance_actual_value", ColumnDescription = "实际电阻")]
        public double? ResistanceActualValue { get; set; }
    }
}
