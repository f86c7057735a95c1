namespace LantaDor.ErrorFix
{
	public enum ErrorState
	{
		Pending,
		Done,
		Failed
	}

	/// <summary>
	/// Also indexes the row colours of ErrorFixModel.
	/// </summary>
	public enum ErrorLevel
	{
		Ok,
		Warning,
		Error
	}
}
