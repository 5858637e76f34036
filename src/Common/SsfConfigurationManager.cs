/*
 * The service's settings: a writable copy of the application's appSettings, taken once.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace IXVEVO.SSF.Common
{
	public static class SsfConfigurationManager
	{
		public static NameValueCollection AppSettings { get; } = new NameValueCollection(ConfigurationManager.AppSettings);
	}
}
