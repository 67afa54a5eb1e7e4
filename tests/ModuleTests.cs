/*
 * Exercises Module1's native helpers directly on hand-built memory. Each test lays out MSVC
 * strings and vectors, block allocations, GDI bitmaps, FFmpeg buffer state, stdio files and
 * stb_image contexts at fixed byte offsets, calls the helpers, and reads the results back at the
 * same offsets. Those offsets must match the layouts Module1 reads. Native FILE handles come from
 * libc and DIBs from FreeImage. The stbi__vertically_flip_on_load and stbi__unpremultiply_on_load
 * statics are shared state, so a test that sets one resets it right after the call that needs it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// Module1's jobs in the 32-bit process: native objects come from @new or AllocateBlock.
[Trait("Category", "Module32")]
public unsafe class ModuleTests
{
    /// <summary>
    /// Real libc FILE streams are opened so the stdio and write callbacks get the kind of handle
    /// they take.
    /// </summary>
    [DllImport("libc")] static extern void* fopen(string path, string mode);
    [DllImport("libc")] static extern int fclose(void* file);
    /// <summary>
    /// FreeImage builds a real DIB to feed CreateBitmapFromDib.
    /// </summary>
    [DllImport("libfreeimage.so.3")] static extern FIBITMAP* FreeImage_Allocate(int width, int height, int bpp, uint red, uint green, uint blue);
    [DllImport("libfreeimage.so.3")] static extern byte* FreeImage_GetBits(FIBITMAP* dib);
    [DllImport("libfreeimage.so.3")] static extern void FreeImage_Unload(FIBITMAP* dib);

    static byte* Zeroed(uint size)
    {
        byte* block = (byte*)Module1.@new(size);
        for (uint i = 0; i < size; i++) block[i] = 0;
        return block;
    }

    /// <summary>
    /// A NUL-terminated narrow copy in unmanaged memory, because compare scans raw bytes up to the
    /// terminator.
    /// </summary>
    static sbyte* Ansi(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    static std.@string* NewText()
    {
        // The 24 bytes are the 16-byte buffer, the size at 0x10 and the capacity at 0x14. _Tidy
        // with _Built false frees nothing; it sets the capacity to the local 15 and the size to 0
        // with a terminator. Without it the capacity would hold whatever @new left, and TextBuffer
        // could take the first word as a heap pointer.
        std.@string* text = (std.@string*)Module1.@new(24);
        Module1._Tidy(text, false, 0);
        return text;
    }

    static std.wstring* NewWideText()
    {
        // Same for the wide string, whose local capacity is 7 chars.
        std.wstring* text = (std.wstring*)Module1.@new(24);
        Module1._Tidy(text, false, 0);
        return text;
    }

    /// <summary>
    /// Reads size chars from wherever TextBuffer says they live, in the local buffer or on the
    /// heap.
    /// </summary>
    static string Wide(std.wstring* text) => new string((char*)Module1.TextBuffer(text, 2), 0, *(int*)((byte*)text + 0x10));

    [Fact]
    public void NarrowString()
    {
        std.@string* text = NewText();
        // The 24 chars pass the 15 that fit locally, so the text ends up in a heap block.
        foreach (char c in "hello world, hello again") Module1.AppendTextChar(text, (sbyte)c);
        Assert.Equal(24u, Module1.GetTextLength(text));
        Assert.True(Module1.EqualsText(text, Ansi("hello world, hello again")));
        Assert.False(Module1.EqualsText(text, Ansi("hello")));
        // Searching from 1 skips the match at 0. "hello world, " is 13 chars long, so the second
        // match starts at 13.
        Assert.Equal(13u, Module1.FindText(text, Ansi("hello"), 1));
        Assert.Equal(uint.MaxValue, Module1.FindText(text, Ansi("xyz"), 0));
        // An empty pattern matches at the offset itself while the offset is within the size.
        Assert.Equal(5u, Module1.FindText(text, Ansi(""), 5));
        Assert.Equal(13u, Module1.FindLastText(text, Ansi("hello"), uint.MaxValue));
        // From 12, the match at 13 starts too late, so the search falls back to 0.
        Assert.Equal(0u, Module1.FindLastText(text, Ansi("hello"), 12));
        Assert.Equal(uint.MaxValue, Module1.FindLastText(text, Ansi("again!"), uint.MaxValue));
        std.string_iterator begin, end;
        Module1.GetBegin(text, &begin);
        Module1.GetEnd(text, &end);
        // The end iterator sits the size, 24, past begin.
        Assert.Equal(24, *(int*)&end - *(int*)&begin);

        std.@string* copy = NewText();
        Module1.CopyAssignString(copy, text);
        Assert.True(Module1.EqualsText(copy, Ansi("hello world, hello again")));
        // The copy owns its own heap block instead of sharing the source's pointer.
        Assert.NotEqual(*(int*)copy, *(int*)text);
        std.@string* moved = NewText();
        Module1.MoveAssignString(moved, copy);
        Assert.True(Module1.EqualsText(moved, Ansi("hello world, hello again")));
        Assert.True(Module1.IsTextEmpty(copy));
        // Offset 25 is past the size 24, so assign throws before touching copy.
        Assert.Throws<ArgumentOutOfRangeException>(() => Module1.assign(copy, text, 25, 1));
        // Offset 6 with count 5 takes chars 6 to 10, "world". A larger count would be clipped to
        // the 18 chars after offset 6.
        Module1.assign(copy, text, 6, 5);
        Assert.True(Module1.EqualsText(copy, Ansi("world")));
        // _Tidy with _Built true frees the heap blocks of the long strings.
        Module1._Tidy(text, true, 0);
        Module1._Tidy(moved, true, 0);
    }

    [Fact]
    public void WideString()
    {
        std.wstring* text = NewWideText();
        // The 20 chars exceed the 7 local wide chars, so this string starts on the heap.
        fixed (char* source = "wide text past seven")
            Module1.AssignWideString(text, source);
        // Chars 0 to 3 become W and char 5 becomes T, which turns "wide text" into "WWWW Text".
        Module1.FillWideChars(text, 0, 4, 'W');
        Module1.FillWideChars(text, 5, 1, 'T');
        Assert.Equal("WWWW Text past seven", Wide(text));
        std.wstring* moved = NewWideText();
        Module1.MoveAssignWideString(moved, text);
        Assert.Equal("WWWW Text past seven", Wide(moved));
        Assert.Equal("", Wide(text));
        fixed (char* source = "abc")
            Module1.AssignWideText(text, source);
        Assert.Equal("abc", Wide(text));
        // "abc" fits locally and the buffer is the string itself, so the moved-from string's
        // capacity is at most the local 7.
        Assert.True(Module1.TextBuffer(text, 2) == (byte*)text);
        Module1._Tidy(moved, true, 0);
    }

    [Fact]
    public void AllocateAndFreeBlocks()
    {
        // 2000 four-byte items make 8000 bytes. The block comes back aligned to 32, with the
        // address it was cut from stored in the 4 bytes before it, 4 to 35 bytes back.
        byte* block = (byte*)Module1.AllocateBlock(2000, 4, true);
        Assert.Equal(0, (int)block & 31);
        int gap = (int)block - *(int*)(block - 4);
        Assert.InRange(gap, 4, 35);
        Module1.FreeBlock(block, 2000, 4);
        // A zero count gives null instead of a block.
        Assert.True(Module1.AllocateBlock(0, 4, true) == null);
        // uint.MaxValue two-byte items overflow the byte count, which ends in _Xbad_alloc's
        // OutOfMemoryException. The cast to IntPtr is there because a lambda can't return a
        // pointer.
        Assert.Throws<OutOfMemoryException>(() => (IntPtr)Module1.AllocateBlock(uint.MaxValue, 2, false));
        byte* raw = (byte*)Module1.@new(8192);
        // This forged block stores a raw address 64 to 95 bytes back (raw 0x1000 gives far 0x1040,
        // 64 back), outside the allowed 4 to 35. FreeBlock therefore ends in the invalid-parameter
        // exception, and delete then frees the raw block.
        IntPtr far = (IntPtr)((int)(raw + 95) & ~31);
        *(int*)((byte*)far - 4) = (int)raw;
        Assert.Throws<InvalidOperationException>(() => Module1.FreeBlock((void*)far, 4096, 1));
        Module1.delete(raw);
    }

    [Fact]
    public void AttributeListGrowsAndIsReleased()
    {
        // Twelve zeroed bytes form an empty vector, with first, last and end all null.
        std.vector_SFILEATTRIBUTE* list = (std.vector_SFILEATTRIBUTE*)Zeroed(12);
        byte* attribute = Zeroed(40);
        for (byte i = 0; i < 5; i++)
        {
            attribute[0] = i;
            attribute[39] = i;
            Module1.AddAttribute(list, (SFILEATTRIBUTE*)attribute);
        }
        byte* first = (byte*)*(int*)list;
        Assert.Equal(5 * 40, *(int*)((byte*)list + 4) - (int)first);
        // Under _Reserve's rule (the larger of one and a half times the capacity or size plus the
        // count), growing one slot at a time gives capacities 1, 2, 3, 4 and 6. Five items
        // therefore leave one slot free.
        Assert.Equal(6 * 40, *(int*)((byte*)list + 8) - (int)first);
        // Each record's first and last byte hold its index, so the sum minus i equals i only if
        // all 40 bytes of every record survived the moves.
        for (int i = 0; i < 5; i++) Assert.Equal(i, first[i * 40] + first[i * 40 + 39] - i);
        Module1.ReleaseAttributeList(list);
        Assert.Equal(0, *(int*)list + *(int*)((byte*)list + 4) + *(int*)((byte*)list + 8));
    }

    [Fact]
    public void StringList()
    {
        string longText = new string('x', 70);
        std.vector_CDuiString* list = (std.vector_CDuiString*)Zeroed(12);
        DuiLib.CDuiString* item = (DuiLib.CDuiString*)Zeroed(132);
        // The item's pointer aims at pinned managed chars only inside fixed. Reading the items
        // after fixed ends shows the list keeps its own copies.
        fixed (char* text = "short")
        {
            *(int*)item = (int)text;
            Module1.AddString(list, item);
        }
        fixed (char* text = longText)
        {
            *(int*)item = (int)text;
            Module1.AddString(list, item);
        }
        // Added from inside the list while the list has to grow.
        Module1.AddString(list, (DuiLib.CDuiString*)*(int*)list);
        // After two adds the list is full, so the third add grows it while its argument, item 0,
        // sits in storage that growth destroys and frees. Item 2 reading "short" shows the value
        // survived the move.
        byte* first = (byte*)*(int*)list;
        Assert.Equal(3 * 132, *(int*)((byte*)list + 4) - (int)first);
        // Five chars stay in the local buffer at offset 4, so item 0 points into itself. Seventy
        // chars is at least 63, so item 1 points to a heap block instead of 136 = 132 + 4.
        Assert.Equal((int)(first + 4), *(int*)first);
        Assert.NotEqual((int)(first + 136), *(int*)(first + 132));
        Assert.Equal("short", new string((char*)*(int*)first));
        Assert.Equal(longText, new string((char*)*(int*)(first + 132)));
        Assert.Equal("short", new string((char*)*(int*)(first + 264)));
        Module1.ReleaseStringList(list);
        Assert.Equal(0, *(int*)list + *(int*)((byte*)list + 4) + *(int*)((byte*)list + 8));
    }

    [Fact]
    public void CreateBitmapFromDib()
    {
        // A 3-by-2 24-bit DIB has rows of 72 bits, rounded up to 32-bit words: (72 + 31) / 32 * 4
        // = 12 bytes. Two rows take 24 bytes, and the header and copied rows are checked against
        // these numbers.
        FIBITMAP* dib = FreeImage_Allocate(3, 2, 24, 0, 0, 0);
        byte* bits = FreeImage_GetBits(dib);
        for (int i = 0; i < 24; i++) bits[i] = (byte)(i + 1);
        byte* bitmap = (byte*)Module1.CreateBitmapFromDib(null, dib);
        Assert.Equal(new[] { 3, 2, 24, 12 }, new[] { *(int*)bitmap, *(int*)(bitmap + 4), *(int*)(bitmap + 8), *(int*)(bitmap + 12) });
        for (int i = 0; i < 24; i++) Assert.Equal(bits[i], bitmap[16 + i]);
        Assert.True(Module1.CreateBitmapFromDib(null, null) == null);
        FreeImage_Unload(dib);
        Module1.delete(bitmap);
    }

    [Fact]
    public void FFmpegBufferAndFrames()
    {
        // As the asserts read it, this is the buffer state: current pointer at 0, start at 4,
        // bytes left at 8 and total size at 0xc.
        byte* opaque = Zeroed(16);
        *(int*)(opaque + 4) = 0x1000;
        *(int*)(opaque + 0xc) = 1000;
        // Seeking to 300 from the start (whence 0) moves the pointer to start + 300 and leaves
        // 1000 - 300 = 700 bytes.
        Assert.Equal(700, Module1.seek_in_buffer(opaque, 300, 0));
        Assert.Equal(0x1000 + 300, *(int*)opaque);
        Assert.Equal(700, *(int*)(opaque + 8));
        // Whence 0x10000 is FFmpeg's AVSEEK_SIZE and returns the total size; whence 1 gives -1.
        Assert.Equal(1000, Module1.seek_in_buffer(opaque, 0, 0x10000));
        Assert.Equal(-1, Module1.seek_in_buffer(opaque, 0, 1));

        string path = Path.GetTempFileName();
        void* file = fopen(path, "wb");
        byte[] data = { 1, 2, 3, 4, 5 };
        fixed (byte* buf = data) Assert.Equal(5, Module1.write_buffer(file, buf, 5));
        fclose(file);
        Assert.Equal(data, File.ReadAllBytes(path));
        File.Delete(path);

        // Every byte starts at 0xff so any field the init leaves alone stays visible. Two distinct
        // pointers must be set and the listed fields cleared.
        byte* converter = (byte*)Module1.@new(0xc0);
        for (int i = 0; i < 0xc0; i++) converter[i] = 0xff;
        Module1.RegisterCodecs((FFmpegToPic*)converter);
        Module1.InitFrameConverter((FFmpegToPic*)converter);
        Assert.NotEqual(0, *(int*)(converter + 0x58));
        Assert.NotEqual(0, *(int*)(converter + 0xbc));
        Assert.NotEqual(*(int*)(converter + 0x58), *(int*)(converter + 0xbc));
        foreach (int offset in new[] { 0, 4, 8, 0x5c, 0x60, 100, 0x68, 0x6c, 0xb8 })
            Assert.Equal(0, *(int*)(converter + offset));
    }

    [Fact]
    public void StdioCallbacks()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "abcdef");
        void* file = fopen(path, "rb");
        byte* buffer = Zeroed(16);
        // Reading 2 bytes gets "ab" without reaching the end. Skipping 2 passes "cd", and asking
        // for 10 then gets only "ef", written after "ab". Only then does the end flag turn on.
        Assert.Equal(2, Module1.ReadFromFile(file, (sbyte*)buffer, 2));
        Assert.Equal(0, Module1.IsFileEnd(file));
        Module1.SkipInFile(file, 2);
        Assert.Equal(2, Module1.ReadFromFile(file, (sbyte*)buffer + 2, 10));
        // The zeroed buffer supplies the string's terminator.
        Assert.Equal("abef", Marshal.PtrToStringAnsi((IntPtr)buffer));
        Assert.NotEqual(0, Module1.IsFileEnd(file));
        fclose(file);
        File.Delete(path);
    }

    static stbimage.stbi__context* Context(byte[] data)
    {
        // A 184-byte stbi__context keeps the read position at 168 and the end at 172, which
        // stbi__load_main and stbi__get16be use, with copies of both at 176 and 180. The bytes are
        // copied into @new memory because the loader reads from the stored address.
        byte* context = Zeroed(184);
        byte* bytes = (byte*)Module1.@new((uint)data.Length);
        Marshal.Copy(data, 0, (IntPtr)bytes, data.Length);
        *(int*)(context + 168) = *(int*)(context + 176) = (int)bytes;
        *(int*)(context + 172) = *(int*)(context + 180) = (int)bytes + data.Length;
        return (stbimage.stbi__context*)context;
    }

    [Fact]
    public void LoadAndFlip()
    {
        // A new Bitmap is 32-bit ARGB, so the saved PNG carries alpha and comp reports 4 even when
        // 3 channels are requested.
        var picture = new Bitmap(1, 3);
        picture.SetPixel(0, 0, Color.Red);
        picture.SetPixel(0, 1, Color.Lime);
        picture.SetPixel(0, 2, Color.Blue);
        var png = new MemoryStream();
        picture.Save(png, ImageFormat.Png);
        int x, y, comp;
        byte* pixels = Module1.LoadAndFlip(Context(png.ToArray()), &x, &y, &comp, 3);
        Assert.Equal(new[] { 1, 3, 4 }, new[] { x, y, comp });
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255 }, Bytes(pixels, 9));
        // With req_comp 0, the image's own 4 channels come back, and the flip makes the rows run
        // blue, lime, red.
        Module1.stbi__vertically_flip_on_load = 1;
        pixels = Module1.LoadAndFlip(Context(png.ToArray()), &x, &y, &comp, 0);
        Module1.stbi__vertically_flip_on_load = 0;
        Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255 }, Bytes(pixels, 12));
        // Four bytes that are no image make the decoder fail, so null comes back.
        Assert.True(Module1.LoadAndFlip(Context(new byte[] { 1, 2, 3, 4 }), &x, &y, &comp, 3) == null);
    }

    static byte[] Bytes(byte* pointer, int count)
    {
        byte[] bytes = new byte[count];
        Marshal.Copy((IntPtr)pointer, bytes, 0, count);
        return bytes;
    }

    [Fact]
    public void JpegHelpers()
    {
        // One code of length 2 ("01") for run 1 with 3 magnitude bits.
        byte* huffman = Zeroed(1680);
        // The 512-entry fast table maps every 9-bit lookahead starting with 01 (indices 128 to
        // 255) to symbol index 0, and all others to 255. The symbol 0x13 at 1024 and the code
        // length 2 at 1280 belong to index 0.
        for (int i = 0; i < 512; i++) huffman[i] = (byte)(i >> 7 == 1 ? 0 : 255);
        huffman[1024] = 0x13;
        huffman[1280] = 2;
        short* fastAc = (short*)Zeroed(1024);
        Module1.BuildFastAcTable(fastAc, (stbimage.stbi__huffman*)huffman);
        // Index 0xa0 reads as 01, then magnitude bits 010 = 2. Its clear top bit makes the value 2
        // - 8 + 1 = -5, packed as (value * 16 + run) * 16 + total length 2 + 3. Index 0xe0 gives
        // bits 110 = 6, which is positive. Index 0 is no code and stays 0.
        Assert.Equal(new[] { (-5 * 16 + 1) * 16 + 5, (6 * 16 + 1) * 16 + 5, 0 }, new int[] { fastAc[0xa0], fastAc[0xe0], fastAc[0] });

        byte* jpeg = Zeroed(0x470c);
        // The 0x7f fill shows which fields the reset clears. With 0 at 0x46f8 the counter at
        // 0x46fc becomes int.MaxValue; with 5 it becomes 5.
        for (int i = 0x45b0; i < 0x4700; i++) jpeg[i] = 0x7f;
        *(int*)(jpeg + 0x46f8) = 0;
        Module1.ResetJpegDecoder((stbimage.stbi__jpeg*)jpeg);
        Assert.Equal(int.MaxValue, *(int*)(jpeg + 0x46fc));
        Assert.Equal(0xff, jpeg[0x46c4]);
        Assert.Equal(0, *(int*)(jpeg + 0x46c0) | *(int*)(jpeg + 0x4644) | *(int*)(jpeg + 0x45b4) | *(int*)(jpeg + 0x46e0));
        *(int*)(jpeg + 0x46f8) = 5;
        Module1.ResetJpegDecoder((stbimage.stbi__jpeg*)jpeg);
        Assert.Equal(5, *(int*)(jpeg + 0x46fc));

        byte* near = Zeroed(8), far = Zeroed(8), output = Zeroed(16);
        for (int i = 0; i < 3; i++) { near[i] = (byte)(10 * (i + 1)); far[i] = 200; }
        Assert.True(Module1.ResampleRowCopy(output, near, far, 3, 1) == near);
        Module1.ResampleRowHorizontal(output, near, far, 3, 2);
        // The row is doubled by quarters: 10, (3*10 + 20 + 2) / 4 = 13, (3*20 + 10 + 2) / 4 = 18,
        // (3*20 + 30 + 2) / 4 = 23 twice, and the last sample 30 is copied.
        Assert.Equal(new byte[] { 10, 13, 18, 23, 23, 30 }, Bytes(output, 6));
        // The generic path repeats each of the first 2 samples 3 times.
        Module1.ResampleRowGeneric(output, near, far, 2, 3);
        Assert.Equal(new byte[] { 10, 10, 10, 20, 20, 20 }, Bytes(output, 6));
        for (int i = 0; i < 3; i++) near[i] = 100;
        Module1.ResampleRowVertical(output, near, far, 3, 1);
        // Each sample is (3 * 100 + 200 + 2) / 4 = 125. With flat rows, the two-way pass gives the
        // same result.
        Assert.Equal(new byte[] { 125, 125, 125 }, Bytes(output, 3));
        Module1.ResampleRowBoth(output, near, far, 3, 2);
        Assert.Equal(new byte[] { 125, 125, 125, 125, 125, 125 }, Bytes(output, 6));

        byte* luma = Zeroed(4), cb = Zeroed(4), cr = Zeroed(4);
        luma[0] = cb[0] = cr[0] = 128;
        luma[1] = 255; cb[1] = 128; cr[1] = 255;
        cb[2] = 128;
        // The three pixels lie 4 bytes apart, each ending in alpha 255. Y 128 with neutral chroma
        // is gray 128. Y 255 with Cr 255 clips red to 255 and gives green 164. Y 0 with Cr 0 clips
        // red and blue to 0 and leaves green 91.
        Module1.ConvertYCbCrToRgb(output, luma, cb, cr, 3, 4);
        Assert.Equal(new byte[] { 128, 128, 128, 255, 255, 164, 255, 255, 0, 91, 0, 255 }, Bytes(output, 12));

        // The installed kernels are live function pointers that compute what the module's own do.
        Module1.SelectJpegKernels((stbimage.stbi__jpeg*)jpeg);
        // Calling through the pointers at 0x4704 and 0x4708 works because the delegates behind
        // them are held in Module1's static fields.
        var kernel = (Module1.ColorKernel)Marshal.GetDelegateForFunctionPointer((IntPtr)(*(int*)(jpeg + 0x4704)), typeof(Module1.ColorKernel));
        byte* again = Zeroed(12);
        kernel(again, luma, cb, cr, 3, 4);
        Assert.Equal(Bytes(output, 12), Bytes(again, 12));
        var resample = (Module1.ResampleKernel)Marshal.GetDelegateForFunctionPointer((IntPtr)(*(int*)(jpeg + 0x4708)), typeof(Module1.ResampleKernel));
        Assert.True(resample(output, near, far, 3, 2) == output);
        Assert.NotEqual(0, *(int*)(jpeg + 0x4700));
    }

    [Fact]
    public void DecodeHuffmanSlow()
    {
        byte* zbuf = Zeroed(0xfe8);
        byte* z = Zeroed(0x7e4);
        // Codes of length 11 take the 16-bit prefixes below 0x8000; their symbols start at 5.
        *(int*)(z + 0x420 + 11 * 4) = 0x8000;
        for (int length = 12; length <= 16; length++) *(int*)(z + 0x420 + length * 4) = 0x10000;
        *(ushort*)(z + 0x464 + 11 * 2) = 5;
        *(ushort*)(z + 0x5a4 + 8 * 2) = 42;
        // The reversed low 16 bits are 0x0060: code 3 of length 11, symbol index 8.
        *(int*)(zbuf + 0xc) = 0x0600;
        *(int*)(zbuf + 8) = 20;
        // The reversed 0x0060 is not below length 10's limit 0 but is below length 11's limit
        // 0x8000, so the code length is 11. Then 0x0060 >> 5 = 3, minus first code 0, plus first
        // symbol 5, gives index 8, whose value is 42. The 11 bits are consumed, leaving 9 bits and
        // a buffer of 0x0600 >> 11 = 0.
        Assert.Equal(42, Module1.DecodeHuffmanSlow((stbimage.stbi__zbuf*)zbuf, (stbimage.stbi__zhuffman*)z));
        Assert.Equal(9, *(int*)(zbuf + 8));
        Assert.Equal(0, *(int*)(zbuf + 0xc));
        *(int*)(z + 0x420 + 11 * 4) = 0;
        *(int*)(zbuf + 0xc) = 0x0600;
        for (int length = 12; length < 16; length++) *(int*)(z + 0x420 + length * 4) = 0;
        // With no limit from 11 to 15 above the prefix, the search runs out of lengths and returns
        // -1, even though the limit for 16 is still 0x10000.
        Assert.Equal(-1, Module1.DecodeHuffmanSlow((stbimage.stbi__zbuf*)zbuf, (stbimage.stbi__zhuffman*)z));
    }

    [Fact]
    public void PngHelpers()
    {
        // Paeth uses p = a + b - c. For 10, 20, 15, p is 15 and c is nearest; for 10, 20, 10, p is
        // 20 and b wins; for 30, 10, 10, p is 30 and a wins.
        Assert.Equal(15, Module1.PaethPredict(10, 20, 15));
        Assert.Equal(20, Module1.PaethPredict(10, 20, 10));
        Assert.Equal(7, Module1.PaethPredict(7, 7, 7));
        Assert.Equal(30, Module1.PaethPredict(30, 10, 10));

        // The context's first two ints are width 2 and height 1, so two pixels are processed. The
        // png's word at 0 points to the context, and its word at 12 points to the pixels.
        byte* context = Zeroed(184);
        *(int*)context = 2;
        *(int*)(context + 4) = 1;
        byte* png = Zeroed(20);
        *(int*)png = (int)context;
        byte* pixels = Zeroed(8);
        *(int*)(png + 12) = (int)pixels;
        byte* tc = Zeroed(4);
        tc[0] = 5; tc[1] = 6; tc[2] = 7;
        pixels[0] = 5; pixels[2] = 9;
        // With 2 channels only the gray byte is compared: 5 matches tc[0] and gets alpha 0, while
        // 9 gets 255. With 4 channels all three bytes must match, so (5, 6, 8) keeps 255.
        Module1.ApplyTransparency((stbimage.stbi__png*)png, tc, 2);
        Assert.Equal(new byte[] { 5, 0, 9, 255 }, Bytes(pixels, 4));
        Marshal.Copy(new byte[] { 5, 6, 7, 255, 5, 6, 8, 255 }, 0, (IntPtr)pixels, 8);
        Module1.ApplyTransparency((stbimage.stbi__png*)png, tc, 4);
        Assert.Equal(new byte[] { 5, 6, 7, 0, 5, 6, 8, 255 }, Bytes(pixels, 8));

        *(int*)(context + 12) = 3;
        // The channel count at 12 of the context is 3, so bytes 0 and 2 of each pixel swap.
        Marshal.Copy(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, (IntPtr)pixels, 6);
        Module1.ConvertIphonePixels((stbimage.stbi__png*)png);
        Assert.Equal(new byte[] { 3, 2, 1, 6, 5, 4 }, Bytes(pixels, 6));
        *(int*)(context + 12) = 4;
        Marshal.Copy(new byte[] { 64, 10, 32, 128, 1, 2, 3, 0 }, 0, (IntPtr)pixels, 8);
        Module1.ConvertIphonePixels((stbimage.stbi__png*)png);
        Assert.Equal(new byte[] { 32, 10, 64, 128, 3, 2, 1, 0 }, Bytes(pixels, 8));
        // With the flag set, each pixel with nonzero alpha is also scaled by 255 / alpha,
        // truncating: 32 * 255 / 128 = 63, 10 * 255 / 128 = 19, 64 * 255 / 128 = 127. The
        // zero-alpha pixel is only swapped.
        Module1.stbi__unpremultiply_on_load = 1;
        Marshal.Copy(new byte[] { 64, 10, 32, 128, 1, 2, 3, 0 }, 0, (IntPtr)pixels, 8);
        Module1.ConvertIphonePixels((stbimage.stbi__png*)png);
        Module1.stbi__unpremultiply_on_load = 0;
        Assert.Equal(new byte[] { 63, 19, 127, 128, 3, 2, 1, 0 }, Bytes(pixels, 8));
    }

    [Fact]
    public void BitHelpers()
    {
        // HighestBit gives the index of the top set bit, or -1 for 0; BitCount counts the set
        // bits.
        Assert.Equal(new[] { 6, -1, 31, 0 }, new[] { Module1.HighestBit(0x50), Module1.HighestBit(0), Module1.HighestBit(0x80000000), Module1.HighestBit(1) });
        Assert.Equal(new[] { 4, 32, 0 }, new[] { Module1.BitCount(0xF0), Module1.BitCount(uint.MaxValue), Module1.BitCount(0) });
    }

    [Fact]
    public void IsPsd()
    {
        // A match returns 1 and leaves the read position back at the start held at 176. A
        // different signature or a 2-byte input returns 0.
        var psd = Context(new byte[] { 0x38, 0x42, 0x50, 0x53, 0, 1 });
        Assert.Equal(1, Module1.IsPsd(psd));
        Assert.Equal(*(int*)((byte*)psd + 176), *(int*)((byte*)psd + 168));
        Assert.Equal(0, Module1.IsPsd(Context(new byte[] { 0x47, 0x49, 0x46, 0x38 })));
        Assert.Equal(0, Module1.IsPsd(Context(new byte[] { 0x38, 0x42 })));
    }
}
