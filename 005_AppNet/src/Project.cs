/*
 * Flattens an exception chain into one text, and orders IP endpoints by address family, then
 * address bytes, then port.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace App.Net;
internal static class ExceptionExtensions
{
    public static string GetFullMessage(this Exception exception)
    {
        List<string> messages = [];
        // Walks from the outer exception to the innermost, so the outermost message comes first,
        // e.g. "A: B".
        for (Exception? current = exception; current != null; current = current.InnerException)
            messages.Add(current.Message);
        return string.Join(": ", messages);
    }
}
internal class EndPointComparer : IComparer<IPEndPoint>
{
    public static int CompareEndPoints(IPEndPoint first, IPEndPoint second)
    {
        int result = first.AddressFamily.CompareTo(second.AddressFamily);
        if (result != 0) 
            return result;
        byte[] firstBytes = first.Address.GetAddressBytes();
        byte[] secondBytes = second.Address.GetAddressBytes();
        for (int index = 0; index < firstBytes.Length; index++)
            if (firstBytes[index] != secondBytes[index])
                return firstBytes[index] < secondBytes[index] ? -1 : 1;
        // Port decides only between identical addresses.
        if (first.Port != second.Port)
            return first.Port < second.Port ? -1 : 1;
        return 0;
    }
    public int Compare(IPEndPoint? first, IPEndPoint? second) => CompareEndPoints(first!, second!);
	/// <summary>
	/// One shared comparer, usable wherever an IComparer&lt;IPEndPoint&gt; is expected.
	/// </summary>
	public static EndPointComparer Instance = new();
}
