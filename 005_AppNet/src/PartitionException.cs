namespace App.Net
{
    /// <summary>
    /// A failed disk, udev or device-mapper call: the daemon host's errno exception, with the code
    /// read as Errno. Without a code it takes the errno of the last call marked SetLastError.
    /// </summary>
    internal class PartitionException : Platform.Services.ErrnoException
    {
        public int Errno => ErrorCode;

        public PartitionException()
        {
        }

        public PartitionException(int errno) : base(errno)
        {
        }
    }
}
