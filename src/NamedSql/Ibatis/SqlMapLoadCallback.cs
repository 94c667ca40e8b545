using System.IO;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    /// <summary>
    /// 获取映射数据流的回调方法
    /// </summary>
    /// <param name="srcName">映射资源名称</param>
    /// <param name="mapName">映射名称</param>
    /// <param name="s">映射数据流</param>
    public delegate void SqlMapLoadCallback(string srcName, string mapName, Stream s);
}
