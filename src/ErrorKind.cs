/*
 * Six failure categories; Invalid is zero, so it is the default value.
 */
namespace WindowsKeyInstall;

internal enum ErrorKind
{
    Invalid = 0,
    Edition = 1,
    Blocked = 2,
    Kms = 3,
    Network = 4,
    Other = 5,
}
