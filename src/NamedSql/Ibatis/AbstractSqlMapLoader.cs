namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    /// <summary>
    /// Base class for mapping-file loaders. Subclasses implement Load, and MappingFileExtension
    /// gives the suffix of the files to load.
    /// </summary>
    public abstract class AbstractSqlMapLoader : ISqlMapLoader
    {
        /// <summary>
        /// 映射文件的后缀名。
        /// </summary>
        protected const string MappingFileExtension = ".ibm.xml";

        /// <summary>
        /// sqlmaps描述文件加载器
        /// </summary>
        /// <param name="callback">加载回调</param>
        public abstract void Load(SqlMapLoadCallback callback);
    }
}
