// The host's part for OpenWordDll and the module: a file's bytes in unmanaged memory, one OpenWord
// call, and a returned picture shown as DataConvertShow shows one.
// Example <call> <input file> [output file] [all] [dwg] [pdf]
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OpenWordDll;

/// <summary>
/// Runs one OpenWord call, named by the first argument, on the input file's bytes. The check calls
/// print their result. The picture calls get back a pointer and a size, optionally write the bytes
/// to a file, and then load them through FreeImage to print the picture's dimensions.
/// </summary>
unsafe class Program
{
    [DllImport("libfreeimage.so.3")] static extern void* FreeImage_OpenMemory(byte* data, uint size);
    [DllImport("libfreeimage.so.3")] static extern int FreeImage_GetFileTypeFromMemory(void* stream, int size);
    [DllImport("libfreeimage.so.3")] static extern FIBITMAP* FreeImage_LoadFromMemory(int format, void* stream, int flags);
    [DllImport("libfreeimage.so.3")] static extern void FreeImage_Unload(FIBITMAP* dib);
    [DllImport("libfreeimage.so.3")] static extern void FreeImage_CloseMemory(void* stream);

    static int Main(string[] args)
    {
        // Exit code 2 marks a usage error here and for an unknown call name, so a script can tell
        // it apart from an empty picture, which gives 1.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example <call> <input file> [output file] [all] [dwg] [pdf]");
            return 2;
        }
        byte[] bytes = File.ReadAllBytes(args[1]);
        // The OpenWord methods take the file as an IntPtr and a length, so the bytes are first
        // copied into unmanaged memory.
        IntPtr lpfile = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, lpfile, bytes.Length);
        var words = args.Skip(2).ToList();
        // The output path is the first word after the input that is not one of the flags all, dwg
        // or pdf, so flags and path can come in any order. For example, "ExcelBmp a.xlsx all
        // out.jpg" gives words [all, out.jpg] and output out.jpg. With no such word, output stays
        // null and no file is written.
        string output = words.FirstOrDefault(word => word != "all" && word != "dwg" && word != "pdf");
        var openWord = new OpenWord();
        IntPtr picture;
        int size = 0;
        // The three check calls print and return 0 at once; only the picture calls break out, with
        // picture and size set by the call.
        switch (args[0])
        {
            case "CheckFileFormat":
                Console.WriteLine(openWord.CheckFileFormat(lpfile, bytes.Length, words.Contains("dwg"), words.Contains("pdf")));
                return 0;
            case "CheckFileText":
                Console.WriteLine(openWord.CheckFileText(lpfile, bytes.Length));
                return 0;
            case "equbToImage":
                Console.WriteLine(openWord.equbToImage(lpfile, bytes.Length));
                return 0;
            case "CadToImage":
                picture = openWord.CadToImage(lpfile, bytes.Length, ref size);
                break;
            case "pdftoImage":
                picture = openWord.pdftoImage(lpfile, bytes.Length, ref size);
                break;
            case "WordBmp":
                picture = openWord.WordBmp(lpfile, bytes.Length, ref size);
                break;
            case "SVGBmp":
                picture = openWord.SVGBmp(lpfile, bytes.Length, ref size);
                break;
            case "ExcelBmp":
                picture = openWord.ExcelBmp(lpfile, bytes.Length, ref size, words.Contains("all"));
                break;
            case "PPtBmp":
                picture = openWord.PPtBmp(lpfile, bytes.Length, ref size);
                break;
            case "PdfBmp":
                picture = openWord.PdfBmp(lpfile, bytes.Length, ref size);
                break;
            default:
                Console.Error.WriteLine("unknown call: " + args[0]);
                return 2;
        }
        byte[] data = new byte[size];
        Marshal.Copy(picture, data, 0, size);
        Console.WriteLine("BmpSize " + size);
        // A size of 0 means the call produced no picture. Nothing is written or loaded, and exit
        // code 1 is returned.
        if (size == 0)
            return 1;
        if (output != null)
            File.WriteAllBytes(output, data);
        // data stays pinned for the whole block because the FreeImage memory stream is opened on
        // its address and the bitmap is loaded from that stream inside the block.
        fixed (byte* start = data)
        {
            void* memory = FreeImage_OpenMemory(start, (uint)size);
            // The file type is detected from the stream's own bytes, and that detected type
            // chooses the loader.
            FIBITMAP* dib = FreeImage_LoadFromMemory(FreeImage_GetFileTypeFromMemory(memory, 0), memory, 0);
            // The display bitmap; the GDI stand-in keeps its width and height at 0 and 4.
            int* bitmap = (int*)Module1.CreateBitmapFromDib(null, dib);
            Console.WriteLine(bitmap == null ? "not a picture" : bitmap[0] + " x " + bitmap[1]);
            // The bitmap is unloaded before the stream it came from is closed, and both happen
            // before the fixed block ends and data is unpinned.
            FreeImage_Unload(dib);
            FreeImage_CloseMemory(memory);
        }
        return 0;
    }
}
