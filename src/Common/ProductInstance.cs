/*
 * A product instance named in a request, its error codes and the attribute that marks optional
 * request parameters.
 */
using System;

namespace IXVEVO.SSF.Common
{
	public class ProductInstance
	{
		private readonly string _instance;

		public ProductInstance(string instance)
		{
			_instance = instance;
		}

		/// <summary>
		/// The instance's part of a cache key, lowercased like the services.
		/// </summary>
		public string BuildCacheKey()
		{
			return _instance.ToLower();
		}

		public override string ToString()
		{
			return _instance;
		}
	}

	public static class ErrorCodes
	{
		public const string IdfClientError = "IdfClientError";
	}

	/// <summary>
	/// Marks a request parameter that may be missing.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class OptionalParameterAttribute : Attribute
	{
	}
}
