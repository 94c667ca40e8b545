/*
 * Loads every mapping file under the Ibatis folder of the business configuration directory,
 * handling each folder's own files before descending into its subfolders.
 */
using System;
using System.IO;
using Ibatis.Common.Utilities;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    public class SqlMapLoaderFromFile: AbstractSqlMapLoader
    {
        /// <summary>
        /// Computed once when the loader is created; a missing folder makes Load return without
        /// loading anything or failing.
        /// </summary>
        private readonly string _baseDir = Path.Combine(Config.VALRELIOConfigurationManager.BizConfigDirectory, "Ibatis");

        public override void Load(SqlMapLoadCallback callback)
        {
            DirectoryInfo di = new DirectoryInfo(_baseDir);
            if (!di.Exists)
            {
                return;
            }
            LoadSub(di, callback);
        }

        public void LoadSub(DirectoryInfo di, SqlMapLoadCallback callback)
        {
            DirectoryInfo[] subDir = di.GetDirectories();
            FileInfo[] files = di.GetFiles();
            foreach (FileInfo file in files)
            {
                if (file.Name.EndsWith(MappingFileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = file.OpenRead())
                    {
                        string name = file.Name;
                        // The bare file name is passed as both arguments, so equal names in
                        // different subfolders reach the callback identically; the stream is
                        // closed as soon as the callback returns, so it must be read within the
                        // call.
                        callback(name, name, stream);
                    }
                }
            }
            for (int i = 0; i < subDir.Length; i++)
            {
                LoadSub(subDir[i], callback);
            }
        }
    }
}
