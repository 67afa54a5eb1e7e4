using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The native types that Module1 reaches through pointers, in the MSVC x86 layouts. Only their
// sizes are declared; the fields are read at fixed offsets.
namespace std
{
    // basic_string<char>: buffer or pointer at 0, size at 0x10, capacity at 0x14.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct @string
    {
    }

    // basic_string<wchar_t>, laid out as string.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct wstring
    {
    }

    // string iterator: one pointer.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct string_iterator
    {
    }

    // vector<SFILEATTRIBUTE>: first, last and end of storage at 0, 4 and 8.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    [NativeCppClass]
    internal struct vector_SFILEATTRIBUTE
    {
    }

    // vector<DuiLib::CDuiString>, laid out as vector_SFILEATTRIBUTE.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    [NativeCppClass]
    internal struct vector_CDuiString
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct ci
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [NativeCppClass]
        internal struct _Bxty
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct cj
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct ch
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct bz
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [NativeCppClass]
        internal struct _Bxty
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct bx
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct bw
    {
    }
}

namespace DuiLib
{
    // A pointer at 0, then a local buffer of 64 wide chars at 4.
    [StructLayout(LayoutKind.Sequential, Size = 132)]
    [NativeCppClass]
    internal struct CDuiString
    {
    }
}

namespace stbimage
{
    // img_x, img_y, img_n and img_out_n at 0 to 12; img_buffer and img_buffer_end at 168 and 172;
    // img_buffer_original and img_buffer_original_end at 176 and 180.
    [StructLayout(LayoutKind.Sequential, Size = 184)]
    [NativeCppClass]
    internal struct stbi__context
    {
    }

    // fast[512], code[256], values[256] at 1024, size[257] at 1280, maxcode[18], delta[17].
    [StructLayout(LayoutKind.Sequential, Size = 1680)]
    [NativeCppClass]
    internal struct stbi__huffman
    {
    }

    // The kernel slots idct_block, YCbCr_to_RGB and resample_row_hv_2 end at 0x470c.
    [StructLayout(LayoutKind.Sequential, Size = 0x470c)]
    [NativeCppClass]
    internal struct stbi__jpeg
    {
    }

    // num_bits at 8 and code_buffer at 0xc, then two stbi__zhuffman tables from 0x20.
    [StructLayout(LayoutKind.Sequential, Size = 0xfe8)]
    [NativeCppClass]
    internal struct stbi__zbuf
    {
    }

    // fast[512], firstcode[16] at 0x400, maxcode[17] at 0x420, firstsymbol[16] at 0x464,
    // size[288] at 0x484, value[288] at 0x5a4.
    [StructLayout(LayoutKind.Sequential, Size = 0x7e4)]
    [NativeCppClass]
    internal struct stbi__zhuffman
    {
    }

    // The context at 0, idata, expanded, out at 12, depth.
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    [NativeCppClass]
    internal struct stbi__png
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct SFILEATTRIBUTE
{
}

// The frames at 0x58 and 0xbc; the other slots start at 0.
[StructLayout(LayoutKind.Sequential, Size = 0xc0)]
[NativeCppClass]
internal struct FFmpegToPic
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct DataConvertShow
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct _iobuf
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct FIBITMAP
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HDC__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HBITMAP__
{
}

// biSize, biWidth at 4, biHeight at 8, biPlanes, biBitCount at 14, then compression and sizes.
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct tagBITMAPINFOHEADER
{
}

// The header, then the first palette entry.
[StructLayout(LayoutKind.Sequential, Size = 44)]
[NativeCppClass]
internal struct tagBITMAPINFO
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlNode
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlDocument
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlElement
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlComment
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlUnknown
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlText
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct TiXmlDeclaration
{
}
