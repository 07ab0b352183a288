/*
 * Declares six named states covering up-to-date, modified, to-create, missing and error cases.
 */
namespace LookToolAddin
{
    internal enum TableGenState
    {
        UpToDate,
        Modified,
        ToCreate,
        MissingFile,
        MissingView,
        Error
    }
}
