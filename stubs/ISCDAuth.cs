// Stand-in for the authorization library (ISCDAuth), which cannot be had here: it always refuses.
internal static partial class Module1
{
    internal static int ISCDAuth_ResetAuthorization()
    {
        return 1;
    }

    internal static int ISCDAuth_IsAuthorized(int target)
    {
        return 0;
    }
}
