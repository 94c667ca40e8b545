/*
 * Describes the GSql ADO.NET classes to the iBATIS data mapper: assembly, command and connection
 * types, the ':' named-parameter prefix and the parameter options. Initialize runs last so it sees
 * all the settings; CreateConnection returns a new unconfigured GSqlConnection.
 */
using Ibatis.Common.Data;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    using VALRELIO.Runtime.GSql.Client.ADO;

    public class GSqlDbProvider : DbProvider
    {
        public GSqlDbProvider()
        {
            this.Id = "GSql";
            this.AssemblyName = typeof(GSqlConnection).Assembly.FullName;
            this.CommandBuilderClass = typeof(GSqlCommandBuilder).FullName;
            this.DbCommandClass = typeof(GSqlCommand).FullName;
            this.DbConnectionClass = typeof(GSqlConnection).FullName;
            this.Description = "Braletor G-SQL, provider V6.0.0.0+ in framework .NET V2.0+";
            this.IsDefault = true;
            this.IsEnabled = true;
            this.ParameterDbTypeClass = typeof(GSqlDbType).FullName;
            this.ParameterDbTypeProperty = "GSqlDbType";
            // Matches the ':Name' and ':Value' style parameters used by the SQL in this program;
            // named rather than positional binding is selected.
            this.ParameterPrefix = ":";
            this.SetDbParameterPrecision = false;
            this.SetDbParameterScale = false;
            this.SetDbParameterSize = false;
            this.UseDeriveParameters = false;
            this.UseParameterPrefixInParameter = true;
            this.UseParameterPrefixInSql = true;
            this.UsePositionalParameters = false;
            this.AllowMARS = false;
            this.Initialize();
        }

        public override System.Data.IDbConnection CreateConnection()
        {
            return new GSqlConnection();
        }
    }
}
