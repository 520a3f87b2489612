using System.Collections.Generic;

namespace PCLMellavan
{
	public class QueueLimitSize<T> : Queue<T>
	{
		public int Size { get; private set; }

		private readonly object syncObject = new object();

		public QueueLimitSize(int size) { Size = size; }

		public void Enqueue(T obj)
		{
			lock (syncObject)
			{
				base.Enqueue(obj);
				while (base.Count > Size)
				{
					base.Dequeue();
				}
			}
		}

	}

}
