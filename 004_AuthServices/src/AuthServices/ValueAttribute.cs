using System;

namespace AuthServices
{
    /// <summary>
    /// Names the handler type of an ActionKind or ActionBinding member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class ValueAttribute : Attribute
    {
        public ValueAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}
