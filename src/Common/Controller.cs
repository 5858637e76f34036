/*
 * The base of every cached background controller: fills its parameters from a query string,
 * builds the cache key and reads and writes the cached ScanResult under that key.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace IXVEVO.SSF.Common
{
	public abstract class Controller<T> where T : new()
	{
		private readonly ICache<ScanResult> _cache;

		public T Param { get; }

		/// <summary>
		/// The cache key under which this controller stores its results.
		/// </summary>
		public string Key => GetKey();

		/// <summary>
		/// Reads name=value pairs joined by &amp; into T's public properties, ignoring case. Values are
		/// kept as sent; arrays are split on commas. A missing or empty property without
		/// [OptionalParameter], or a value that does not parse, throws an ArgumentException.
		/// </summary>
		protected Controller(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
		{
			_cache = cache;
			Param = new T();
			var values = (queryString ?? "").TrimStart('?').Split('&')
				.Select(pair => pair.Split(new[] { '=' }, 2))
				.Where(pair => pair[0].Length > 0)
				.ToLookup(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "", StringComparer.OrdinalIgnoreCase);
			foreach (var property in typeof(T).GetProperties())
			{
				var value = values[property.Name].LastOrDefault();
				if (string.IsNullOrEmpty(value))
				{
					if (property.GetCustomAttribute<OptionalParameterAttribute>() == null)
					{
						throw new ArgumentException($"Missing required parameter: {property.Name}", property.Name);
					}
					continue;
				}
				try
				{
					property.SetValue(Param, ParseValue(value, property.PropertyType));
				}
				catch (FormatException ex)
				{
					throw new ArgumentException($"Invalid value for parameter {property.Name}: {value}", property.Name, ex);
				}
			}
		}

		private static object ParseValue(string value, Type type)
		{
			if (type.IsArray)
			{
				var parts = value.Split(',');
				var array = Array.CreateInstance(type.GetElementType(), parts.Length);
				for (var i = 0; i < parts.Length; i++)
				{
					array.SetValue(ParseValue(parts[i], type.GetElementType()), i);
				}
				return array;
			}
			if (type == typeof(int))
			{
				return int.Parse(value);
			}
			if (type == typeof(ProductInstance))
			{
				return new ProductInstance(value);
			}
			return value;
		}

		public abstract void Run();

		protected abstract string GetKey();

		/// <summary>
		/// True while the cache holds a result for Key below 100 percent.
		/// </summary>
		protected bool IsScanInProgress()
		{
			var result = _cache.Get(Key);
			return result != null && result.Percentage < 100;
		}

		protected void ResetResults(DateTime time, string message)
		{
			SetResults(0, time, message);
		}

		protected void SetResults(int percentage, DateTime time, object result)
		{
			_cache.Set(Key, new ScanResult { Percentage = percentage, Time = time, Result = result });
		}
	}
}
