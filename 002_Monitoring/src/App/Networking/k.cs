namespace App.Networking
{
	/// <summary>
	/// 002's name for 003's errno exception: the error saved by the last failed libc call.
	/// </summary>
	internal class k : Platform.Services.ErrnoException
	{
	}
}
