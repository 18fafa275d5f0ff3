namespace Selvano.Utils
{
	using System.Collections.Generic;

	/// <summary>
	/// A list that disposes all items when it gets disposed
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class DisposableList<T>
		: List<T>, System.IDisposable
		where T : System.IDisposable
	{
		/// <summary>
		/// Finalizer for the list
		/// </summary>
		~DisposableList()
		{
			// Items are not touched here: during finalization they may already have been finalized
			// themselves.
			Dispose(false);
		}

		/// <summary>
		/// Dispose the list and the items in it
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Items are already disposed, so the finalizer run is skipped.
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The actual Dispose implementation
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// Only an explicit Dispose call disposes the items.
			if (disposing)
			{
				foreach (T i in this)
				{
					i.Dispose();
				}
			}
		}
	}
}
