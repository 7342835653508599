/*
 * Builds an XHTML page as one string. Content is appended after the opening markup, EndResponse
 * closes the body and html tags, and Value can be read only after that.
 */
namespace PrizmAnnotServer
{
	public class AnnotHtmlResponse
	{
		string value = null;
		bool bComplete = false;

		public AnnotHtmlResponse()
		{
		}

		public void BeginResponse()
		{
			value = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\"><html xmlns=\"http://www.w3.org/1999/xhtml\" ><head><title>Annotation Server Response</title></head><body>";
		}

		public void AddResponseContent(string content)
		{
			// Adding content before BeginResponse starts the page automatically, so the header
			// markup always comes first.
			if (value == null)
				BeginResponse();

			value += content;
		}

		public void EndResponse()
		{
			if (value == null)
				BeginResponse();

			value += "</body></html>";

			bComplete = true;
		}

		public string Value
		{
			get
			{
				if (bComplete)
					return value;
				else 
					throw new AnnotException(-1, "Internal:  You cannot dereference AnnotHtmlResponse.Value without first calling EndResponse()");
			}
		}
	}
}
