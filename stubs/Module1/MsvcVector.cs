// Stand-in for the MSVC vector members over SFILEATTRIBUTE (40 bytes) and DuiLib::CDuiString
// (132 bytes), and for CDuiString's copy constructor and destructor: first, last and end of
// storage at 0, 4 and 8.
internal unsafe partial class Module1
{
    // _Reserve: when fewer than _Count slots are free, the elements are copied into a block of
    // one and a half times the capacity, or of size + _Count when that is larger.
    internal static void ReserveSlots(void* list, uint _Count, uint _Sz)
    {
        uint first = (uint)*(int*)list;
        uint size = (uint)(*(int*)((byte*)list + 4) - (int)first) / _Sz;
        uint capacity = (uint)(*(int*)((byte*)list + 8) - (int)first) / _Sz;
        if (capacity - size >= _Count)
        {
            return;
        }
        uint newCapacity = capacity + capacity / 2u;
        if (newCapacity < size + _Count)
        {
            newCapacity = size + _Count;
        }
        byte* block = (byte*)AllocateBlock(newCapacity, _Sz, true);
        for (uint index = 0u; index < size; index = index + 1u)
        {
            byte* source = (byte*)first + index * _Sz;
            if (_Sz == 132u)
            {
                CopyDuiString((DuiLib.CDuiString*)(block + index * _Sz), (DuiLib.CDuiString*)source);
                DestroyDuiString((DuiLib.CDuiString*)source);
            }
            else
            {
                CopyAttribute((SFILEATTRIBUTE*)(block + index * _Sz), (SFILEATTRIBUTE*)source);
            }
        }
        if (first != 0u)
        {
            FreeBlock((void*)first, capacity, _Sz);
        }
        *(int*)list = (int)block;
        *(int*)((byte*)list + 4) = (int)(block + size * _Sz);
        *(int*)((byte*)list + 8) = (int)(block + newCapacity * _Sz);
    }

    internal static void _Reserve(std.vector_SFILEATTRIBUTE* list, uint _Count)
    {
        ReserveSlots(list, _Count, 40u);
    }

    internal static void _Reserve(std.vector_CDuiString* list, uint _Count)
    {
        ReserveSlots(list, _Count, 132u);
    }

    // _Tidy of the attribute list. SFILEATTRIBUTE has nothing to destroy.
    internal static void _Tidy(std.vector_SFILEATTRIBUTE* list)
    {
        int first = *(int*)list;
        if (first != 0)
        {
            FreeBlock((void*)first, (uint)(*(int*)((byte*)list + 8) - first) / 40u, 40u);
            *(int*)list = 0;
            *(int*)((byte*)list + 4) = 0;
            *(int*)((byte*)list + 8) = 0;
        }
    }

    internal static SFILEATTRIBUTE* CopyAttribute(SFILEATTRIBUTE* target, SFILEATTRIBUTE* _Right)
    {
        memmove(target, _Right, 40u);
        return target;
    }

    // CDuiString(const CDuiString&): text shorter than 63 chars stays in the local buffer at 4.
    internal static DuiLib.CDuiString* CopyDuiString(DuiLib.CDuiString* target, DuiLib.CDuiString* src)
    {
        char* text = (char*)*(int*)src;
        uint length = 0u;
        while (text[length] != '\0')
        {
            length = length + 1u;
        }
        char* buffer = (char*)((byte*)target + 4);
        if (63u <= length)
        {
            buffer = (char*)@new((length + 1u) * 2u);
        }
        memmove(buffer, text, (length + 1u) * 2u);
        *(int*)target = (int)buffer;
        return target;
    }

    internal static void DestroyDuiString(DuiLib.CDuiString* target)
    {
        if (*(int*)target != (int)((byte*)target + 4))
        {
            delete((void*)*(int*)target);
        }
    }
}
