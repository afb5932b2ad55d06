namespace Solid.Common.Limelight
{
	/// <summary>
	/// The agile type.
	/// </summary>
    public static class AgileType
    {
        /// <summary>
        /// Tells a directory entry from a file; neither value is zero.
        /// </summary>
        public const int Directory = 1;
        public const int File = 2;
    }
}
