/*
 * Flattens an exception chain into one message and orders IP endpoints for sorting. Endpoints are
 * ordered by address family, then by address bytes, then by port.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace App.Clustering
{
    static class ExceptionExtensions
    {
        public static string GetMessageChain(this Exception ex)
        {
            List<string>
                messages = new List<string>();

            // Walks from the outermost exception inward, so an outer "A" wrapping "B" yields "A:
            // B".
            for (Exception curr = ex; curr != null; curr = curr.InnerException)
                messages.Add(curr.Message);

            return string.Join(": ", messages);
        }
    }

    class EndPointComparer : IComparer<IPEndPoint>
    {
        public static EndPointComparer Instance = 
            new EndPointComparer();

        public static int CompareEndPoints(IPEndPoint a, IPEndPoint b)
        {
            int familyComparison = 
                a.AddressFamily.CompareTo(b.AddressFamily);

            if (familyComparison != 0)
                return familyComparison;

            var aBytes = a.Address.GetAddressBytes();
            var bBytes = b.Address.GetAddressBytes();

            for (int i = 0; i < aBytes.Length; i++)
            {
                if (aBytes[i] == bBytes[i]) 
                    continue;

                return aBytes[i] < bBytes[i] ? -1 : 1;
            }

            // Port only breaks ties between identical addresses.
            if (a.Port != b.Port)
                return a.Port < b.Port ? -1 : 1;

            return 0;
        }

        public int Compare(IPEndPoint x, IPEndPoint y)
        {
            return CompareEndPoints(x, y);
        }
    }
}
