namespace Common.Logging
{
	public enum LogPrinterFormat
	{
		/// <summary>
		/// Unset: the next format in line applies.
		/// </summary>
		remain = 0,
		minimal = 1,
		extended = 2
	}
}
