/*
 * Base for a check with an optional repair: a subclass reports through Update whether the
 * condition holds and repairs it in FixError, and UpdateStatus turns that result into State and
 * Level.
 */
using Serilog;
using System;
using System.Threading.Tasks;

namespace LantaDor.ErrorFix
{
	public abstract class ErrorFixBase
	{
		public string Name
		{
			get;
			protected set;
		}

		public ErrorState State
		{
			get;
			protected set;
		}

		public ErrorLevel Level
		{
			get;
			protected set;
		}

		public abstract string FixName
		{
			get;
		}

		protected abstract ErrorLevel ErrorLevelIfFailed
		{
			get;
		}

		/// <summary>
		/// True gives Done and Ok. False gives Pending and the subclass's ErrorLevelIfFailed. An
		/// exception is logged and gives Failed, also with ErrorLevelIfFailed, and returns false.
		/// </summary>
		public async Task<bool> UpdateStatus()
		{
			bool returns = false;
			try
			{
				returns = await Update();
				State = ((!returns) ? ErrorState.Pending : ErrorState.Done);
			}
			catch (Exception e)
			{
				Log.Error(e, "Failed to update error fix status");
				State = ErrorState.Failed;
			}
			Level = ((!returns) ? ErrorLevelIfFailed : ErrorLevel.Ok);
			return returns;
		}

		public abstract Task<bool> FixError();

		public abstract Task<bool> Update();
	}
}
