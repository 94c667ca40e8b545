/*
 * Feeds SQL map definitions to the given callback when asked to load.
 */
using Ibatis.DataMapper;
using Ibatis.DataMapper.Configuration;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    public interface ISqlMapLoader
    {
        void Load(SqlMapLoadCallback callback);
    }
}
