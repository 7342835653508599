/*
 * Numeric error codes. AnnotException stores the integer value of whichever code it is given.
 */
namespace PrizmAnnotServer
{
	public class Errors
	{
		public enum Values:int
		{
			BadParameterURL = 501,
			BadPageNumber = 502,
			MissingImagePath = 503,
			BadRequestType = 504,
			SQLError = 505,
			XMLDataError = 506,
			SharingError = 507,
			InternalError = 508
		}

		public Errors()
		{
		}
	}
}
