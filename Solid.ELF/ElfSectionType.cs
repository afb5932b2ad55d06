namespace Solid.ELF;

public enum ELF_SECTION_TYPE : uint
{
    Null = 0, // No data section
    ProgramData = 1, // The section is for the executable
    SymbolTable = 2, // The section has a symbol table
    StringTable = 3, // The section has a table of strings
    RelocationEntriesAddends = 4, // The section is for re-locatable entries with addends
    SymbolHashTalbe = 5, // Holds a hash table including a table of strings
    DynamicLinkingInfo = 6, // The section has dynamic linking info
    Notes = 7, // The section has notes
    NoBits = 8, // Program space with no data however it takes up room (NoBITS)
    RelocationEntriesNoAddends = 9, // The section is for re-locatable entries without addends
    Reserved = 10, // Reserved section type
    DynamicLinkerSymbolTable = 11, // The section has a dynamic linker Symbol Table
    /// <summary>
    /// No members exist for 12 and 13, so a raw header holding them casts to an unnamed enum value.
    /// </summary>
    ArrayOfConstructors = 14, // Array of constructors
    ArrayOfDesconstructors = 15, // Array of Desconstructors
    ArrayOfPreconstructors = 16, // Array of pre-constructors
    Group = 17, // Section group
    ExtendedSectionIndexes = 18, // Extended section indexes
    NumberOfDefinedTypes = 19, // Number of defined types
    LowOrderOS = 0x60000000, // Low order OS
    /// <summary>
    /// 0x60000000 + 0xffffff5 gives 0x6ffffff5; the entries below step by one, ending at 0x6ffffff8
    /// for Checksum.
    /// </summary>
    GnuAttributes = LowOrderOS + 0xffffff5, // Object attributes
    GnuHash = LowOrderOS + 0xffffff6, // GNU-style hash table
    GnuLibList = LowOrderOS + 0xffffff7, // Pre-link library list
    Checksum = LowOrderOS + 0xffffff8 // Checksum for DSO content
}
