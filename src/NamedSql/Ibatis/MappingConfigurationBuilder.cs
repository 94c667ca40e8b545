/*
 * Builds an iBATIS configuration engine: optional accessor factories set beforehand are copied
 * into its settings, then the embedded SqlMapConfig is processed, followed by the mapping streams
 * supplied by each registered loader. Each loader hands its streams to one shared callback that
 * parses them into the store. In application debug mode, each parsed mapping is also saved as a
 * .ibm.xml file in a directory wiped at the start of every build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using VALRELIO.Runtime.Common;
    using VALRELIO.Runtime.Common.Logging;
    using VALRELIO.Runtime.Config;
    using VALRELIO.Runtime.Core;
    using global::Ibatis.Common.Utilities.Objects.Members;
    using global::Ibatis.DataMapper.Configuration;
    using global::Ibatis.DataMapper.Configuration.Interpreters.Config.Xml;
    using global::Ibatis.DataMapper.Configuration.Interpreters.Config.Xml.Processor;
    using global::Ibatis.DataMapper.Session;
    using global::Ibatis.DataMapper.Session.Stores;

    internal class MappingConfigurationBuilder
    {
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<MappingConfigurationBuilder>();

        private IGetAccessorFactory _getAccessorFactory;       
        private List<ISqlMapLoader> _loaders;
        private ISetAccessorFactory _setAccessorFactory;

        #region Public methods

        public MappingConfigurationBuilder()
        {
            _loaders = new List<ISqlMapLoader>();
        }

        public void SetGetAccessorFactory(IGetAccessorFactory getAccessorFactory)
        {
            _getAccessorFactory = getAccessorFactory;
        }

        public void SetSetAccessorFactory(ISetAccessorFactory setAccessorFactory)
        {
            _setAccessorFactory = setAccessorFactory;
        }

        public void RegisterSqlMapLoader(ISqlMapLoader loader)
        {
            // Loaders are deduplicated by runtime type, so a second instance of the same loader
            // class is ignored.
            if (_loaders.Any(ld => ld.GetType() == loader.GetType())) return;
            _loaders.Add(loader);
        }

        public IConfigurationEngine BuildEngine()
        {
            IConfigurationEngine engine = new DefaultConfigurationEngine();
            ConfigurationSetting setting = engine.ConfigurationSetting;
            // Each engine gets a session store keyed by a fresh Guid, so two engines built here do
            // not share call-context sessions.
            setting.SessionStore = new CallContextSessionStore(Guid.NewGuid().ToString());
            if (_getAccessorFactory != null)
            {
                setting.GetAccessorFactory = _getAccessorFactory;
            }
            if (_setAccessorFactory != null)
            {
                setting.SetAccessorFactory = _setAccessorFactory;
            }

            IConfigurationStore store = engine.ConfigurationStore;

            engine.RegisterInterpreter(new CodeConfigurationInterpreter(store));

            // The SqlMapConfig is processed before any mapping so the type aliases it defines are
            // in the store when mappings are interpreted.
            LoadSqlMapConfig(store);
            LoadSqlMap(store);

            return engine;
        }
        #endregion

        #region Private methods

        private void LoadSqlMap(IConfigurationStore store)
        {
            var processor = new XmlMappingProcessor();
            bool debugMode = SystemInfo.Instance.ApplicationDebugMode;
            string dir = null;

            if (debugMode)
            {
                if (VALRELIOConfigurationManager.IsIntegration)
                    dir = Path.Combine(VALRELIOConfigurationManager.VALRELIODirectory, "data", VALRELIOConfigurationManager.ProductCode, @"FileStorage\DataFiles\");
                else
                    dir = VALRELIOConfigurationManager.AppDirectory;

                dir = Path.Combine(dir, "or-m", "ibatis");
                // Files from an earlier build are removed, so the directory holds only the
                // mappings saved by this build.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }

            SqlMapLoadCallback callback = null;
            ISqlMapLoader ld = null;
            foreach (ISqlMapLoader loader in _loaders)
            {
                // ld lives outside the loop and is reassigned before each Load, so the shared
                // callback's error message names the loader whose Load is currently running.
                ld = loader;
                if (callback == null)
                {
                    callback = delegate(string srcName, string mapName, Stream s)
                    {
                        try
                        {
                            var rw = new XmlTextReader(s);
                            // With no resolver, external DTDs and entities referenced by a mapping
                            // are not fetched.
                            rw.XmlResolver = null;
                            processor.Process(rw, store);

                            if (debugMode)
                            {
                                var doc = new XmlDocument();
                                doc.XmlResolver = null;
                                // The stream was already read by the processor, so it is rewound
                                // before reloading; this requires a seekable stream.
                                s.Position = 0;
                                doc.Load(s);
                                var fName = Path.Combine(dir, mapName + ".ibm.xml");
                                // The file is written on a background task, so a save failure does
                                // not reach this catch block.
                                Task.Factory.StartNew(CreateSaveTask(doc, fName));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.WriteExceptionLog(ex, m => m("加载Ibatis配置文件出错,加载器类型：{0},加载对象名称:{1}",
                                ld.GetType().FullName, srcName));
                            throw new VALRELIONamedSqlException(ex, NamedSqlErrorCode.OBJECT_CONVERT_TO_IBATIS_MAPPER_ERROR, srcName, ld.GetType().FullName);
                        }
                    };
                }
                ld.Load(callback);
            }
        }
        private Action CreateSaveTask(XmlDocument doc, string fileName)
        {
            return new Action(delegate()
                {
                    doc.Save(fileName);
                });
        }


        private void LoadSqlMapConfig(IConfigurationStore store)
        {
            // load SqlMapConfig.
            var configProcessor = new XmlConfigProcessor();
            var configXmlWithTypeAlias = "SqlMapConfig-withTypeAlias.xml";
            var configXmlWithoutTypeAlias = "SqlMapConfig-withoutTypeAlias.xml";

            var clrType = RuntimeResolver.ResolveRuntimeType(
                "VALRELIO.Runtime.EntityService.Ibatis.TypeHandlers.BoolTrueFalseCallback, VALRELIO.Runtime.EntityService", false);

            // The type-alias variant is chosen only when BoolTrueFalseCallback can be resolved at
            // runtime, so the aliases never name a type that is not loaded.
            var fileName = (clrType != null) ? configXmlWithTypeAlias : configXmlWithoutTypeAlias;

            // The resource name is the namespace prefix plus the chosen file name; it must match
            // the embedded resource in this assembly.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "VALRELIO.Runtime.DataService.Ibatis." + fileName))
            {
                var rw = new XmlTextReader(stream);
                configProcessor.Process(rw, store);
            }
        }
        #endregion
    }
}
