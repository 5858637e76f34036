/*
 * Defines per-product solution records and turns raw found documents into typed SfsResult and
 * Signature values. IdfCheckedResult takes the Sfs list out of the solutions dictionary and
 * converts each entry. SfsResult either copies same-named properties from any object by
 * reflection, ignoring case, or reads fixed keys from a dictionary. Its nested Signature is built
 * in the same two ways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class ProductSolutionResult
	{
		public string ProductInstance { get; set; }
		public Dictionary<string, List<object>> Solutions { get; set; }
		public string EventDetails { get; set; }
	}

	public class IdfCheckedResult
	{
		public string ProductInstance { get; private set; }
		public List<SfsResult> SfsResult { get; private set; }
		public Dictionary<string, List<object>> Solutions { get; private set; }
		public IdfCheckedResult(string productInstance, Dictionary<string, List<object>> solutions)
		{
			ProductInstance = productInstance;
			Solutions = solutions;
			// With null solutions, SfsResult stays null; with no exact Sfs key, it becomes an
			// empty list.
			if (solutions != null)
			{
				if (solutions.TryGetValue("Sfs", out List<object> sfsChecked))
				{
					// OfType<object>() drops null entries, and each remaining entry goes through
					// the reflection-based SfsResult(object) constructor; a list of dictionaries
					// is built again by the dictionary constructor, which reads them by key.
					SfsResult = sfsChecked.OfType<object>().Select(r => new SfsResult(r)).ToList();
					if (sfsChecked.OfType<Dictionary<string, object>>().Any())
					{
						SfsResult = sfsChecked.OfType<Dictionary<string, object>>().Select(r => new SfsResult(r)).ToList();
					}
				}  
				else
				{
					SfsResult = new List<SfsResult>();
                }
			}
		}
	}

	/// <summary>
	/// One solution document, filled either by reflection from any object or from a dictionary of
	/// named values.
	/// </summary>
	public class SfsResult
	{
		public string Id { get; set; }
		public string CollectionId { get; set; }
		public Signature Signature { get; set; }
		public string CC { get; set; }
		public string LC { get; set; }
		public string DocumentDisclosure { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string Created { get; set; }
		public string ContentUpdated { get; set; }
		public string Uri { get; set; }
		public string UriType { get; set; }
		public string SolutionType { get; set;}
		public SfsResult() { }
		/// <summary>
		/// For each property here, the source property with the same name, ignoring case, is read;
		/// properties with no match stay null.
		/// </summary>
		public SfsResult(object result) 
		{
			var properties = typeof(SfsResult).GetProperties();
			foreach (var property in properties)
			{
				if (result.GetType().GetProperties().Any(p => p.Name.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					var value = result.GetType().GetProperties().First(v => v.Name.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)).GetValue(result, null);
					// Signature is built by the object overload of SetSignature because value is
					// typed object here; a null source Signature stays null.
					if (property.Name.Equals("Signature", StringComparison.InvariantCultureIgnoreCase))
					{
						Signature = (value == null) ? null : SetSignature(value);
					}
					else
					{
						var sType = typeof(SfsResult).GetProperty(property.Name).PropertyType;
						var t = Nullable.GetUnderlyingType(sType) ?? sType;

						// Convert.ChangeType throws for a value that cannot become the target
						// type, which aborts the whole constructor.
						var safeValue = Convert.ChangeType(value, t);
						GetType().GetProperty(property.Name).SetValue(this, safeValue, null);
					}
				}
			}
		}

		/// <summary>
		/// Keys are matched by the dictionary's own comparer, so under the default case-sensitive
		/// comparer, cc and lc must appear in lowercase.
		/// </summary>
		public SfsResult(Dictionary<string, object> result)
		{
			Id = SafetySetValue("Id", result);
			CollectionId = SafetySetValue("CollectionId", result);
			CC = SafetySetValue("cc", result);
			LC = SafetySetValue("lc", result);
			DocumentDisclosure = SafetySetValue("DocumentDisclosure", result);
			Title = SafetySetValue("Title", result);
			Description = SafetySetValue("Description", result);
			Created = SafetySetValue("Created", result);
			ContentUpdated = SafetySetValue("ContentUpdated", result);
			Uri = SafetySetValue("Uri", result);
			UriType = SafetySetValue("UriType", result);
			SolutionType = SafetySetValue("SolutionType", result);
			Signature = SetSignature(result);
		}

		/// <summary>
		/// Returns null when there is no Signature key or a conversion throws; a Signature value
		/// that is not a dictionary yields an empty Signature.
		/// </summary>
		private Signature SetSignature(Dictionary<string, object> result)
		{
			if (!result.TryGetValue("Signature", out var signature))
			{
				return null;
			}
			try
			{
				var sSignature = new Signature();
				if (signature is Dictionary<string, object> signatures)
				{
					foreach (var property in sSignature.GetType().GetProperties())
					{
						if (signatures.Any(x => x.Key.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)))
						{
							if (property.Name.Equals("Properties", StringComparison.InvariantCultureIgnoreCase))
							{
								// Each Properties value becomes its ToString() text, e.g. 3
								// becomes "3"; a null value throws, and the catch returns null.
								sSignature.Properties = ((Dictionary<string, object>)signatures["Properties"])
									.ToDictionary(k => k.Key, v => v.Value.ToString());
							}
							else
							{
								var value = signatures.First(x => x.Key.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase));
								var sType = typeof(Signature).GetProperty(property.Name).PropertyType;
								var t = Nullable.GetUnderlyingType(sType) ?? sType;

								var safeValue = Convert.ChangeType(value.Value, t);
								sSignature.GetType().GetProperty(property.Name).SetValue(sSignature, safeValue, null);
							}
						}
					}
				}
				return sSignature;
			}
			catch 
			{
				return null;
			}
		}
		/// <summary>
		/// Copies same-named properties, ignoring case, from any object; unlike the dictionary
		/// overload it has no catch, so conversion errors propagate.
		/// </summary>
		private Signature SetSignature(object oSignature)
		{
			var sSignature = new Signature();
			foreach (var property in sSignature.GetType().GetProperties())
			{
				if (oSignature.GetType().GetProperties().Any(p => p.Name.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					var value = oSignature.GetType().GetProperties().First(v => v.Name.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)).GetValue(oSignature, null);
					var sType = typeof(Signature).GetProperty(property.Name).PropertyType;
					var t = Nullable.GetUnderlyingType(sType) ?? sType;

					var safeValue = Convert.ChangeType(value, t);
					sSignature.GetType().GetProperty(property.Name).SetValue(sSignature, safeValue, null);
				}
			}
			return sSignature;
		}

		/// <summary>
		/// Returns null when the key is missing or its value is not a string, e.g. a number stored
		/// under Created.
		/// </summary>
		private string SafetySetValue(string key, IDictionary<string, object> result)
		{
			result.TryGetValue(key, out var value);
			return value as string;
		}
	}

	/// <summary>
	/// Properties starts as an empty dictionary, so it is non-null unless it is replaced.
	/// </summary>
	public class Signature
    {
		public string Id { get; set; }
		public string Client { get; set; }
		public string Severity { get; set; }
		public Dictionary<string, string> Properties { get; set; }
		public Signature()
		{
			Properties = new Dictionary<string, string>();
        }

	}
}
