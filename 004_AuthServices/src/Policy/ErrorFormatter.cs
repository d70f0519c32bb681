global using ErrorFormatter = Policy.ErrorFormatter;
global using ExceptionFormatter = Policy.ErrorFormatter;
using System;

namespace Policy
{
    /// <summary>
    /// An exception's text for logs and replies: its message and those of its inner exceptions
    /// (002 calls it ExceptionFormatter).
    /// </summary>
    public static class ErrorFormatter
    {
        public static string Format(Exception error)
        {
            string text = error.Message;
            for (Exception inner = error.InnerException; inner != null; inner = inner.InnerException)
                text += ": " + inner.Message;
            return text;
        }

        public static string A(Exception error) => Format(error);
    }
}
