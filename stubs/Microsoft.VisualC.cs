// Stand-in for two attributes of the .NET Framework's Microsoft.VisualC, which .NET 10 lacks.
// They only mark the native C++ structs; nothing reads them.
using System;

namespace Microsoft.VisualC
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class MiscellaneousBitsAttribute : Attribute
    {
        public MiscellaneousBitsAttribute(int miscellaneousBits) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class DebugInfoInPDBAttribute : Attribute
    {
    }
}
