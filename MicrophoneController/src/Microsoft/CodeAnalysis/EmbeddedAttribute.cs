/*
 * An empty, sealed attribute with no members, declared only for internal use.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
