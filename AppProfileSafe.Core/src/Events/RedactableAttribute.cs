/*
 * Marks a property with the RedactionType to apply, defaulting to Suppress when none is given.
 */
using System;

namespace AppProfileSafe.Core.Events
{
    [AttributeUsage(AttributeTargets.Property)]
    public class RedactableAttribute : Attribute
    {
        public RedactionType Type { get; }

        public RedactableAttribute(RedactionType type = RedactionType.Suppress)
        {
            Type = type;
        }
    }
}
