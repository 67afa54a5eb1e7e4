// Stand-in for the C runtime's error exits and for FFmpeg's av_register_all, which the
// program's own libraries do not provide here.
internal unsafe partial class Module1
{
    // The CRT's invalid-parameter handler: ends the call with a managed exception, never returns.
    internal static void _invalid_parameter_noinfo_noreturn()
    {
        throw new System.InvalidOperationException("invalid parameter");
    }

    // The STL's bad_alloc: never returns.
    internal static void _Xbad_alloc()
    {
        throw new System.OutOfMemoryException("bad allocation");
    }

    // FFmpeg 4.0 deprecated av_register_all and 5.x, which Debian serves, removed it: codecs and
    // formats register themselves, so there is nothing left to do.
    internal static void av_register_all()
    {
    }
}
