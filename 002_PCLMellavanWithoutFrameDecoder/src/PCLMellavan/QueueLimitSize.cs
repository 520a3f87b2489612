/*
 * A Queue that discards its oldest items after each Enqueue until at most Size remain, holding a
 * lock while it adds and trims.
 */
using System.Collections.Generic;

namespace PCLMellavan
{
	public class QueueLimitSize<T> : Queue<T>
	{
		public int Size { get; private set; }

		private readonly object syncObject = new object();

		public QueueLimitSize(int size) { Size = size; }

		/// <summary>
		/// This hides rather than overrides the base method, so a call through a Queue&lt;T&gt;
		/// reference skips the trimming.
		/// </summary>
		public void Enqueue(T item)
		{
			lock (syncObject)
			{
				base.Enqueue(item);
				while (base.Count > Size)
				{
					base.Dequeue();
				}
			}
		}

	}

}
