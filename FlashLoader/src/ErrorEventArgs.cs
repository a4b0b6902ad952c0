/*
 * Event data carrying one error message string, set once and read-only.
 */
using System;

namespace FlashLoader
{
	public class ErrorEventArgs : EventArgs
	{
		private string error;

		public ErrorEventArgs(string error)
		{
			this.error = error;
		}

		public string Error
		{
			get
			{
				return error;
			}
		}
	}
}
