using System;
using System.IO;
using System.Runtime.InteropServices;
using StbImageSharp;

// Stand-in for the parts of stb_image that Module1 calls and does not hold: StbImageSharp does
// the decoding, and the kernel slots point at managed kernels.
internal unsafe partial class Module1
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void IdctKernel(byte* @out, int out_stride, short* data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ColorKernel(byte* @out, byte* y, byte* pcb, byte* pcr, int count, int step);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate byte* ResampleKernel(byte* @out, byte* in_near, byte* in_far, int w, int hs);

    // Held here so that the function pointers below stay valid.
    private static readonly IdctKernel idctKernel = StbImage.stbi__idct_block;
    private static readonly ColorKernel colorKernel = ConvertYCbCrToRgb;
    private static readonly ResampleKernel resampleKernel = ResampleRowBoth;

    internal static readonly int stbi__idct_block = (int)Marshal.GetFunctionPointerForDelegate(idctKernel);
    internal static readonly int stbi__YCbCr_to_RGB_row = (int)Marshal.GetFunctionPointerForDelegate(colorKernel);
    internal static readonly int stbi__resample_row_hv_2 = (int)Marshal.GetFunctionPointerForDelegate(resampleKernel);

    // This build has no SSE2 kernels: the SSE2 slots hold the plain ones, which compute the same.
    internal static readonly int stbi__idct_simd = stbi__idct_block;
    internal static readonly int stbi__YCbCr_to_RGB_simd = stbi__YCbCr_to_RGB_row;
    internal static readonly int stbi__resample_row_hv_2_simd = stbi__resample_row_hv_2;

    // The two on-load flags, off until set.
    internal static int stbi__vertically_flip_on_load;
    internal static int stbi__unpremultiply_on_load;

    // CPUID leaf 1, EDX: reports the SSE2 bit when /proc/cpuinfo lists sse2.
    internal static int stbi__cpuid3()
    {
        try
        {
            if (File.ReadAllText("/proc/cpuinfo").Contains(" sse2"))
            {
                return 1 << 26;
            }
        }
        catch (IOException)
        {
        }
        return 0;
    }

    // Decodes the bytes from img_buffer to img_buffer_end into a malloc'd block
    // of req_comp channels, or the image's own when 0. Null when they can't be decoded.
    internal static byte* stbi__load_main(stbimage.stbi__context* s, int* x, int* y, int* comp, int req_comp)
    {
        int start = *(int*)((byte*)s + 168);
        byte[] bytes = new byte[*(int*)((byte*)s + 172) - start];
        Marshal.Copy((IntPtr)start, bytes, 0, bytes.Length);
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(bytes, (ColorComponents)req_comp);
        }
        catch (Exception)
        {
            return null;
        }
        byte* result = (byte*)@new((uint)image.Data.Length);
        Marshal.Copy(image.Data, 0, (IntPtr)result, image.Data.Length);
        *x = image.Width;
        *y = image.Height;
        *comp = (int)image.SourceComp;
        return result;
    }

    // Two stbi__get8 reads, high byte first, each 0 past img_buffer_end.
    internal static int stbi__get16be(stbimage.stbi__context* s)
    {
        int high = 0;
        int low = 0;
        byte* position = (byte*)*(int*)((byte*)s + 168);
        if (position < (byte*)*(int*)((byte*)s + 172))
        {
            high = *position;
            position = position + 1;
        }
        if (position < (byte*)*(int*)((byte*)s + 172))
        {
            low = *position;
            position = position + 1;
        }
        *(int*)((byte*)s + 168) = (int)position;
        return (high << 8) + low;
    }
}
