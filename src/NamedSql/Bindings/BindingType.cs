/*
 * Five kinds of mapped statement binding, numbered zero to four.
 */
namespace VALRELIO.Runtime.NamedSql.Bindings
{
    internal enum BindingType
    {
        SelectList = 0,
        SelectOne = 1,
        Insert = 2,
        Update = 3,
        Delete = 4,
    }
}
