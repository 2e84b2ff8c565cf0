namespace TALNOVIO
{
	public partial class Loader
	{
		/// <summary>
		/// A Message event occurs any time the loader would like to write to the message
		/// container. Since the host of this control is responsible for rendering the output, 
		/// a message event is raised.
		/// </summary>
		public delegate void MessageEventHandler(MessageEventArgs args);
	}
}
