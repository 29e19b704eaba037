/*
 * Guards one value with a private lock. The setter ignores null and any value equal to the current
 * one, so a set value cannot be cleared.
 */
using System;

namespace ZennoLix.Weblib
{
  public class ThreadSafeObject<T>
  {
    private object locker;
    private T item;

    public T Object
    {
      get { lock (locker) return item; }
      set { lock (locker) if (value != null && !value.Equals(item)) item = value; }
    }

    public ThreadSafeObject()
    {
      item = default(T);
      locker = new object();
    }

		public ThreadSafeObject(T defaultValue) : this()
		{
			item = defaultValue;
		}
  }
}
