/*
 * Reads the lists that the SPC view offers from bos_record. GetAllSpotNames returns each spot name
 * once, in order.
 */
using SolleRa.Sugar;

namespace Biz.Bos6000
{
    /// <summary>
    /// 博世点焊记录仓储
    /// </summary>
    public class BosRepository
    {
        private readonly Sugar _sugar;

        public BosRepository(Sugar sugar)
        {
            _sugar = sugar;
        }

        /// <summary>
        /// 获取所有点位名称
        /// </summary>
        public Task<List<string?>> GetAllSpotNames()
        {
            return _sugar.GetDb().Queryable<BosRecord>()
                .OrderBy(r => r.SpotName)
                .Select<string?>("DISTINCT spot_name")
                .ToListAsync();
        }
    }
}
