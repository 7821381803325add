/*
 * Reads one numeric column of BosRecord rows as a time-ordered series for the SPC charts.
 * GetSpcDataAsync first checks the requested property name and maps it to its database column. It
 * then filters by time range, and by spot when one is given, and returns points indexed from zero.
 */
using Spc;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolleRa.Sugar;
using Biz.Bos6000;

namespace Module.Bos6000.Spc
{
    public class BosSpcRepository
    {
        private readonly Sugar _sugar;

        public BosSpcRepository(Sugar sugar)
        {
            _sugar = sugar;
        }

        /// <summary>
        /// 获取BOS SPC数据点
        /// </summary>
        /// <param name="parameterName">参数字段名</param>
        /// <param name="spotName">点位名称（可选，为空时查询所有点位）</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        public async Task<List<SpcDataPoint>> GetSpcDataAsync(string parameterName, string spotName, DateTime startTime, DateTime endTime)
        {
            // The name must equal a BosRecord property name exactly, using ordinal, case-sensitive
            // comparison. Any other name throws an ArgumentException before a query is built,
            // because the name is later placed directly into SQL text.
            var validParameters = typeof(BosRecord).GetProperties().Select(p => p.Name);

            if (!validParameters.Contains(parameterName))
            {
                throw new ArgumentException($"'{parameterName}' is not a valid property of BosRecord.");
            }

            var entityInfo = _sugar.GetDb().EntityMaintenance.GetEntityInfo<BosRecord>();
            var columnInfo = entityInfo.Columns.FirstOrDefault(c => c.PropertyName == parameterName);

            // 如果找到了对应的列，使用数据库列名，否则使用参数名作为列名
            parameterName = columnInfo?.DbColumnName ?? parameterName;

            // Both time bounds are inclusive. A null or empty spotName skips the spot filter,
            // which merges all spots into one series. Rows whose chosen column is null are removed
            // in SQL, and the select fills the tuple by position with the chosen column, then
            // create_time, then serial_no.
            var queryResult = await _sugar.GetDb().Queryable<BosRecord>()
                .Where(r => r.CreateTime >= startTime
                    && r.CreateTime <= endTime)
                .WhereIF(!string.IsNullOrEmpty(spotName), r => r.SpotName == spotName)
                .Where($"{parameterName} IS NOT NULL")
                .OrderBy(r => r.CreateTime)
                .Select<(object Value, DateTime Timestamp, string OriginData)>($"{parameterName}, create_time, serial_no")
                .ToListAsync();

            // Index is the position in the time-ordered list, so three returned rows get indexes
            // 0, 1 and 2. The dynamic cast converts the boxed column value to double through
            // runtime binding.
            var spcDataPoints = queryResult
                .Select((x, i) => new SpcDataPoint
                {
                    Index = i,
                    Value = (double)(dynamic)(x.Value ?? 0),
                    Timestamp = x.Timestamp,
                    OriginData = x.OriginData
                })
                .ToList();

            return spcDataPoints;
        }
    }
}
