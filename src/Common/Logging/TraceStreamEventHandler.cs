namespace Common.Logging
{
	/// <summary>
	/// Handler for trace stream events, in the usual sender and arguments form.
	/// </summary>
	public delegate void TraceStreamEventHandler(object sender, TraceStreamEventArgs e);
}
