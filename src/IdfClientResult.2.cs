using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.SSF.Common;
using IdfSoftware.Controller;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// IdfClientResult with separate properties for each output.
    /// </summary>
    public class IdfClientResult
    {
        /// <summary>
        /// complete, inprogress or error
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// an error detail if any
        /// </summary>
        public string EventDetails { get; set; }
        /// <summary>
        /// the solution result when complete
        /// </summary>
        public ProductSolutionResult JsonResult { get; set; }
    }

    /// <summary>
    /// Per-instance payload passed to the IdfChecker callback.
    /// </summary>
    public class ProductSolutionResult
    {
        public string ProductInstance { get; set; }
        public Dictionary<string, List<object>> Solutions { get; set; }
        public string EventDetails { get; set; }
    }

    /// <summary>
    /// IdfCheckedResult with separate properties for each solution type.
    /// </summary>
    public class IdfCheckedResult
    {
        public string ProductInstance { get; private set; }
        public List<SfsResult> SfsResult { get; private set; }
        public Dictionary<string, List<object>> Solutions { get; private set; }

        /// <summary>
        /// IdfCheckedResult constructor
        /// </summary>
        /// <param name="productInstance">product instance</param>
        /// <param name="solutions">solutions</param>
        public IdfCheckedResult(string productInstance, Dictionary<string, List<object>> solutions)
        {
            ProductInstance = productInstance;
            Solutions = solutions;
            if (solutions != null)
            {
                List<object> value;
                if (solutions.TryGetValue("Sfs", out value))
                {
                    // Select and ToList never return null, so the dictionary fallback below never
                    // runs; each entry goes through the reflection constructor.
                    SfsResult = value.OfType<object>().Select(r => new SfsResult(r)).ToList();
                    if (SfsResult == null)
                    {
                        SfsResult = value.OfType<Dictionary<string, object>>().Select(r => new SfsResult(r)).ToList();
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
    /// One solution document, filled either by reflection from an object or from a string-keyed
    /// dictionary.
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
        public string SolutionType { get; set; }

        public SfsResult()
        {
        }

        /// <summary>
        /// Copies each property whose name matches one on the source, ignoring case;
        /// Convert.ChangeType throws if a value cannot convert to the target type.
        /// </summary>
        public SfsResult(object result)
        {
            var resultProps = typeof(SfsResult).GetProperties();
            foreach (var property in resultProps)
            {
                if (result.GetType().GetProperties().Any(p => p.Name.Equals(property.Name, System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    var value =
                        result.GetType()
                             .GetProperties()
                             .First(v => v.Name.Equals(property.Name, System.StringComparison.InvariantCultureIgnoreCase))
                             .GetValue(result, null);

                    // Signature is copied by its own routine since it is an object, not a
                    // convertible value.
                    if (property.Name.Equals("Signature", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Signature = SetSignature(value);
                    }
                    else
                    {
                        Type type = typeof(SfsResult).GetProperty(property.Name).PropertyType;
                        Type safeType = Nullable.GetUnderlyingType(type) ?? type;
                        object safeValue = Convert.ChangeType(value, safeType);
                        GetType().GetProperty(property.Name).SetValue(this, safeValue, null);
                    }
                }
            }
        }

        /// <summary>
        /// Keys are matched exactly, with "cc" and "lc" lower-case; a missing or non-string value
        /// leaves the property null.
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
        /// Returns null when there is no "Signature" key or conversion throws; a non-dictionary
        /// value yields an empty Signature.
        /// </summary>
        private Signature SetSignature(Dictionary<string, object> result)
        {
            object sig;
            if (!result.TryGetValue("Signature", out sig))
            {
                return null;
            }
            
            try
            {
                var ig = new Signature();
                var repaired = sig as Dictionary<string, object>;
                if (repaired != null)
                {
                    var props = ig.GetType().GetProperties();
                    foreach (var prop in props)
                    {
                        if (repaired.Any(x => x.Key.Equals(prop.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            if (prop.Name.Equals("Properties", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Nested properties become strings; a null value throws and the
                                // whole signature becomes null.
                                ig.Properties = ((Dictionary<string, object>)repaired["Properties"]).ToDictionary(k => k.Key, v => v.Value.ToString());
                            }
                            else
                            {
                                var result1 = repaired.First(x => x.Key.Equals(prop.Name, StringComparison.InvariantCultureIgnoreCase));
                                Type type = typeof(Signature).GetProperty(prop.Name).PropertyType;
                                Type safeType = Nullable.GetUnderlyingType(type) ?? type;
                                object safeValue = Convert.ChangeType(result1.Value, safeType);
                                ig.GetType().GetProperty(prop.Name).SetValue(ig, safeValue, null);
                            }
                        }
                    }
                }

                return ig;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the dictionary overload, failures here are not caught and propagate to the
        /// caller.
        /// </summary>
        private Signature SetSignature(object oSignature)
        {
            var signature = new Signature();
            var props = signature.GetType().GetProperties();
            foreach (var prop in props)
            {
                if (
                    oSignature.GetType()
                        .GetProperties()
                        .Any(p => p.Name.Equals(prop.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    var value = oSignature.GetType().GetProperties().First(v => v.Name.Equals(prop.Name, StringComparison.InvariantCultureIgnoreCase)).GetValue(oSignature, null);
                    Type type = typeof(Signature).GetProperty(prop.Name).PropertyType;
                    Type safeType = Nullable.GetUnderlyingType(type) ?? type;
                    object safeValue = Convert.ChangeType(value, safeType);
                    signature.GetType().GetProperty(prop.Name).SetValue(signature, safeValue, null);
                }
            }

            return signature;
        }

        /// <summary>
        /// TryGetValue leaves value null for a missing key, so the result is null instead of an
        /// exception.
        /// </summary>
        private string SafetySetValue(string key, IDictionary<string, object> result)
        {
            object value;
            result.TryGetValue(key, out value);
            return value as string;
        }
    }

    /// <summary>
    /// Properties starts empty so callers can add entries without a null check.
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

    /// <summary>
    /// Result stored for a web scan request; Status holds an IdfResultStatus name.
    /// </summary>
    public class IdfResult
    {
        /// <summary>
        /// complete, error
        /// </summary>
        public string Status { get; set; }
        public string EventDetails { get; set; }
        public ProductSolution JsonResult { get; set; }
    }

    public class ProductSolution
    {
        public string ProductInstance { get; set; }
        public Dictionary<string, List<object>> Solutions { get; set; }
        public string EventDetails { get; set; }
    }

    /// <summary>
    /// Its names are sent as status strings, so renaming a member changes the output.
    /// </summary>
    enum IdfResultStatus
    {
        /// <summary>
        /// Status is in progress
        /// </summary>
        InProgress,
        /// <summary>
        /// Status is complete sucess
        /// </summary>
        CompleteSuccess,
        /// <summary>
        /// Status is error
        /// </summary>
        Error,
        /// <summary>
        /// Status is timeout if all product instances are timed out
        /// end users need to try first
        /// </summary>
        Timeout
    }
}
