/*
 * Declares the native-layout struct FdSet, whose static Swap passes both FdSet pointers unchanged
 * to Module1.xc.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace Standard
{
    [Microsoft.VisualC.MiscellaneousBits(64)]
    [NativeCppClass]
    [DebugInfoInPDB]
    internal unsafe struct FdSet
    {
        [SpecialName]
        public static void Swap(FdSet* left, FdSet* right)
        {
            Module1.xc(left, right);
        }
    }
}
