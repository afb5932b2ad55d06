namespace Solid.ELF;

public enum ELF_SEGMENT_TYPE : uint
{
    Ignore = 0, // Ignore the entry as unused
    Load = 1, // The program segment is to be loaded one time only
    Dynamic = 2, // The segment specifies dynamic linking support 
    Interpreter = 3, // The segment specifies a pathname to the interpreter
    Note = 4, // The program segment has note entries
    Reserved = 5, // This segment type is reserved with unspecified semantics but would break ABI compliance
    ProgramHeaderTable = 6, // Specified a table of segment information
    ThreadLocalStorage = 7, // Thread Local Storage (TLS) information
    Num = 8, // Total number of segment types
    LowOrderOS = 0x60000000, // Low order OS value
    /// <summary>
    /// 0x60000000 + 0x474e550 gives 0x6474e550, and the next two entries follow at 0x6474e551 and
    /// 0x6474e552.
    /// </summary>
    GnuEhFrame = LowOrderOS + 0x474e550, // The GNU Exception Frame section
    GnuStack = LowOrderOS + 0x474e551, // GNU stack record
    GnuRelro = LowOrderOS + 0x474e552 // GNU relocation read-only
}
