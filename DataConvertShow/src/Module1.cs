/*
 * Helpers that work on raw native memory layouts for a program that converts and shows data:
 * strings, vectors, image decoding, FFmpeg I/O callbacks and a FreeImage-to-GDI step. The string
 * helpers read the length at offset 0x10 and the capacity at 0x14. They use the struct's own bytes
 * as the buffer while the capacity is small, and a heap pointer stored at offset 0 once it is
 * larger. AllocateBlock and FreeBlock share a 32-byte alignment scheme for blocks of 4096 bytes or
 * more, so a block must be freed with the same count and size it was allocated with. The image
 * helpers depend on the static flags stbi__vertically_flip_on_load and
 * stbi__unpremultiply_on_load.
 */
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    /// <summary>
    /// Moves the contents of _Right into target and leaves _Right empty. A short string (capacity
    /// below 8) lives inside the struct, so its characters plus the terminator are copied. For
    /// example, length 3 gives 4 chars, which is 8 bytes after the shift. A long string has its
    /// heap pointer handed over and cleared in _Right, so only one owner remains. target is
    /// overwritten without being released, so any storage it held must already be freed.
    /// </summary>
    internal static void TakeWideString(std.wstring* target, std.wstring* _Right)
    {
        if ((uint)*(int*)((byte*)_Right + 0x14) < 0x8u)
        {
            uint charCount = (uint)(*(int*)((byte*)_Right + 0x10) + 1);
            if (charCount != 0u)
            {
                memmove(target, _Right, charCount << 1);
            }
        }
        else
        {
            // Clearing _Right's pointer before _Tidy stops _Tidy from freeing the buffer that
            // target now owns.
            if (target != null)
            {
                *(int*)target = *(int*)_Right;
            }
            *(int*)_Right = 0;
        }
        *(int*)((byte*)target + 0x10) = *(int*)((byte*)_Right + 0x10);
        *(int*)((byte*)target + 0x14) = *(int*)((byte*)_Right + 0x14);
        // Resets _Right to an empty string. Passing false means no storage is released.
        _Tidy(_Right, false, 0u);
    }

    /// <summary>
    /// Writes _Ch into _Count consecutive slots starting at _Off, in whichever buffer (inline or
    /// heap) is active. It checks no bounds and does not change the stored length, so the caller
    /// must keep _Off + _Count within the buffer. A _Count of 0 writes nothing.
    /// </summary>
    internal static void FillWideChars(std.wstring* target, uint _Off, uint _Count, [MarshalAs(UnmanagedType.U2)] char _Ch)
    {
        if (_Count == 1u)
        {
            char* buffer;
            // A capacity of 8 or more means the characters are on the heap, at the pointer stored
            // in the first field.
            if (8u <= (uint)*(int*)((byte*)target + 0x14))
            {
                buffer = (char*)*(int*)target;
            }
            else
            {
                buffer = (char*)target;
            }
            buffer[_Off] = _Ch;
        }
        else
        {
            char* buffer;
            if (8u <= (uint)*(int*)((byte*)target + 0x14))
            {
                buffer = (char*)*(int*)target;
            }
            else
            {
                buffer = (char*)target;
            }
            char* position = buffer + _Off;
            for (uint remaining = _Count; 0u < remaining; remaining = remaining - 1u)
            {
                *position = _Ch;
                position = position + 1;
            }
        }
    }

    internal static void DisposeCiBuffer(std.ci._Bxty* buffer)
    {
    }

    internal static void DisposeCj(std.cj* value)
    {
    }

    /// <summary>
    /// Returns room for _Count items of _Sz bytes, or null when _Count is 0. When aligned
    /// allocation is requested and the total is at least 4096 bytes, it over-allocates by 35 bytes.
    /// It then rounds the start up to a 32-byte boundary and stores the raw address just below the
    /// returned pointer, where FreeBlock finds it.
    /// </summary>
    internal static void* AllocateBlock(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
    {
        if (_Count == 0u)
        {
            return null;
        }
        // Checks _Count * _Sz for overflow before multiplying.
        if (uint.MaxValue / _Sz < _Count)
        {
            _Xbad_alloc();
        }
        void* block;
        uint size = _Count * _Sz;
        if (_Try_aligned_allocation && 4096u <= size)
        {
            uint paddedSize = size + 35u;
            // Adding 35 can wrap round a size close to uint.MaxValue. A wrapped result is not
            // larger than size, which is how this check detects it.
            if (paddedSize <= size)
            {
                _Xbad_alloc();
            }
            uint rawAddress = (uint)@new(paddedSize);
            if (rawAddress == 0u)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Rounds up to a multiple of 32, leaving 4 to 35 bytes before the block. For example,
            // raw 0x1000 gives 0x1020, a gap of 32. Raw 0x101C gives 0x1020, a gap of 4. Raw
            // 0x101D gives 0x1040, a gap of 35. At least 4 bytes always remain for the saved
            // address.
            block = (void*)(rawAddress + 35u & 0xFFFFFFE0u);
            *(int*)((byte*)block - 4) = (int)rawAddress;
        }
        else
        {
            block = @new(size);
            if (block == null)
            {
                _invalid_parameter_noinfo_noreturn();
            }
        }
        return block;
    }

    internal static void ClearNarrowIterator(std.ch* value, sbyte** _Ptr)
    {
    }

    internal static void DisposeBzBuffer(std.bz._Bxty* buffer)
    {
    }

    internal static void DisposeBx(std.bx* value)
    {
    }

    internal static void ClearWideIterator(std.bw* value, char** _Ptr)
    {
    }

    /// <summary>
    /// Releases a block from AllocateBlock. For totals of 4096 bytes or more it assumes the aligned
    /// layout. It checks 32-byte alignment, reads the raw address stored 4 bytes below, requires
    /// that address to lie 4 to 35 bytes below _Ptr, and then frees the raw address instead of
    /// _Ptr. Any failed check ends in _invalid_parameter_noinfo_noreturn.
    /// </summary>
    internal static void FreeBlock(void* _Ptr, uint _Count, uint _Sz)
    {
        if (_Count > uint.MaxValue / _Sz)
        {
            _invalid_parameter_noinfo_noreturn();
        }
        if (4096u <= _Count * _Sz)
        {
            if (((int)_Ptr & 31) != 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            uint rawAddress = (uint)*(int*)((byte*)_Ptr - 4);
            if (!(rawAddress < (uint)_Ptr))
            {
                _invalid_parameter_noinfo_noreturn();
            }
            uint difference = (uint)((int)_Ptr - (int)rawAddress);
            if (4u > difference)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            if (difference > 35u)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            _Ptr = (void*)rawAddress;
        }
        delete(_Ptr);
    }

    /// <summary>
    /// Builds a GDI bitmap from a FreeImage bitmap, using the screen device context for the format
    /// and the dib's header, pixel bits and info. A null dib gives null. The returned bitmap is not
    /// kept here, so the caller must release it.
    /// </summary>
    internal static HBITMAP__* CreateBitmapFromDib(DataConvertShow* self, FIBITMAP* dib)
    {
        if (dib == null)
        {
            return null;
        }
        HDC__* hdc = GetDC(null);
        HBITMAP__* hbmm = CreateDIBitmap(hdc, FreeImage_GetInfoHeader(dib), 4u, FreeImage_GetBits(dib), FreeImage_GetInfo(dib), 0u);
        // The screen DC is released as soon as the bitmap exists. The bitmap does not depend on
        // the DC staying open.
        ReleaseDC(null, hdc);
        return hbmm;
    }

    internal static void ReleaseAttributeList(std.vector_SFILEATTRIBUTE* list)
    {
        _Tidy(list);
    }

    /// <summary>
    /// Counts the characters up to the terminating zero and assigns that many to target. For
    /// example, "ab" gives length 2, and an empty string gives 0 without the loop running.
    /// </summary>
    internal static std.wstring* AssignWideString(std.wstring* target, char* _Ptr)
    {
        uint length;
        if (*(ushort*)_Ptr == 0)
        {
            length = 0u;
        }
        else
        {
            char* end = _Ptr;
            do
            {
                end = end + 1;
            } while (*(short*)end != 0);
            length = (uint)(end - _Ptr);
        }
        return assign(target, _Ptr, length);
    }

    /// <summary>
    /// Measures the zero-terminated _Ptr, then searches text for it starting at _Off. The return
    /// value is whatever find gives.
    /// </summary>
    internal static uint FindText(std.@string* text, sbyte* _Ptr, uint _Off)
    {
        uint _Count;
        if (*_Ptr == 0)
        {
            _Count = 0u;
        }
        else
        {
            sbyte* _End = _Ptr;
            do
            {
                _End = _End + 1;
            } while (*_End != 0);
            _Count = (uint)(_End - _Ptr);
        }
        return find(text, _Ptr, _Off, _Count);
    }

    /// <summary>
    /// The length is stored at offset 0x10 and counts characters, not the terminator.
    /// </summary>
    internal static uint GetTextLength(std.@string* text)
    {
        return (uint)*(int*)((byte*)text + 0x10);
    }

    /// <summary>
    /// Appends a copy of attribute to the end of the vector. The vector keeps first, last and
    /// end-of-storage pointers at offsets 0, 4 and 8, and each element is 40 bytes.
    /// </summary>
    internal static void AddAttribute(std.vector_SFILEATTRIBUTE* list, SFILEATTRIBUTE* attribute)
    {
        // When last equals end-of-storage the vector is full, so one more slot is reserved first.
        if (*(int*)((byte*)list + 0x4) == *(int*)((byte*)list + 0x8))
        {
            _Reserve(list, 1u);
        }
        // The slot is read after _Reserve because reserving may move the storage.
        SFILEATTRIBUTE* slot = (SFILEATTRIBUTE*)*(int*)((byte*)list + 0x4);
        bool constructed = false;
        try
        {
            if (slot != null)
            {
                CopyAttribute(slot, attribute);
            }
            constructed = true;
        }
        finally
        {
            // If the copy throws, the placement delete runs before the exception continues. The
            // last pointer is then never advanced, so the vector keeps its old size.
            if (!constructed)
            {
                delete(slot, slot);
            }
        }
        *(int*)((byte*)list + 0x4) = *(int*)((byte*)list + 0x4) + 40;
    }

    internal static void delete(void* block, void* place)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsTextEmpty(std.@string* text)
    {
        return *(int*)((byte*)text + 0x10) == 0;
    }

    /// <summary>
    /// Appends one byte and keeps the string zero-terminated. When the length equals the capacity,
    /// _Grow makes room for one more. For example, an inline string at its capacity of 15 is grown
    /// before the write.
    /// </summary>
    internal static void AppendTextChar(std.@string* text, sbyte _Ch)
    {
        sbyte* buffer;
        uint length = (uint)*(int*)((byte*)text + 0x10);
        if ((int)length == *(int*)((byte*)text + 0x14))
        {
            _Grow(text, length + 1u, false);
        }
        // The narrow-string threshold is 16 bytes, not the 8 characters used for wide strings.
        if (0x10u <= (uint)*(int*)((byte*)text + 0x14))
        {
            buffer = (sbyte*)*(int*)text;
        }
        else
        {
            buffer = (sbyte*)text;
        }
        buffer[*(int*)((byte*)text + 0x10)] = _Ch;
        *(int*)((byte*)text + 0x10) = *(int*)((byte*)text + 0x10) + 1;
        // Writes a new terminator after the appended byte, at the updated length.
        buffer[*(int*)((byte*)text + 0x10)] = 0;
    }

    internal static TiXmlDocument* AsDocument(TiXmlDocument* document)
    {
        return document;
    }

    internal static TiXmlDocument* AsDocumentReadOnly(TiXmlDocument* document)
    {
        return document;
    }

    /// <summary>
    /// Returns null for every node, whatever its type. The other As conversions below also always
    /// return null, except the two document ones above, which return their argument.
    /// </summary>
    internal static TiXmlElement* AsElement(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlElement* AsElementReadOnly(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlComment* AsComment(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlComment* AsCommentReadOnly(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlUnknown* AsUnknown(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlUnknown* AsUnknownReadOnly(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlText* AsText(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlText* AsTextReadOnly(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlDeclaration* AsDeclaration(TiXmlNode* node)
    {
        return null;
    }

    internal static TiXmlDeclaration* AsDeclarationReadOnly(TiXmlNode* node)
    {
        return null;
    }

    /// <summary>
    /// Stores a pointer just past the last character (buffer plus length) in the iterator's first
    /// field and returns that iterator.
    /// </summary>
    internal static std.string_iterator* GetEnd(std.@string* text, std.string_iterator* result)
    {
        sbyte* buffer;
        if (16u <= (uint)*(int*)((byte*)text + 0x14))
        {
            buffer = (sbyte*)*(int*)text;
        }
        else
        {
            buffer = (sbyte*)text;
        }
        *(int*)result = (int)(*(int*)((byte*)text + 0x10) + buffer);
        return result;
    }

    /// <summary>
    /// Stores the start of the active buffer, inline or heap, in the iterator's first field.
    /// </summary>
    internal static std.string_iterator* GetBegin(std.@string* text, std.string_iterator* result)
    {
        sbyte* buffer;
        if (16u <= (uint)*(int*)((byte*)text + 0x14))
        {
            buffer = (sbyte*)*(int*)text;
        }
        else
        {
            buffer = (sbyte*)text;
        }
        *(int*)result = (int)buffer;
        return result;
    }

    /// <summary>
    /// Narrow version of TakeWideString, with an inline limit of 16 bytes. It copies length plus
    /// one bytes for short strings and moves the heap pointer for long ones.
    /// </summary>
    internal static void TakeString(std.@string* target, std.@string* _Right)
    {
        if ((uint)*(int*)((byte*)_Right + 0x14) < 0x10u)
        {
            uint byteCount = (uint)(*(int*)((byte*)_Right + 0x10) + 1);
            if (byteCount != 0u)
            {
                memmove(target, _Right, byteCount);
            }
        }
        else
        {
            if (target != null)
            {
                *(int*)target = *(int*)_Right;
            }
            *(int*)_Right = 0;
        }
        *(int*)((byte*)target + 0x10) = *(int*)((byte*)_Right + 0x10);
        *(int*)((byte*)target + 0x14) = *(int*)((byte*)_Right + 0x14);
        _Tidy(_Right, false, 0u);
    }

    /// <summary>
    /// Skips self-assignment, because tidying target would otherwise empty the source too. It then
    /// frees target's storage (true) before taking over _Right's.
    /// </summary>
    internal static std.@string* MoveAssignString(std.@string* target, std.@string* _Right)
    {
        if (target != _Right)
        {
            _Tidy(target, true, 0u);
            TakeString(target, _Right);
        }
        return target;
    }

    /// <summary>
    /// Same as FindText but searches backwards from _Off with rfind.
    /// </summary>
    internal static uint FindLastText(std.@string* text, sbyte* _Ptr, uint _Off)
    {
        uint _Count;
        if (*_Ptr == 0)
        {
            _Count = 0u;
        }
        else
        {
            sbyte* _End = _Ptr;
            do
            {
                _End = _End + 1;
            } while (*_End != 0);
            _Count = (uint)(_End - _Ptr);
        }
        return rfind(text, _Ptr, _Off, _Count);
    }

    /// <summary>
    /// Same steps as AssignWideString: count characters up to the zero, then assign that many.
    /// </summary>
    internal static std.wstring* AssignWideText(std.wstring* target, char* _Ptr)
    {
        uint length;
        if (*(ushort*)_Ptr == 0)
        {
            length = 0u;
        }
        else
        {
            char* end = _Ptr;
            do
            {
                end = end + 1;
            } while (*(short*)end != 0);
            length = (uint)(end - _Ptr);
        }
        return assign(target, _Ptr, length);
    }

    /// <summary>
    /// True only when compare returns 0, meaning the contents are equal.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EqualsText(std.@string* _Left, sbyte* _Right)
    {
        return compare(_Left, _Right) == 0;
    }

    /// <summary>
    /// Wide-string version of MoveAssignString, with the same self-assignment check.
    /// </summary>
    internal static std.wstring* MoveAssignWideString(std.wstring* target, std.wstring* _Right)
    {
        if (target != _Right)
        {
            _Tidy(target, true, 0u);
            TakeWideString(target, _Right);
        }
        return target;
    }

    /// <summary>
    /// Compares bytes as unsigned values over the shorter length, and the first difference decides.
    /// If every compared byte matches, the shorter input is smaller. For example, "ab" (size 2)
    /// against "abc" (size 3) has no difference in 2 bytes, so it returns -1. Two zero sizes give
    /// 0.
    /// </summary>
    internal static int CompareBytes(sbyte* _Left, uint _Left_size, sbyte* _Right, uint _Right_size)
    {
        uint n;
        if (_Left_size >= _Right_size)
        {
            n = _Right_size;
        }
        else
        {
            n = _Left_size;
        }
        if (n != 0u)
        {
            int result = 0;
            uint remaining = n;
            sbyte* rightPosition = _Right;
            byte leftByte = *(byte*)_Left;
            byte rightByte = *(byte*)_Right;
            // The loop advances only the right pointer and reaches the left byte through this
            // fixed difference between the two pointers.
            int offset = (int)(_Left - _Right);
            while (true)
            {
                if (leftByte < rightByte)
                {
                    result = -1;
                    break;
                }
                if (leftByte > rightByte)
                {
                    result = 1;
                    break;
                }
                if (remaining == 1u)
                {
                    break;
                }
                remaining = remaining - 1u;
                rightPosition = rightPosition + 1;
                leftByte = *(byte*)(rightPosition + offset);
                rightByte = *(byte*)rightPosition;
            }
            if (result != 0)
            {
                return result;
            }
        }
        if (_Left_size < _Right_size)
        {
            return -1;
        }
        return _Left_size > _Right_size ? 1 : 0;
    }

    /// <summary>
    /// Copies all of _Right from position 0. uint.MaxValue as the count means up to the end,
    /// however long the string is. Self-assignment is skipped.
    /// </summary>
    internal static std.@string* CopyAssignString(std.@string* target, std.@string* _Right)
    {
        if (target != _Right)
        {
            assign(target, _Right, 0u, uint.MaxValue);
        }
        return target;
    }

    /// <summary>
    /// Appends a copy of _Val to a vector of 132-byte elements. _Val may point into the vector
    /// itself. Reserving can move the storage, so in that case the element's index is saved first
    /// and the source is found again from the new base.
    /// </summary>
    internal static void AddString(std.vector_CDuiString* list, DuiLib.CDuiString* _Val)
    {
        int last = *(int*)((byte*)list + 4);
        bool insideList = (uint)_Val < (uint)last && !((uint)*(int*)list > (uint)_Val);
        DuiLib.CDuiString* source;
        if (insideList)
        {
            // For example, base 0x1000 and _Val 0x1108 give index 264 / 132 = 2. If reserving
            // moves the base to 0x2000, the source becomes 0x2108.
            int index = ((int)_Val - *(int*)list) / 132;
            if (last == *(int*)((byte*)list + 8))
            {
                _Reserve(list, 1u);
            }
            source = (DuiLib.CDuiString*)(index * 132 + *(int*)list);
        }
        else
        {
            if (last == *(int*)((byte*)list + 8))
            {
                _Reserve(list, 1u);
            }
            source = _Val;
        }
        DuiLib.CDuiString* slot = (DuiLib.CDuiString*)*(int*)((byte*)list + 4);
        bool constructed = false;
        try
        {
            if (slot != null)
            {
                CopyDuiString(slot, source);
            }
            constructed = true;
        }
        finally
        {
            // If copying throws, the placement delete runs and the last pointer stays where it
            // was.
            if (!constructed)
            {
                delete(slot, slot);
            }
        }
        *(int*)((byte*)list + 4) = *(int*)((byte*)list + 4) + 132;
    }

    /// <summary>
    /// Destroys each element from first to last, frees the storage with a count taken from the
    /// capacity (end-of-storage minus first, in 132-byte units), and zeroes all three pointers. A
    /// vector whose first pointer is 0 is left untouched.
    /// </summary>
    internal static void ClearStringList(std.vector_CDuiString* list)
    {
        uint first = (uint)*(int*)list;
        if (first != 0u)
        {
            DuiLib.CDuiString* end = (DuiLib.CDuiString*)*(int*)((byte*)list + 4);
            DuiLib.CDuiString* item = (DuiLib.CDuiString*)first;
            while (item != end)
            {
                DestroyDuiString(item);
                item = (DuiLib.CDuiString*)((byte*)item + 132);
            }
            first = (uint)*(int*)list;
            // The count passed is the capacity, not the size, so it matches the count the storage
            // was allocated with. FreeBlock needs this for large blocks.
            FreeBlock((void*)first, (uint)((*(int*)((byte*)list + 8) - (int)first) / 132), 132u);
            *(int*)list = 0;
            *(int*)((byte*)list + 4) = 0;
            *(int*)((byte*)list + 8) = 0;
        }
    }

    internal static void ReleaseStringList(std.vector_CDuiString* list)
    {
        ClearStringList(list);
    }

    /// <summary>
    /// Seek callback over a memory buffer whose state is current pointer (0), base (4), bytes
    /// remaining (8) and total size (0xc). When whence is 0, it moves to offset from the base and
    /// returns the bytes that remain. When whence is 0x10000, it returns the total size without
    /// moving. Any other whence returns -1.
    /// </summary>
    internal static long seek_in_buffer(void* opaque, long offset, int whence)
    {
        long returnValue = -1;
        if (whence != 0)
        {
            if (whence == 0x10000)
            {
                returnValue = (uint)*(int*)((byte*)opaque + 0xc);
            }
        }
        else
        {
            *(int*)opaque = (int)offset + *(int*)((byte*)opaque + 4);
            // For example, a total of 1000 and an offset of 300 leave 700 bytes. An offset beyond
            // the total wraps to a large unsigned value.
            uint remaining = (uint)((uint)*(int*)((byte*)opaque + 0xc) - offset);
            *(int*)((byte*)opaque + 8) = (int)remaining;
            returnValue = remaining;
        }
        return returnValue;
    }

    /// <summary>
    /// Write callback that sends buf to the file held in opaque and returns the number of bytes
    /// fwrite reports written.
    /// </summary>
    internal static int write_buffer(void* opaque, byte* buf, int buf_size)
    {
        return (int)fwrite(buf, 1u, (uint)buf_size, (_iobuf*)opaque);
    }

    /// <summary>
    /// Allocates the two frames at 0x58 and 0xbc and zeroes the other pointer and count fields. The
    /// results of av_frame_alloc are stored unchecked.
    /// </summary>
    internal static FFmpegToPic* InitFrameConverter(FFmpegToPic* converter)
    {
        *(int*)((byte*)converter + 0x58) = (int)av_frame_alloc();
        *(int*)converter = 0;
        *(int*)((byte*)converter + 4) = 0;
        *(int*)((byte*)converter + 8) = 0;
        *(int*)((byte*)converter + 0x5c) = 0;
        *(int*)((byte*)converter + 0x60) = 0;
        *(int*)((byte*)converter + 100) = 0;
        *(int*)((byte*)converter + 0x68) = 0;
        *(int*)((byte*)converter + 0x6c) = 0;
        *(int*)((byte*)converter + 0xb8) = 0;
        *(int*)((byte*)converter + 0xbc) = (int)av_frame_alloc();
        return converter;
    }

    internal static void DestroyFrameConverter(FFmpegToPic* converter)
    {
    }

    internal static void RegisterCodecs(FFmpegToPic* converter)
    {
        av_register_all();
    }

    /// <summary>
    /// Read callback that returns the number of bytes fread actually delivered, which can be below
    /// size at the end of the file or on an error.
    /// </summary>
    internal static int ReadFromFile(void* user, sbyte* data, int size)
    {
        return (int)fread(data, 1u, (uint)size, (_iobuf*)user);
    }

    /// <summary>
    /// Origin 1 is SEEK_CUR, so n skips forward (or back, if negative) from the current position.
    /// </summary>
    internal static void SkipInFile(void* user, int n)
    {
        fseek((_iobuf*)user, n, 1);
    }

    /// <summary>
    /// Returns nonzero once the end-of-file indicator is set.
    /// </summary>
    internal static int IsFileEnd(void* user)
    {
        return feof((_iobuf*)user);
    }

    /// <summary>
    /// Loads an image, then turns it upside down in place when the global flip flag is set. It
    /// swaps row i with row height-1-i across every byte of every pixel. For example, height 5
    /// gives halfHeight 2, so rows 0 and 4 and rows 1 and 3 swap while row 2 stays. A null result
    /// is returned without flipping.
    /// </summary>
    internal static byte* LoadAndFlip(stbimage.stbi__context* s, int* x, int* y, int* comp, int req_comp)
    {
        byte* result = stbi__load_main(s, x, y, comp, req_comp);
        if (stbi__vertically_flip_on_load != 0 && result != null)
        {
            int width = *x;
            int height = *y;
            int channels;
            // The buffer holds req_comp channels when one was requested, otherwise the image's own
            // count from comp.
            if (req_comp != 0)
            {
                channels = req_comp;
            }
            else
            {
                channels = *comp;
            }
            int halfHeight = height >> 1;
            if (0 < halfHeight)
            {
                int topOffset = 0;
                // Offsets are counted in pixels and multiplied by channels when used.
                int bottomOffset = (height - 1) * width;
                uint rows = (uint)halfHeight;
                do
                {
                    int column = 0;
                    if (0 < width)
                    {
                        do
                        {
                            int channel = 0;
                            if (0 < channels)
                            {
                                byte* upper = result + (topOffset + column) * channels;
                                byte* lower = result + (bottomOffset + column) * channels;
                                do
                                {
                                    byte swap = upper[channel];
                                    upper[channel] = lower[channel];
                                    lower[channel] = swap;
                                    channel = channel + 1;
                                } while (channel < channels);
                            }
                            column = column + 1;
                        } while (column < width);
                    }
                    topOffset = width + topOffset;
                    bottomOffset = bottomOffset - width;
                    rows = rows - 1u;
                } while (rows > 0u);
            }
        }
        return result;
    }

    /// <summary>
    /// Fills a 512-entry lookup table indexed by the next 9 bits of input. An entry packs the
    /// decoded value, the run and the total bit count, so short codes can be decoded in one step.
    /// An entry stays 0 when no short code matches, when there are no magnitude bits, when code and
    /// magnitude together need more than 9 bits, or when the value falls outside -128..127.
    /// </summary>
    internal static void BuildFastAcTable(short* fast_ac, stbimage.stbi__huffman* h)
    {
        int index = 0;
        do
        {
            byte fast = *((byte*)h + index);
            fast_ac[index] = 0;
            if (fast < 255)
            {
                byte* entry = (byte*)h + fast;
                int runSize = *(entry + 1024);
                int run = runSize >> 4 & 15;
                int magnitudeBits = runSize & 15;
                int length = *(entry + 1280);
                if (magnitudeBits != 0 && length + magnitudeBits <= 9)
                {
                    // Drops the code bits and keeps the next magnitudeBits bits. For example,
                    // length 3 and 2 magnitude bits with index 352 give (2816 & 511) >> 7 = 2.
                    int value = (index << length & 511) >> 9 - magnitudeBits;
                    if (value < 1 << magnitudeBits - 1)
                    {
                        // A value below half the range stands for a negative number. For example,
                        // 2 bits with value 1 becomes 1 - 4 + 1 = -2.
                        value = 1 - (1 << magnitudeBits) + value;
                    }
                    if ((uint)(value + 128) <= 255u)
                    {
                        // Packs the value in the high bits, then the 4-bit run, then the total
                        // length. For example, value 2, run 0 and length 3 + 2 give (32 * 16) + 5
                        // = 517.
                        fast_ac[index] = (short)((value * 16 + run) * 16 + length + magnitudeBits);
                    }
                }
            }
            index = index + 1;
        } while (index < 512);
    }

    internal static void ResetJpegDecoder(stbimage.stbi__jpeg* j)
    {
        *(int*)((byte*)j + 0x46c0) = 0;
        *(int*)((byte*)j + 0x46bc) = 0;
        *(int*)((byte*)j + 0x46c8) = 0;
        *(int*)((byte*)j + 0x4644) = 0;
        *(int*)((byte*)j + 0x45fc) = 0;
        *(int*)((byte*)j + 0x45b4) = 0;
        *(sbyte*)((byte*)j + 0x46c4) = unchecked((sbyte)0xff);
        // A restart interval of 0 becomes int.MaxValue, so the countdown stored at 0x46fc is never
        // used up in practice.
        int restartInterval = *(int*)((byte*)j + 0x46f8);
        if (restartInterval == 0)
        {
            restartInterval = int.MaxValue;
        }
        *(int*)((byte*)j + 0x46fc) = restartInterval;
        *(int*)((byte*)j + 0x46e0) = 0;
    }

    internal static byte* ResampleRowCopy(byte* @out, byte* in_near, byte* in_far, int w, int hs)
    {
        return in_near;
    }

    internal static byte* ResampleRowVertical(byte* @out, byte* in_near, byte* in_far, int w, int hs)
    {
        if (0 < w)
        {
            byte* far = in_far;
            int nearOffset = (int)(in_near - in_far);
            int outOffset = (int)(@out - in_far);
            int remaining = w;
            do
            {
                *(far + outOffset) = (byte)(*far + *(far + nearOffset) * 3 + 2 >> 2);
                far = far + 1;
                remaining = remaining - 1;
            } while (remaining > 0);
        }
        return @out;
    }

    internal static byte* ResampleRowHorizontal(byte* @out, byte* in_near, byte* in_far, int w, int hs)
    {
        int index, center;
        if (w == 1)
        {
            byte value = *in_near;
            *(@out + 1) = value;
            *@out = value;
            return @out;
        }
        *@out = *in_near;
        *(@out + 1) = (byte)((in_near[1] + in_near[0] * 3 + 2) >> 2);
        index = 1;
        if (1 < w - 1)
        {
            do
            {
                center = in_near[index] * 3 + 2;
                *(@out + index * 2) = (byte)((in_near[index - 1] + center) >> 2);
                *(@out + (index * 2 + 1)) = (byte)((in_near[index + 1] + center) >> 2);
                index = index + 1;
            } while (index < w - 1);
        }
        *(@out + (index * 2)) = (byte)((in_near[w - 1] + in_near[w - 2] * 3 + 2) >> 2);
        *(@out + (index * 2 + 1)) = in_near[w - 1];
        return @out;
    }

    /// <summary>
    /// Doubles a row both across and down. current is 3 * near + far (weight 4). Each output then
    /// mixes two neighbouring sums 3:1 (total weight 16) and adds 8 before shifting by 4 to round.
    /// The edge outputs use a single sum with + 2 &gt;&gt; 2. For example, near 100 and far 20 give
    /// 320, and an edge output is 80.
    /// </summary>
    internal static byte* ResampleRowBoth(byte* @out, byte* in_near, byte* in_far, int w, int hs)
    {
        int current, index, previous;
        byte* far;
        if (w == 1)
        {
            byte value = (byte)((*in_far + *in_near * 3 + 2) >> 2);
            *(@out + 1) = value;
            *@out = value;
            return @out;
        }
        current = *in_near * 3 + *in_far;
        *@out = (byte)((current + 2) >> 2);
        index = 1;
        if (1 < w)
        {
            far = in_far + 1;
            int nearOffset = (int)(in_near - in_far);
            do
            {
                previous = current;
                current = *(far + nearOffset) * 3 + *far;
                *(@out + index * 2 - 1) = (byte)((current + previous * 3 + 8) >> 4);
                *(@out + index * 2) = (byte)((previous + current * 3 + 8) >> 4);
                index = index + 1;
                far = far + 1;
            } while (index < w);
        }
        *(@out + w * 2 - 1) = (byte)((current + 2) >> 2);
        return @out;
    }

    internal static byte* ResampleRowGeneric(byte* @out, byte* in_near, byte* in_far, int w, int hs)
    {
        int index, repeat;
        byte* output;
        index = 0;
        if (0 < w)
        {
            output = @out;
            do
            {
                repeat = 0;
                if (0 < hs)
                {
                    do
                    {
                        *(output + repeat) = *(in_near + index);
                        repeat = repeat + 1;
                    } while (repeat < hs);
                }
                index = index + 1;
                output = output + hs;
            } while (index < w);
        }
        return @out;
    }

    /// <summary>
    /// Converts count pixels from YCbCr to RGBA in 20-bit fixed point and writes a byte of 255
    /// after each RGB triple, stepping step bytes between pixels. For example, y = cb = cr = 128
    /// gives luma 128 &lt;&lt; 20 plus half a unit, and r = g = b = 128.
    /// </summary>
    internal static void ConvertYCbCrToRgb(byte* @out, byte* y, byte* pcb, byte* pcr, int count, int step)
    {
        if (0 < count)
        {
            byte* pixel = @out;
            int index = 0;
            int remaining = count;
            do
            {
                // Adding 524288, half of 1 << 20, makes the later >> 20 round instead of truncate.
                int luma = y[index] * 1048576 + 524288;
                int cr = pcr[index] - 128;
                int cb = pcb[index] - 128;
                int r = cr * 1470208 + luma >> 20;
                int g = (cb * -360960 & -65536) - cr * 748800 + luma >> 20;
                int b = cb * 1858048 + luma >> 20;
                // Casting to uint puts negative values above 255 as well, so one test catches both
                // overflow directions and the sign picks 0 or 255.
                if ((uint)r > 255u)
                {
                    if (r >= 0)
                    {
                        r = 255;
                    }
                    else
                    {
                        r = 0;
                    }
                }
                if ((uint)g > 255u)
                {
                    if (g >= 0)
                    {
                        g = 255;
                    }
                    else
                    {
                        g = 0;
                    }
                }
                if ((uint)b > 255u)
                {
                    if (b >= 0)
                    {
                        b = 255;
                    }
                    else
                    {
                        b = 0;
                    }
                }
                pixel[0] = (byte)r;
                pixel[1] = (byte)g;
                pixel[2] = (byte)b;
                pixel[3] = 255;
                pixel = pixel + step;
                index = index + 1;
                remaining = remaining - 1;
            } while (remaining > 0);
        }
    }

    /// <summary>
    /// Installs the scalar IDCT, colour conversion and 2x resampling routines first. It replaces
    /// all three with SIMD versions only when stbi__cpuid3 reports the tested bit. The decoder
    /// calls whatever these three slots hold.
    /// </summary>
    internal static void SelectJpegKernels(stbimage.stbi__jpeg* j)
    {
        *(int*)((byte*)j + 0x4700) = stbi__idct_block;
        *(int*)((byte*)j + 0x4704) = stbi__YCbCr_to_RGB_row;
        *(int*)((byte*)j + 0x4708) = stbi__resample_row_hv_2;
        if ((stbi__cpuid3() & 67108864) != 0)
        {
            *(int*)((byte*)j + 0x4700) = stbi__idct_simd;
            *(int*)((byte*)j + 0x4704) = stbi__YCbCr_to_RGB_simd;
            *(int*)((byte*)j + 0x4708) = stbi__resample_row_hv_2_simd;
        }
    }

    /// <summary>
    /// Decodes one Huffman symbol whose code is longer than the fast table covers. Code bits are
    /// stored least-significant first, so the low 16 bits of the code buffer are bit-reversed
    /// before comparing against the per-length maximum codes. The search starts at length 10, and
    /// reaching 16 means an invalid code, which returns -1. On success it removes length bits from
    /// the buffer and the bit count.
    /// </summary>
    internal static int DecodeHuffmanSlow(stbimage.stbi__zbuf* buffer, stbimage.stbi__zhuffman* z)
    {
        int codeBuffer = *(int*)((byte*)buffer + 0xc);
        int reversed = codeBuffer;
        reversed = (reversed >> 1 & 0x5555) | ((reversed & 0x5555) << 1);
        reversed = (reversed >> 2 & 0x3333) | ((reversed & 0x3333) << 2);
        reversed = (reversed >> 4 & 0x0f0f) | ((reversed & 0x0f0f) << 4);
        int code = (reversed >> 8 & 0xff) | ((reversed & 0xff) << 8);
        int length = 10;
        byte* maxCode = (byte*)z + 0x448;
        if (code >= *(int*)maxCode)
        {
            byte* entry = maxCode;
            do
            {
                length = length + 1;
                entry = entry + 4;
            } while (code >= *(int*)entry);
            if (length == 16)
            {
                return -1;
            }
        }
        // Turns the code into a symbol index: the code's top length bits, minus the first code of
        // that length, plus the first symbol index for that length.
        int index = (code >> 16 - length) - *(ushort*)((byte*)z + length * 2 + 0x400) + *(ushort*)((byte*)z + length * 2 + 0x464);
        *(int*)((byte*)buffer + 0xc) = (int)((uint)codeBuffer >> length);
        *(int*)((byte*)buffer + 8) = *(int*)((byte*)buffer + 8) - length;
        return *(ushort*)((byte*)z + index * 2 + 0x5a4);
    }

    /// <summary>
    /// Chooses whichever of left, above or upper-left is closest to left + above - upperLeft, with
    /// ties going to left and then above. For example, 10, 20 and 15 give an estimate of 15 and
    /// distances 5, 5 and 0, so upperLeft is returned.
    /// </summary>
    internal static int PaethPredict(int left, int above, int upperLeft)
    {
        int estimate = left + above - upperLeft;
        int leftDistance = System.Math.Abs(estimate - left);
        int aboveDistance = System.Math.Abs(estimate - above);
        int upperLeftDistance = System.Math.Abs(estimate - upperLeft);
        if ((leftDistance <= aboveDistance) && (leftDistance <= upperLeftDistance))
        {
            return left;
        }
        if (aboveDistance > upperLeftDistance)
        {
            return upperLeft;
        }
        return above;
    }

    /// <summary>
    /// Applies a single-colour transparency key over all width * height pixels. With 2 bytes per
    /// pixel, alpha becomes 0 when the grey value matches tc[0] and 255 otherwise. Any other out_n
    /// is treated as 4-byte pixels, where alpha is set to 0 only when all three colour bytes match
    /// and is otherwise left alone. It always returns 1.
    /// </summary>
    internal static int ApplyTransparency(stbimage.stbi__png* z, byte* tc, int out_n)
    {
        stbimage.stbi__context* context = (stbimage.stbi__context*)*(int*)z;
        uint pixelCount = (uint)(*(int*)((byte*)context + 4) * *(int*)context);
        byte* pixel = (byte*)*(int*)((byte*)z + 12);
        if (out_n == 2)
        {
            for (uint remaining = pixelCount; remaining > 0u; remaining = remaining - 1u)
            {
                if (*pixel != *tc)
                {
                    *(pixel + 1) = 0xff;
                }
                else
                {
                    *(pixel + 1) = 0;
                }
                pixel = pixel + 2;
            }
        }
        else
        {
            for (uint remaining = pixelCount; remaining > 0u; remaining = remaining - 1u)
            {
                if (*pixel == tc[0] && *(pixel + 1) == tc[1] && *(pixel + 2) == tc[2])
                {
                    *(pixel + 3) = 0;
                }
                pixel = pixel + 4;
            }
        }
        return 1;
    }

    /// <summary>
    /// Swaps bytes 0 and 2 of every pixel, with 3 or 4 bytes per pixel as the context's channel
    /// field says. When the unpremultiply flag is set, 4-byte pixels also have each colour scaled
    /// by 255 / alpha during the swap. For example, [40, 60, 80, 128] becomes [159, 119, 79, 128].
    /// Pixels with alpha 0 are only swapped, which avoids dividing by zero.
    /// </summary>
    internal static void ConvertIphonePixels(stbimage.stbi__png* z)
    {
        stbimage.stbi__context* context = (stbimage.stbi__context*)*(int*)z;
        uint pixelCount = (uint)(*(int*)((byte*)context + 4) * *(int*)context);
        byte* pixel = (byte*)*(int*)((byte*)z + 12);
        if (*(int*)((byte*)context + 12) == 3)
        {
            for (uint remaining = pixelCount; remaining > 0u; remaining = remaining - 1u)
            {
                byte first = *pixel;
                *pixel = *(pixel + 2);
                *(pixel + 2) = first;
                pixel = pixel + 3;
            }
        }
        else if (stbi__unpremultiply_on_load != 0)
        {
            for (uint remaining = pixelCount; remaining > 0u; remaining = remaining - 1u)
            {
                byte alpha = *(pixel + 3);
                byte first = *pixel;
                if (alpha != 0)
                {
                    *pixel = (byte)(*(pixel + 2) * 0xff / alpha);
                    *(pixel + 1) = (byte)(*(pixel + 1) * 0xff / alpha);
                    *(pixel + 2) = (byte)(first * 0xff / alpha);
                }
                else
                {
                    *pixel = *(pixel + 2);
                    *(pixel + 2) = first;
                }
                pixel = pixel + 4;
            }
        }
        else
        {
            for (uint remaining = pixelCount; remaining > 0u; remaining = remaining - 1u)
            {
                byte first = *pixel;
                *pixel = *(pixel + 2);
                *(pixel + 2) = first;
                pixel = pixel + 4;
            }
        }
    }

    /// <summary>
    /// Returns the index of the highest set bit by halving the search range, or -1 for 0. For
    /// example, 0x1234 adds 8 (leaving 0x12), then 4 (leaving 1), giving 12.
    /// </summary>
    internal static int HighestBit(uint z)
    {
        int result = 0;
        if (z == 0u)
        {
            return -1;
        }
        if (0xffffu < z)
        {
            result = 0x10;
            z = z >> 0x10;
        }
        if (0xffu < z)
        {
            result = result + 8;
            z = z >> 0x8;
        }
        if (0xfu < z)
        {
            result = result + 4;
            z = z >> 0x4;
        }
        if (3u < z)
        {
            result = result + 2;
            z = z >> 0x2;
        }
        if (1u < z)
        {
            result = result + 1;
        }
        return result;
    }

    /// <summary>
    /// Counts set bits by adding neighbouring 1-, 2-, 4-, 8- and 16-bit groups in parallel.
    /// Per-byte totals never exceed 8, so they cannot overflow into the next byte before the final
    /// &amp; 0xff. For example, 0xF0 gives 4.
    /// </summary>
    internal static int BitCount(uint value)
    {
        value = (value >> 1 & 0x55555555u) + (value & 0x55555555u);
        value = (value >> 2 & 0x33333333u) + (value & 0x33333333u);
        value = (value >> 4) + value & 0x0f0f0f0fu;
        value = (value >> 8) + value;
        return (int)((value >> 16) + value & 0xffu);
    }

    internal static int IsPsd(stbimage.stbi__context* s)
    {
        // high is read before the second stbi__get16be call, so the first value forms the upper 16
        // bits.
        uint high = (uint)stbi__get16be(s);
        // Compares the 32-bit big-endian value at the current position with the expected
        // signature.
        bool matches = stbi__get16be(s) + (int)(high * 0x10000u) == 0x38425053;
        *(int*)((byte*)s + 168) = *(int*)((byte*)s + 176);
        *(int*)((byte*)s + 172) = *(int*)((byte*)s + 180);
        // The fields at 168 and 172 have just been overwritten from 176 and 180 on both outcomes,
        // before the result is returned.
        if (matches)
        {
            return 1;
        }
        return 0;
    }
}
