/*
 * Accumulates XML text with no wrapper markup. Unlike the HTML builder, BeginResponse does
 * nothing, and reading Value before EndResponse throws an AnnotException with number -1.
 */
using System.Web;

namespace PrizmAnnotServer
{
	public class AnnotXmlResponse
	{
		HttpResponse rsp = null;
		string value = "";
		bool bComplete = false;

		public AnnotXmlResponse(HttpResponse httpResp)
		{
			rsp = httpResp;
		}

		public void BeginResponse()
		{
		}

		public void AddResponseContent(string content)
		{
			value += content;
		}

		public void EndResponse()
		{
			bComplete = true;
		}

		public string Value
		{
			get
			{
				if (bComplete)
					return value;
				else 
					throw new AnnotException(-1, "Internal:  You cannot dereference AnnotXmlResponse.Value without first calling EndResponse()");
			}
		}
	}
}
