/*
 * Checks that Elf.Load, AddSection and Save add a .datastore section whose bytes come back
 * unchanged, using external tools as independent readers. AddDataStore writes each result into a
 * fresh temp folder, and DumpSection reads the section back with llvm-objcopy. The cases are a
 * 64-bit shared library with and without section headers, a 32-bit big-endian object, and a text
 * file that Load must refuse.
 */
using System.Diagnostics;
using Solid.Common;
using Solid.ELF;
using Xunit;

namespace Solid.Tests;

/// <summary>Runs a command-line tool (readelf, llvm-*) and returns its exit code and output.</summary>
public static class Tool
{
    public static (int ExitCode, string Output) Run(string command, params string[] args)
    {
        var info = new ProcessStartInfo(command) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard error is read asynchronously while standard output is read to the end, so a
        // tool that fills one pipe cannot block on the other; the result is stdout followed by
        // stderr.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout + stderr.Result);
    }

    public static string Check(string command, params string[] args)
    {
        var (code, output) = Run(command, args);
        // A nonzero exit code fails the test, with the full command line and the tool's output in
        // the message.
        Assert.True(code == 0, $"{command} {string.Join(" ", args)} failed: {output}");
        return output;
    }
}

/// <summary>The signer's ELF branch: a .datastore section added to ELF files (issue 12, 015 Solid.ELF).</summary>
public class ElfTests
{
    static string AddDataStore(string source, byte[] store)
    {
        // The target keeps the source's file name in a new temp folder, so the source file is
        // never overwritten.
        var target = Path.Combine(Directory.CreateTempSubdirectory("elf").FullName, Path.GetFileName(source));
        var elf = new Elf();
        elf.Load(source);
        elf.AddSection(".datastore", store);
        elf.Save(target);
        return target;
    }

    static byte[] DumpSection(string file)
    {
        var dump = file + ".section";
        // llvm-objcopy needs an output file, so it writes an unused copy beside the input while
        // dumping the section to file.section.
        Tool.Check("llvm-objcopy-14", "--dump-section", ".datastore=" + dump, file, file + ".copy");
        return File.ReadAllBytes(dump);
    }

    [Fact]
    public void SharedLibraryGetsTheDataStoreAndKeepsItsSegments()
    {
        var store = DataStore.GetBytes(DataStore.DefaultSize, null, DataStore.Version.V3);
        // Each ldd line holds a library name, "=>", a path and a load address, so the third
        // space-separated token of the libc line is the path.
        var library = Tool.Check("ldd", "/bin/echo").Split('\n').First(l => l.Contains("libc.so")).Split(' ')[2];

        Assert.True(Elf.IsValidExtension(library));

        var signedLibrary = AddDataStore(library, store);
        Assert.Contains(".datastore", Tool.Check("readelf", "-S", "-W", signedLibrary));
        Assert.Equal(store, DumpSection(signedLibrary));
        // readelf prints the file name in this listing, so it is removed before comparing; equal
        // text means no segment changed.
        Assert.Equal(Tool.Check("readelf", "-l", "-W", library).Replace(library, ""), Tool.Check("readelf", "-l", "-W", signedLibrary).Replace(signedLibrary, ""));

        // a copy without section headers: the section follows the null section
        var stripped = Path.Combine(Directory.CreateTempSubdirectory("elf").FullName, Path.GetFileName(library));
        Tool.Check("llvm-objcopy-14", "--strip-sections", library, stripped);
        Assert.Equal(store, DumpSection(AddDataStore(stripped, store)));
    }

    [Fact]
    public void BigEndian32BitObjectGetsTheSection()
    {
        var dir = Directory.CreateTempSubdirectory("elf").FullName;
        var asm = Path.Combine(dir, "a.s");
        File.WriteAllText(asm, ".text\n.globl f\nf:\n  blr\n.data\n.long 0x12345678\n");
        var obj = Path.Combine(dir, "a.o");
        Tool.Check("llvm-mc-14", "-triple=powerpc-linux-gnu", "-filetype=obj", asm, "-o", obj);

        var target = AddDataStore(obj, new byte[] { 1, 2, 3, 4, 5 });
        var sections = Tool.Check("readelf", "-S", "-W", target);
        Assert.Contains("ELF32", Tool.Check("readelf", "-h", target));
        Assert.Contains(".datastore", sections);
        Assert.Contains(".text", sections);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, DumpSection(target));
    }

    [Fact]
    public void FileThatIsNotElfIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("elf").FullName;
        var text = Path.Combine(dir, "plain");
        File.WriteAllText(text, "not an executable at all, just text");
        var library = Path.Combine(dir, "fake.so");
        File.Copy(text, library);

        Assert.False(Elf.IsValidExtension(text));
        // The .so copy has a library-style name but text content, so Load has to refuse it by its
        // bytes.
        var error = Assert.Throws<InvalidDataException>(() => new Elf().Load(library));
        Assert.Contains("is not an ELF file", error.Message);
    }
}
