// Stand-in for the MSVC basic_string members that Module1 calls: the x86 layout keeps 16 local
// bytes (15 narrow or 7 wide chars) or a heap pointer at 0, the size at 0x10 and the capacity
// at 0x14.
internal unsafe partial class Module1
{
    internal static byte* TextBuffer(void* text, uint charSize)
    {
        if (16u / charSize - 1u < (uint)*(int*)((byte*)text + 0x14))
        {
            return (byte*)*(int*)text;
        }
        return (byte*)text;
    }

    internal static void SetTextSize(void* text, uint size, uint charSize)
    {
        *(int*)((byte*)text + 0x10) = (int)size;
        byte* end = TextBuffer(text, charSize) + size * charSize;
        *end = 0;
        if (charSize == 2u)
        {
            *(end + 1) = 0;
        }
    }

    // _Tidy: a heap string moves newSize chars back into the local buffer before its block is
    // freed.
    internal static void TidyText(void* text, bool _Built, uint _Newsize, uint charSize)
    {
        uint capacity = (uint)*(int*)((byte*)text + 0x14);
        uint localCapacity = 16u / charSize - 1u;
        if (_Built && localCapacity < capacity)
        {
            byte* heap = (byte*)*(int*)text;
            if (_Newsize != 0u)
            {
                memmove(text, heap, _Newsize * charSize);
            }
            FreeBlock(heap, capacity + 1u, charSize);
        }
        *(int*)((byte*)text + 0x14) = (int)localCapacity;
        SetTextSize(text, _Newsize, charSize);
    }

    // _Grow: past the capacity the chars and size move to a block of newSize | 15 (| 7 wide) or
    // one and a half times the capacity, whichever is larger.
    internal static bool GrowText(void* text, uint _Newsize, uint charSize)
    {
        uint capacity = (uint)*(int*)((byte*)text + 0x14);
        if (capacity < _Newsize)
        {
            uint newCapacity = _Newsize | (16u / charSize - 1u);
            if (newCapacity < capacity + capacity / 2u)
            {
                newCapacity = capacity + capacity / 2u;
            }
            byte* block = (byte*)AllocateBlock(newCapacity + 1u, charSize, true);
            memmove(block, TextBuffer(text, charSize), (uint)(*(int*)((byte*)text + 0x10) + 1) * charSize);
            if (16u / charSize - 1u < capacity)
            {
                FreeBlock((void*)*(int*)text, capacity + 1u, charSize);
            }
            *(int*)text = (int)block;
            *(int*)((byte*)text + 0x14) = (int)newCapacity;
        }
        return 0u < _Newsize;
    }

    internal static void _Tidy(std.@string* text, bool _Built, uint _Newsize)
    {
        TidyText(text, _Built, _Newsize, 1u);
    }

    internal static void _Tidy(std.wstring* text, bool _Built, uint _Newsize)
    {
        TidyText(text, _Built, _Newsize, 2u);
    }

    internal static bool _Grow(std.@string* text, uint _Newsize, bool _Trim)
    {
        return GrowText(text, _Newsize, 1u);
    }

    // assign(_Ptr, _Count) of the wide string.
    internal static std.wstring* assign(std.wstring* text, char* _Ptr, uint _Count)
    {
        if (GrowText(text, _Count, 2u))
        {
            memmove(TextBuffer(text, 2u), _Ptr, _Count * 2u);
        }
        SetTextSize(text, _Count, 2u);
        return text;
    }

    // assign(_Right, _Roff, _Count): the count is clipped to what follows _Roff.
    internal static std.@string* assign(std.@string* text, std.@string* _Right, uint _Roff, uint _Count)
    {
        uint rightSize = (uint)*(int*)((byte*)_Right + 0x10);
        if (rightSize < _Roff)
        {
            throw new System.ArgumentOutOfRangeException("_Roff", "invalid string position");
        }
        uint count = rightSize - _Roff;
        if (_Count < count)
        {
            count = _Count;
        }
        if (GrowText(text, count, 1u))
        {
            memmove(TextBuffer(text, 1u), TextBuffer(_Right, 1u) + _Roff, count);
        }
        SetTextSize(text, count, 1u);
        return text;
    }

    // find(_Ptr, _Off, _Count): uint.MaxValue (npos) when absent.
    internal static uint find(std.@string* text, sbyte* _Ptr, uint _Off, uint _Count)
    {
        uint size = (uint)*(int*)((byte*)text + 0x10);
        if (_Count == 0u && _Off <= size)
        {
            return _Off;
        }
        if (_Off < size && _Count <= size - _Off)
        {
            sbyte* buffer = (sbyte*)TextBuffer(text, 1u);
            for (uint position = _Off; position <= size - _Count; position = position + 1u)
            {
                if (CompareBytes(buffer + position, _Count, _Ptr, _Count) == 0)
                {
                    return position;
                }
            }
        }
        return uint.MaxValue;
    }

    // rfind(_Ptr, _Off, _Count): the last match starting at or before _Off.
    internal static uint rfind(std.@string* text, sbyte* _Ptr, uint _Off, uint _Count)
    {
        uint size = (uint)*(int*)((byte*)text + 0x10);
        if (_Count == 0u)
        {
            return _Off < size ? _Off : size;
        }
        if (_Count <= size)
        {
            sbyte* buffer = (sbyte*)TextBuffer(text, 1u);
            uint position = size - _Count;
            if (_Off < position)
            {
                position = _Off;
            }
            while (CompareBytes(buffer + position, _Count, _Ptr, _Count) != 0)
            {
                if (position == 0u)
                {
                    return uint.MaxValue;
                }
                position = position - 1u;
            }
            return position;
        }
        return uint.MaxValue;
    }

    // compare(_Ptr).
    internal static int compare(std.@string* text, sbyte* _Ptr)
    {
        sbyte* end = _Ptr;
        while (*end != 0)
        {
            end = end + 1;
        }
        return CompareBytes((sbyte*)TextBuffer(text, 1u), (uint)*(int*)((byte*)text + 0x10), _Ptr, (uint)(end - _Ptr));
    }
}
