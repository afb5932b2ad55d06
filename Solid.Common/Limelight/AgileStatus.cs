/*
 * Named integer status codes: SuccessCode is zero and each failure code is negative, so a result
 * can be tested by its sign or matched against a constant.
 */
namespace Solid.Common.Limelight
{
	/// <summary>
	/// The agile status.
	/// </summary>
	public static class AgileStatus
	{
		public const int SuccessCode = 0;
		public const int NotFound = -1;
		public const int PathExists = -2;
		public const int InvalidOperation = -3;
		public const int ServiceUnavailable = -5;
		public const int PermissionDenied = -6;
		public const int NotPermitted = -7;
		public const int InvalidPageSize = -12;
		public const int EmptyUsername = -40;
		public const int EmptyPassword = -41;
		public const int InvalidPath = -8;
		public const int UnknownError = -999;
		
		public const int InvalidLogin = -10001;

		public const int ExpiredToken = -10001;
	}
}
