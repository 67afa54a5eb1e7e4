// Stand-in for the Windows GDI calls (a device): a DC is a small block, and a bitmap is a block
// holding the width at 0, the height at 4, the bit count at 8, the stride at 12 (rounded up to 4
// bytes) and its own copy of the DIB rows from 16.
internal unsafe partial class Module1
{
    internal static HDC__* GetDC(HWND__* hWnd)
    {
        return (HDC__*)@new(4u);
    }

    internal static int ReleaseDC(HWND__* hWnd, HDC__* hDC)
    {
        delete(hDC);
        return 1;
    }

    internal static HBITMAP__* CreateDIBitmap(HDC__* hdc, tagBITMAPINFOHEADER* pbmih, uint flInit, void* pjBits, tagBITMAPINFO* pbmi, uint iUsage)
    {
        int width = *(int*)((byte*)pbmih + 4);
        int height = *(int*)((byte*)pbmih + 8);
        int bitCount = *(ushort*)((byte*)pbmih + 14);
        uint stride = ((uint)(width * bitCount) + 31u) / 32u * 4u;
        uint rowsSize = stride * (uint)(height < 0 ? -height : height);
        byte* bitmap = (byte*)@new(16u + rowsSize);
        *(int*)bitmap = width;
        *(int*)(bitmap + 4) = height;
        *(int*)(bitmap + 8) = bitCount;
        *(int*)(bitmap + 12) = (int)stride;
        // 4 is CBM_INIT: the rows are filled from pjBits.
        if ((flInit & 4u) != 0u && pjBits != null)
        {
            memmove(bitmap + 16, pjBits, rowsSize);
        }
        return (HBITMAP__*)bitmap;
    }
}
