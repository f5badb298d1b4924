namespace Brimeto.Core
{
    /// <summary>
    /// Win32 error codes that Result carries.
    /// </summary>
    public enum WINERROR
    {
        ERROR_SUCCESS = 0,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_BAD_ARGUMENTS = 160,
        ERROR_ALREADY_EXITS = 183,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_TIMEOUT = 1460,
        ERROR_CANCELLED = 1223,
        ERROR_NOINTERFACE = unchecked((int)0x80004002)
    }
}
