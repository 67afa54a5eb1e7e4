/*
 * Binds the native calls that Module1 makes: the C runtime's allocation, memmove and stdio
 * functions; three FreeImage accessors for a loaded bitmap's info header, info block and pixel
 * bits; and FFmpeg's frame allocator. Every binding uses Cdecl. Nothing here holds state, so each
 * call works only on the pointers it is given.
 */
using System.Runtime.InteropServices;

// The C runtime, FreeImage and FFmpeg entry points that Module1 calls, from the system's
// libraries. size_t and long are 4 bytes in the 32-bit process.
internal unsafe partial class Module1
{
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void* memmove(void* _Dst, void* _Src, uint _Size);

    /// <summary>
    /// Here new is C malloc, so memory it returns has to be released with delete, which is C free,
    /// and not by any managed allocator.
    /// </summary>
    [DllImport("libc", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void* @new(uint _Size);

    [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void delete(void* _Block);

    /// <summary>
    /// fread returns the number of whole elements read, which is below _Count at end of file or on
    /// a read error; feof tells whether end of file was the cause.
    /// </summary>
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint fread(void* _DstBuf, uint _ElementSize, uint _Count, _iobuf* _File);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint fwrite(void* _Str, uint _Size, uint _Count, _iobuf* _File);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int fseek(_iobuf* _File, int _Offset, int _Origin);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int feof(_iobuf* _File);

    [DllImport("libfreeimage.so.3", CallingConvention = CallingConvention.Cdecl)]
    internal static extern tagBITMAPINFOHEADER* FreeImage_GetInfoHeader(FIBITMAP* dib);

    /// <summary>
    /// The pixel bits live inside the bitmap, so this pointer is only usable while dib is still
    /// loaded.
    /// </summary>
    [DllImport("libfreeimage.so.3", CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte* FreeImage_GetBits(FIBITMAP* dib);

    [DllImport("libfreeimage.so.3", CallingConvention = CallingConvention.Cdecl)]
    internal static extern tagBITMAPINFO* FreeImage_GetInfo(FIBITMAP* dib);

    [DllImport("libavutil.so.57", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void* av_frame_alloc();
}
