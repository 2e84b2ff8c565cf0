using System;

namespace TALNOVIO
{
	/// <summary>
	/// A Message event occurs any time the loader would like to write to the out. Since the
	/// host of this control is responsible for rendering the output, a message event is raised.
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		// backing fields
		private string mMessage;
		private object mSource;
		private int mError;

		/// <summary>
		/// The source is the Loader that raised the message. Error is 0 for progress messages and
		/// is otherwise one of the loader's error codes.
		/// </summary>
		public MessageEventArgs(object source, string message, int error)
		{
			mSource = source;
			mMessage = message;
			mError = error;
		}
		
		public object Source { get { return mSource;} }
		// message to report
		public string Message { get { return mMessage; } }

		// if an execution is aborted due to some failure, an error
		// occurred
		public int Error { get { return mError; } }
		
	}
}
