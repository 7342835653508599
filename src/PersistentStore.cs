/*
 * Base for annotation stores. It validates and holds the image path and page number, carries the
 * edit flag and whether annotations were found, and supplies default empty annotation XML.
 * FileStore and DatabaseStore override GetAnnotData and SaveAnnotData, while the base versions
 * throw.
 */
using System;
using System.Web;

namespace PrizmAnnotServer
{
	public abstract class PersistentStore
	{
		protected TraceContext Trace = null;
		protected string	srcImagePath = null;
		protected int		pageNum = -1;
		protected bool		bOpenEdit = false;
		/// <summary>
		/// Default XML returned when no annotations are stored for the image page.
		/// </summary>
		protected static string  	emptyData = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<NotateXpressAnnotations Version=\"1\">\r\n<Page PageNumber=\"-1\" />\r\n </NotateXpressAnnotations>";
		/// <summary>
		/// Derived GetAnnotData implementations set this to true first, and GetEmptyAnnotData
		/// resets it to false. After a read, it tells whether real data was found.
		/// </summary>
		protected bool		bExistingAnnotations = true;
		protected HttpApplicationState  httpAppState = null;

		public PersistentStore(TraceContext traceInst, string path, int page)
		{
			Initialize(traceInst, path, page, null);
		}

		public PersistentStore(TraceContext traceInst, string path, int page, HttpApplicationState httpAppStateInst)
		{
			Initialize(traceInst, path, page, httpAppStateInst);
		}

		private void Initialize(TraceContext traceInst, string path, int page, HttpApplicationState httpAppStateInst)
		{
			// A null or empty path is rejected before any field is assigned, and so is a negative
			// page, while page 0 is accepted.
			if (! (path != null && path.Length > 0))
				throw new AnnotException(Errors.Values.MissingImagePath, "The image path from the URL is not set");

			if (! (page >= 0))
				throw new AnnotException(Errors.Values.BadPageNumber, "The page number for the image is bad");
			
			Trace = traceInst;
			srcImagePath = path;
			pageNum = page;
			httpAppState = httpAppStateInst;
		}

		public bool OpenEdit
		{
			get
			{
				return bOpenEdit;
			}
			set
			{
				bOpenEdit = value;
			}
		}

		public string ImagePath
		{
			get
			{
				return srcImagePath;
			}
		}

		public int PageNumber
		{
			get
			{
				return pageNum;
			}
		}

		public bool AnnotationsExisted
		{
			get
			{
				return bExistingAnnotations;
			}
		}

		public virtual string GetAnnotData()
		{
			bExistingAnnotations = true;

			throw new AnnotException(-1, "You must derive a class from PersistentStore, you cannot call PersistentStore::GetAnnotStream");
		}

		public virtual void SaveAnnotData(string data)
		{
			throw new AnnotException(-1, "You must derive a class from PersistentStore, you cannot call PersistentStore::SaveAnnotStream");
		}

		protected string GetEmptyAnnotData()
		{
			string value = "";

			string strDate;
			DateTime dt = DateTime.Now;
			// The year is padded to four digits and the other parts to two, giving a
			// yyyy-MM-ddTHH:mm:ss style stamp in local time.
			strDate = String.Format("{0}-{1}-{2}T{3}:{4}:{5}", dt.Year.ToString("000#"), dt.Month.ToString("0#"), dt.Day.ToString("0#"), dt.Hour.ToString("0#"), dt.Minute.ToString("0#"), dt.Second.ToString("0#"));

			value = String.Format(emptyData, strDate, pageNum, strDate);

			bExistingAnnotations = false;

			return value;
		}
	}
}
