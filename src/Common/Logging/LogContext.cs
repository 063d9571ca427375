namespace Common.Logging
{
	/// <summary>
	/// Hands each submitted message to its followers. A follower that throws is left out of that
	/// message only.
	/// </summary>
	public class LogContext
	{
		private readonly List<ILogFollower> _followers = new List<ILogFollower>();

		public static LogContext Default { get; } = new LogContext();

		public void AddFollower(ILogFollower follower)
		{
			lock (_followers)
			{
				_followers.Add(follower);
			}
		}

		public void Submit(ILogMessage log)
		{
			ILogFollower[] followers;
			lock (_followers)
			{
				followers = _followers.ToArray();
			}
			foreach (ILogFollower follower in followers)
			{
				try
				{
					follower.Submit(log, new LogMessageSubmitOptions());
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
