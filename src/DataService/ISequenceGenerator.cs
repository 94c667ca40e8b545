namespace VALRELIO.Runtime.DataService
{
    /// <summary>
    /// A call with only a name binds to the one-parameter overload, not the defaulted one.
    /// </summary>
    public interface ISequenceGenerator
    {

        /// <summary>
        /// 获取指定序列的下一个序列值
        /// </summary>
        long GetNextSequence(string sequenceName);

        /// <summary>
        /// 获取指定序列的下一个序列值
        /// </summary>
        long GetNextSequence(string sequenceName,int count=1);

        /// <summary>
        /// 移除序列
        /// </summary>
        void RemoveSequence(string sequenceName);
    }
}
