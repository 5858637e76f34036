/*
 * A keyed cache of results, and the in-memory one that the service uses.
 */
using System.Collections.Concurrent;

namespace IXVEVO.SSF.Common
{
	public interface ICache<T> where T : class
	{
		/// <summary>
		/// Returns the value stored under key, or null when there is none.
		/// </summary>
		T Get(string key);

		void Set(string key, T value);
	}

	/// <summary>
	/// Keeps values in memory; safe for the event threads that write it.
	/// </summary>
	public class MemoryCache<T> : ICache<T> where T : class
	{
		private readonly ConcurrentDictionary<string, T> _values = new ConcurrentDictionary<string, T>();

		public T Get(string key)
		{
			_values.TryGetValue(key, out var value);
			return value;
		}

		public void Set(string key, T value)
		{
			_values[key] = value;
		}
	}
}
