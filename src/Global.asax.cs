/*
 * Loads configuration when the application starts. Each appSettings key that is present and
 * non-empty overwrites the matching static field in Config, and absent or empty keys leave the
 * defaults in place. The other application and session event handlers do nothing.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace PrizmAnnotServer
{
	public class Global : System.Web.HttpApplication
	{
		public Global()
		{
			InitializeComponent();
		}	
		
		protected void Application_Start(Object sender, EventArgs e)
		{
			// One variable is reused for each lookup, and every key is checked for null and empty
			// before it is parsed.
			string configKey;

			// Use database			
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("useDatabase");
			if (configKey != null && configKey.Length > 0)
			{
				// Boolean.Parse accepts only "true" or "false" in any case, with surrounding
				// whitespace allowed. Any other text throws and stops the remaining settings below
				// from being applied.
				Config.bUseDatabase = Boolean.Parse(configKey);
			}

			// Path to annotations
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("rootAnnPath");
			if (configKey != null && configKey.Length > 0)
			{
				Config.RootAnnotPath = configKey;
			}

			// Annotation file extension
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("annotFileExt");
			if (configKey != null && configKey.Length > 0)
			{
				// FileStore appends this after the page number, so with the default, page 3 gives
				// a name ending in ".3.ann".
				Config.AnnotFileExt = configKey;
			}

			// Database Connection String
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("databaseConnection");
			if (configKey != null && configKey.Length > 0)
			{
				Config.DatabaseConnection = configKey;
			}

			// Validate with the XML schema
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("validateXml");
			if (configKey != null && configKey.Length > 0)
			{
				Config.bValidateXml = Boolean.Parse(configKey);
			}

			// URL to the schema (can be a relative URL)
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("xmlSchema");
			if (configKey != null && configKey.Length > 0)
			{
				Config.XmlSchema = configKey;
			}

			// Retry limit for annotation FILE sharing
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("shareRetryLimit");
			if (configKey != null && configKey.Length > 0)
			{
				// Int32.Parse throws on non-numeric text, stopping the remaining assignments
				// below.
				Config.ShareRetryLimit = Int32.Parse(configKey);
			}

			// Wait between retries for annotation FILE sharing
			configKey = System.Configuration.ConfigurationSettings.AppSettings.Get("shareRetryShareWaitTime");
			if (configKey != null && configKey.Length > 0)
			{
				// This is read under the key shareRetryShareWaitTime. DatabaseStore passes the
				// value to Thread.Sleep, so it is in milliseconds.
				Config.ShareRetryWaitTime = Int32.Parse(configKey);
			}
		}
 
		protected void Session_Start(Object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_Error(Object sender, EventArgs e)
		{

		}

		protected void Session_End(Object sender, EventArgs e)
		{

		}

		protected void Application_End(Object sender, EventArgs e)
		{

		}
			

		private void InitializeComponent()
		{    
		}
	}
}
