/*
 * Holds where a release is read or written, its storage type, piece flags, password, and whether
 * the piece cache is used.
 */
using Solid.Common;
using System;

namespace Solid.Repository;

public class StorageSettings
{
    public Uri Location;
    public StorageType Storage;
    public Piece.Flag Flags;
    public string Password;
    /// <summary>
    /// No constructor sets this, so it stays false until assigned.
    /// </summary>
    public bool PieceCache;

    public StorageSettings(Uri location, StorageType storage,
        Piece.Flag flags = Piece.Flag.None, string password = "")
    {
        Location = location;
        Storage = storage;
        Flags = flags;
        Password = password;
    }

    public StorageSettings() : this(null!, StorageType.File, Piece.Flag.None, "")
    {
    }
}
