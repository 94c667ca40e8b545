/*
 * Error codes passed to VALRELIONamedSqlException; the missing-provider code is thrown by the
 * factory lookup together with the data source name.
 */
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Common;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    internal static class NamedSqlErrorCode
    {
        public const string CAN_NOT_FOUND_DB_PROVIDER = "000001$CAN_NOT_FOUND_DB_PROVIDER";
        public const string SESSION_NOT_INITIALIZED = "000002$SESSION_NOT_INITIALIZED";
        public const string OBJECT_CONVERT_TO_IBATIS_MAPPER_ERROR = "000003$OBJECT_CONVERT_TO_IBATIS_MAPPER_ERROR";
    }

}
