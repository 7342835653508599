/*
 * Process-wide settings held in static fields. Application_Start may overwrite several of them
 * from appSettings, so these values are only defaults.
 */
namespace PrizmAnnotServer
{
	public class Config
	{
		public Config()
		{
		}

		public static string AppName = "Prizm Annotation Server";
		/// <summary>
		/// FileStore puts this path directly in front of the annotation file names, so it needs its
		/// trailing separator.
		/// </summary>
		public static string RootAnnotPath = "C:\\Inetpub\\wwwroot\\PrizmAnnotServer\\";
		public static bool bUseDatabase = false;
		public static string DatabaseConnection = "{Driver={Microsoft Access Driver (*.mdb)};DSN=PrizmAnnotSrv";
		public static bool bValidateXml = false;
		public static string XmlSchema = "http://LocalHost/PrizmAnnotServer/Drarivan Prizm Viewer Annotations.xsd";
		public static string AnnotFileExt = ".ann";
		public static int ShareRetryLimit = 10;
		public static int ShareRetryWaitTime = 20;
	}
}
