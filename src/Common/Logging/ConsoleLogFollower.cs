namespace Common.Logging
{
	/// <summary>
	/// Writes each message to the console's error stream, so that it stays apart from a
	/// program's output.
	/// </summary>
	public class ConsoleLogFollower : TraceLogFollower
	{
		protected override void Write(string text)
		{
			Console.Error.WriteLine(text);
		}
	}
}
