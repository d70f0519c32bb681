/*
 * Contract for a disposable account source that checks a name and password and yields a
 * CommandContext. It also lists users or groups by an optional filter and fetches one account.
 */
using System;
using System.Collections.Generic;
using Policy;

namespace AuthServices
{
    internal interface IConfigReader : IDisposable
    {
        bool Authenticate(string userName, string password, out CommandContext context);

        IEnumerable<string> ListUsers(string filter = null);

        IEnumerable<string> ListGroups(string filter = null);

        AccountInfo GetUser(string name);

        AccountInfo LookupUser(string name);
    }
}
