using System;
using System.IO;

namespace Solid.Common.IO
{
    /// <summary>
    /// A seekable read/write scratch stream backed by a temporary file that is deleted when the stream is closed.
    /// </summary>
    public class DiskBackedMemoryStream : FileStream
    {
        public DiskBackedMemoryStream()
            : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose)
        {
        }
    }
}
