/*
 * Process exit codes reporting whether the local SQL instance accepted a connection.
 */
namespace meltaLor.DbCheck
{
    public enum ExitCodes
    {
        DatabaseInstalled = 1,
        DatabaseNotInstalled = 2,

        UnknownFailure = -1
    }
}
