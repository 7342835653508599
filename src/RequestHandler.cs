using System;
using System.Xml;
using System.Web;
using System.IO;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
namespace PrizmAnnotServer
{
	/// <summary>
	/// This class is the main controller of the server. It processes
	/// a POST or GET request to save or get the current
	/// annotations based on the image file path name and the 
	/// page number sent in the request. This class uses other classes
	/// to determine how (or where) the annotations are saved.
	/// </summary>
	public class RequestHandler
	{
		string XmlErrorMessage = "";
		int		XmlErrorCount  = 0;
		bool	bAnnotationsChanged = false;
		HttpApplicationState httpAppState = null;
		HttpRequest Request = null;
		System.Web.TraceContext Trace = null;
		string retType  = "";
		string retValue = "Default Value";
		string schemaXml = "";

		/// <summary>
		/// Creates a handler for the given application state, request and trace context.
		/// </summary>
		public RequestHandler(HttpApplicationState httpAppStateInst, 
				System.Web.HttpRequest requestInst, 
				TraceContext traceInst)
		{
			httpAppState = httpAppStateInst;
			Request = requestInst;
			Trace = traceInst;
		}

		/// <summary>
		/// Primary function to handle incoming requests from the client server.
		/// This function is a controller that either calls custom methods or calls 
		/// user store classes to perform the individual actions of the server.
		/// By separating these interactions, the server can be customized on
		/// either the method being used to store the user annotations (such as 
		/// local disk, intranet share, web server, etc.) or by the mechanism 
		/// (such as file transfer, database, web service, etc.) being used 
		/// to communicate with the user annotation store.
		/// </summary>
		public void ProcessRequest()
		{
			int    iErrNumber=0;
			string sErrDesc="";
			string sFile;
			int    nPage;
			string annotDataVersion;
			string sAnnotData;
			System.Collections.Specialized.NameValueCollection qParams;
			string tmpStr;
			bool doRetry = false;
			int retryCount = 0;

			bAnnotationsChanged = false;
			string verb = Request.HttpMethod.ToUpper();

			XmlErrorMessage = "";
			XmlErrorCount = 0;
			try
			{
				qParams = Request.QueryString;
				sFile = qParams.Get("F");
				nPage = Convert.ToInt32(qParams.Get("P"));
				annotDataVersion = qParams.Get("V");

				// The client sends a zero-based page and the stores get it one-based. A missing
				// "P" converts to 0 and so becomes page 1. "P=-1" becomes 0 and still passes the
				// check below.
				nPage++;

				if (Trace.IsEnabled) {
					tmpStr = string.Format("{0}/{1}", Config.AppName, Request.HttpMethod.ToUpper());
					Trace.Write(Config.AppName, tmpStr);
					
					tmpStr = string.Format("   F={0}", sFile);
					Trace.Write(Config.AppName, tmpStr);
					
					tmpStr = string.Format("   P={0}, V={1}", nPage, annotDataVersion);
					Trace.Write(Config.AppName, tmpStr);
				}

				// Only presence and length are checked. "V" must have at least 3 characters, but
				// its content is never read here.
				if (sFile == null || sFile.Length < 1 || nPage < 0 || annotDataVersion == null || annotDataVersion.Length < 3 )
					
				{
					throw new AnnotException(Errors.Values.BadParameterURL, "Bad or missing parameter for the URL sent to Prizm Annotation Server");
				}
				
				// Only a SharingError repeats the body. Every other failure leaves the loop at
				// once through the outer catch blocks.
				do {		// perform retried operation here in case of open/create collisions

					doRetry = false;						
					// This is cleared on each attempt so a retry never works on text from a failed
					// attempt.
					sAnnotData = "";

					try {
						if (verb == "GET")
						{
							StringReader		stringReader = null;
							DatabaseStore		databaseStore = null;
							FileStore			fileStore = null;
							
							XmlDocument			inDoc;

							try {
								
								if (Config.bUseDatabase) {
									Trace.Write("Reading existing annotation data from database store");
									databaseStore = new DatabaseStore(Trace, sFile, nPage, httpAppState);
									sAnnotData = databaseStore.GetAnnotData();
								} else {
									Trace.Write("Reading existing annotation data from file store");
									fileStore = new FileStore(Trace, sFile, nPage);
									sAnnotData = fileStore.GetAnnotData();
								}

								Trace.Write("    Loading stored data into XML document");
								Trace.Write(sAnnotData);
								inDoc = new XmlDocument();
								stringReader = new StringReader(sAnnotData);
								XmlTextReader textReader = new XmlTextReader(stringReader);
								// This stops the reader from fetching external entities or DTDs
								// named in the stored text.
								textReader.XmlResolver = null;
								if (Config.bValidateXml) {
									XmlValidatingReader valReader = new XmlValidatingReader(textReader);
									valReader.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(validationHandler);
									valReader.Schemas.Add(null, Config.XmlSchema);
									valReader.XmlResolver = null;
									inDoc.Load(valReader);
								} else inDoc.Load(textReader);
							
								// XmlErrorCount is raised by validationHandler while Load runs.
								// Validation errors are collected there instead of thrown, so they
								// are turned into one AnnotException here.
								if (XmlErrorCount > 0) throw new AnnotException(Errors.Values.XMLDataError, "XML parsing errors: " + XmlErrorMessage);
							} catch {
								throw;
							}
							finally {
								// The stores are disposed on both success and failure, so a retry
								// never reuses a store from a failed attempt.
								inDoc = null;
								if (stringReader != null) stringReader.Close();
								stringReader = null;
								if (databaseStore != null) databaseStore.Dispose();
								databaseStore = null;
								if (fileStore != null) fileStore.Dispose();
								fileStore = null;
							}

							// The stored text is returned unchanged. The parsed document only
							// proves that the text loads and, if enabled, validates.
							retType = "text/xml";
							retValue = sAnnotData;

						} else if (verb == "POST") {

							FileStore			fileStore = null;
							DatabaseStore		databaseStore = null;
						
							XmlDocument			inDoc = new XmlDocument();
							XmlDocument			exDoc = null;
							inDoc.PreserveWhitespace = true;

							Request.InputStream.Position = 0;	// a retry reads the posted document again
							XmlTextReader textReader = new XmlTextReader(Request.InputStream);
							textReader.XmlResolver = null;
							try {
								if (Config.bValidateXml) {
									// If the schema is present then use it, otherwise
									// just read the XML in.
									Trace.Write("Reading POST input into validating reader");
									XmlValidatingReader valReader = new XmlValidatingReader(textReader);
									valReader.Schemas.Add(null, Config.XmlSchema);
									valReader.XmlResolver = null;
									valReader.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(validationHandler);
									inDoc.Load(valReader);
									if (XmlErrorCount > 0) throw new AnnotException(Errors.Values.XMLDataError, "XML parsing errors: " + XmlErrorMessage);
								} else {
									Trace.Write("Reading POST input into non-validating reader");
									inDoc.Load(textReader);
								}
							
								// Read the existing annotations
							
								bool annotationsExisted = false;
								if (Config.bUseDatabase) {
									Trace.Write("Reading existing annotation data using database.");
									databaseStore = new DatabaseStore(Trace, sFile, nPage, httpAppState);
									databaseStore.OpenEdit = true;
									sAnnotData = databaseStore.GetAnnotData();
									annotationsExisted = databaseStore.AnnotationsExisted;
								} else {
									Trace.Write("Reading existing annotation data using file store.");
									fileStore = new FileStore(Trace, sFile, nPage);
									fileStore.OpenEdit = true;
									sAnnotData = fileStore.GetAnnotData();
									annotationsExisted = fileStore.AnnotationsExisted;
								}

								// Load the saved annotation data into the existing document
					
								exDoc = new XmlDocument();
								exDoc.XmlResolver = null;
								exDoc.PreserveWhitespace = true;

								// If no record existed, the store returns a template. Every "-1"
								// in that text is replaced, so for page 3 each "-1" becomes "3".
								if (!annotationsExisted) {
									Trace.Write("   Annotation data did not exist, modifying empty record page number");
									sAnnotData = sAnnotData.Replace("-1", nPage.ToString());
								}

								Trace.Write("    Loading data retrieved from store into XML document:");
								Trace.Write(sAnnotData);

								exDoc.LoadXml(sAnnotData);
								// MergeDocuments rewrites inDoc in place, and inDoc, not exDoc, is
								// what gets saved.
								MergeDocuments(inDoc, exDoc);

								// Save the updated annotations, if they were changed.
								if (bAnnotationsChanged) {
									if (Config.bUseDatabase) {
										Trace.Write("   Saving annotation data to database store");
										// This store is not null, because the same
										// Config.bUseDatabase test created it above.
										databaseStore.SaveAnnotData(inDoc.OuterXml);
									} else {
										Trace.Write("   Saving annotation data to file store");
										fileStore.SaveAnnotData(inDoc.OuterXml);
									}
								}
							} catch {
								throw;
							} finally {
								inDoc = null;
								exDoc = null;
								textReader = null;
								if (databaseStore != null) databaseStore.Dispose();
								databaseStore = null;
								if (fileStore != null) fileStore.Dispose();
								fileStore = null;
							}

							AnnotHtmlResponse response = new AnnotHtmlResponse();
							response.BeginResponse();
							response.EndResponse();
							retType = "text/html";
							retValue = response.Value;

						} else {

							// Only an upper-cased GET or POST is handled. Any other verb is
							// reported as error 500.
							throw new AnnotException(500, "The invocation of Prizm Annotation Server did not specify a GET or POST operation");
						}
					} catch (AnnotException x) {
						if (x.Number == (int)Errors.Values.SharingError) {
							System.Threading.Thread.Sleep(Config.ShareRetryWaitTime);
							// The sleep happens before the limit test, so the final failure also
							// waits. With a limit of 3 there are up to 4 attempts.
							if (retryCount++ < Config.ShareRetryLimit) doRetry = true; else throw;
						} else
							throw;
					}
					
				} while (doRetry);
			}
			catch( AnnotException x)
			{
				iErrNumber = x.Number;
				sErrDesc = x.Message;
			}
			catch( Exception x)
			{
				// Any exception that is not an AnnotException is reported with number -1.
				iErrNumber = -1;
				sErrDesc = x.Message;
			}
			if(iErrNumber != 0)
			{
				tmpStr = String.Format("ErrorNumber: {0}  Description:  {1}", iErrNumber.ToString(), sErrDesc);
				
				if (Trace.IsEnabled) Trace.Warn(Config.AppName, tmpStr);

				AnnotHtmlResponse response = new AnnotHtmlResponse();
				this.retType = "text/html";
				response.BeginResponse();
				// The message may hold text from the request or from XML errors, so it is encoded
				// before it goes into the HTML.
				response.AddResponseContent("<pre>" + HttpUtility.HtmlEncode(tmpStr) + "</pre>");
				response.EndResponse();
				retValue = response.Value;
			}
		}
		/// <summary>
		/// Retrieve the HTTP response, either as text or in html format.
		/// </summary>
		public string Value
		{
			get{ 
				return retValue; 
			}
		}
		/// <summary>
		/// The type of response. This is the content type that is sent
		/// to the client with the HTTP response, for example html, text, an 
		/// image, etc.
		/// </summary>
		public string RespType
		{
			get{ 
				return retType; 
			}
		}
		
		/// <summary>
		/// Merge the deletions, replacements and additions from two annotation
		/// documents into one document. The inDoc document is modified to contain
		/// the merged data, essentially it is the comparison and modification of 
		/// two documents on the server. This merging could be done in the client if needed.
		/// </summary>
		private void MergeDocuments(XmlDocument inDoc, XmlDocument exDoc)
		{
			string added, deleted, modified, tmpStr;

			//find the nX main tag in the incoming doc
			XmlNode iMainNode = FindNodeByName(inDoc, "NotateXpressAnnotations");
			if (iMainNode == null) throw new AnnotException(Errors.Values.XMLDataError, "Could not find the NotateXpressAnnotations tag in the posted document");
		
			//find the page tag in the incoming doc
			XmlNode iPageNode = FindNodeByName(iMainNode, "Page");
			if (iPageNode == null) throw new AnnotException(Errors.Values.XMLDataError, "Could not find the Page tag in the posted document");
		
			//find the layer tag in the incoming doc
			XmlNode iLayerNode = FindNodeByName(iPageNode, "Layer");
		
			//find the nX main tag in the saved doc
			XmlNode eMainNode = FindNodeByName(exDoc, "NotateXpressAnnotations");
			if (eMainNode == null) throw new AnnotException(Errors.Values.XMLDataError, "Could not find the NotateXpressAnnotations tag in the existing document");
		
			//find the page tag in the saved doc
			XmlNode ePageNode = FindNodeByName(eMainNode, "Page");
			if (ePageNode == null) throw new AnnotException(Errors.Values.XMLDataError, "Could not find the Page tag in the existing document");
		
			//find the layer tag in the saved doc
			XmlNode eLayerNode = FindNodeByName(ePageNode, "Layer");

			//check for revert flag	which means there were local changes that were not saved
			//on the client but need to be written back to the server - return the existing
			//document without modifications.
			try {
				// GetNamedItem returns null for an absent attribute, so .Value throws and the
				// empty catch treats that as "no revert". An unparsable value is also swallowed,
				// after the attribute has already been removed.
				tmpStr = iPageNode.Attributes.GetNamedItem("AnnotationsReverted").Value;
				if (tmpStr != null) {
					iPageNode.Attributes.Remove((XmlAttribute)iPageNode.Attributes.GetNamedItem("AnnotationsReverted")); 

					bool revertAnnotations = Boolean.Parse(tmpStr);
					// On revert the posted document is kept whole and saved without merging any
					// stored annotations.
					if (revertAnnotations) {
						bAnnotationsChanged = true;
						return;
					}
				}
			} catch {
			}
		
			//get the additions, if no additions then there is a "null" there
			try {
				// Any of these attributes marks the page as changed, even if its value is empty.
				// An absent attribute throws and leaves the list null.
				added = iPageNode.Attributes.GetNamedItem("AnnotationsAdded").Value;
				iPageNode.Attributes.Remove((XmlAttribute)iPageNode.Attributes.GetNamedItem("AnnotationsAdded")); 
				bAnnotationsChanged = true;
			} catch {
				added = null;
			}
		
			//get the deletions
			try {
				deleted =	iPageNode.Attributes.GetNamedItem("AnnotationsDeleted").Value;
				iPageNode.Attributes.Remove((XmlAttribute)iPageNode.Attributes.GetNamedItem("AnnotationsDeleted"));
				bAnnotationsChanged = true;
			} catch {
				deleted = null;
			}

			//get the modifications
			try {
				modified =	iPageNode.Attributes.GetNamedItem("AnnotationsModified").Value;
				iPageNode.Attributes.Remove((XmlAttribute)iPageNode.Attributes.GetNamedItem("AnnotationsModified"));
				bAnnotationsChanged = true;
			} catch {
				modified = null;
			}
		
			// A post with none of the three attributes, including one with only a false revert
			// flag, is rejected.
			if(deleted == null && modified == null && added == null)
			throw new AnnotException(Errors.Values.XMLDataError, "No changes found in the incoming XML.");

			//remove the deleted nodes from the document
			if ((deleted != null) && (iLayerNode != null)) 
			{
				// GUIDs are separated by ';' and trimmed before matching. Unknown GUIDs are
				// ignored.
				string[] deletedAnnots = deleted.Split(';');
				for (int i=0; i < deletedAnnots.Length; i++)
				{
					XmlNode annot = FindNodeByGuid(iLayerNode, deletedAnnots[i].Trim());
					if (annot != null) {
						if (!ReferenceEquals(iLayerNode.RemoveChild(annot),annot)) 
							throw new AnnotException(Errors.Values.InternalError, "Failed to delete annotation with GUID " + deletedAnnots[i]);
						annot = null;
						bAnnotationsChanged = true;
					}
				}
			}
		
			//merge the two lists together, without duplicates
			if ((eLayerNode != null) && (iLayerNode != null))
			{
				string[] excludedStrings;
				string mergedString;
				// Every GUID the client touched is excluded from copying back. For example, added
				// "a;b", modified "b; c" gives "a; b; c".
				mergedString = this.MergeLists(added, modified);
				mergedString = this.MergeLists(mergedString, deleted);
				excludedStrings = mergedString.Split(';');
			
				XmlNode annotation;
				XmlNode iAnnotationNode;
			
				annotation = eLayerNode.FirstChild;
				// This loop copies each stored annotation the client did not touch into the posted
				// layer. The stored layer itself is never modified, so NextSibling stays valid.
				while (annotation != null)
				{		
					// look for a GUID attribute in the annotation
					if (annotation.Attributes != null)
					{
						XmlAttribute guidAttribute = annotation.Attributes["GUID"];
						if (guidAttribute != null)
						{
							string guid = guidAttribute.Value.Trim();
							if (guid != null)
							{
								if (!FindInStringArray(excludedStrings, guid))
								{
									// ImportNode makes a deep copy owned by inDoc. A node from
									// exDoc cannot be inserted into inDoc directly.
									iAnnotationNode = inDoc.ImportNode(annotation, true);
									XmlNode iMatchingNode = FindNodeByGuid(iLayerNode, guid);
									if (iMatchingNode != null)
									{
										// The node is inserted before the old one is removed, so
										// the stored version takes the same position.
										iLayerNode.InsertAfter(iAnnotationNode,iMatchingNode);
										iLayerNode.RemoveChild(iMatchingNode);
									}
									else 
									{
										// Unmatched stored annotations are prepended, so their
										// order is reversed. Stored X then Y ends up as Y, X,
										// followed by the posted ones.
										iLayerNode.InsertBefore(iAnnotationNode,iLayerNode.FirstChild);
									}
								}

							}
						}
					}
					annotation = annotation.NextSibling;
				} 
			}
		}

		/// <summary>
		/// Merge two semicolon delimited lists. This is used to combine
		/// deletions and modifications with additions, creating one 
		/// list.
		/// </summary>
		private string MergeLists(string list1, string list2)
		{
			string returnStr = null;
			// An empty or null side returns the other side unchanged, which may be null.
			if ((list1 == null) || (list1.Length == 0)) return list2;
			if ((list2 == null) || (list2.Length == 0)) return list1;
			string[] lst2 = list2.Split(';');
			string[] lst1 = list1.Split(';');
			for (int i=0; i < lst2.Length; i++) 
			{
				bool found = false;
				for (int j = 0; j < lst1.Length; j++) 
				{
					if (lst2[i].Trim() == lst1[j].Trim()) 
					{
						found = true;
						break;
					}
				}
				if (!found) 
				{
					string[] tmpArray = new string[lst1.Length+1];
					for (int k = 0; k < lst1.Length; k++)
					{
						tmpArray[k] = lst1[k];
					}
					tmpArray[lst1.Length] = lst2[i];
					lst1 = tmpArray;
				}
			}
			for (int i = 0; i < lst1.Length; i++)
			{
				// The first entry is kept as is and later ones are trimmed and joined with "; ".
				if (i == 0) returnStr = lst1[0];
				else returnStr = returnStr + "; " + lst1[i].Trim();
			}
			return returnStr;
		}

		/// <summary>
		/// Find an item in a string array. This is used
		/// in merging to determine which annotations were
		/// added recently.
		/// </summary>
		private bool FindInStringArray(string[] list, string itemToFind) 
		{
			bool returnVal = false;
			if (list != null) {
				for (int i = 0; i < list.GetLength(0); i++) {
					// itemToFind is expected to be trimmed already. Only the list entries are
					// trimmed here.
					if (itemToFind.CompareTo(list[i].Trim()) == 0) {
						returnVal = true;
						break;
					}
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Search the children of a node for a node by name.
		/// </summary>
		private XmlNode FindNodeByName(XmlNode parent, string name) 
		{
			// Only direct children are searched, and the first match by exact name wins.
			XmlNode retNode = null;
			XmlNode child = parent.FirstChild;
			while (child != null)
			{
				if (child.Name == name) 
				{
					retNode = child;
					break;
				}
				child = child.NextSibling;
			}
			return retNode;
		}

		/// <summary>
		/// This returns the first direct child whose trimmed GUID attribute equals Guid exactly, or
		/// null. The comparison is case-sensitive.
		/// </summary>
		private XmlNode FindNodeByGuid(XmlNode parent, string Guid) 
		{
			XmlNode retNode = null;
			XmlAttribute guid;
			XmlNode child = parent.FirstChild;
			while (child != null)
			{
				if (child.Attributes != null) 
				{
					guid = child.Attributes["GUID"];
					if (guid != null) 
					{
						if (Guid ==	guid.Value.Trim()) 
						{
							retNode = child;
							break;
						}
					}
				}
				child = child.NextSibling;
			}
			return retNode;
		}

		void validationHandler(object sender, System.Xml.Schema.ValidationEventArgs e) 
		{
			// Errors accumulate over the whole request and are checked after Load. Warnings are
			// ignored.
			switch (e.Severity) 
			{
				case System.Xml.Schema.XmlSeverityType.Error:
					XmlErrorMessage += (e.Message + "\r\n");
					XmlErrorCount++;
					break;
				case System.Xml.Schema.XmlSeverityType.Warning:
					break;
			}
		}
		private void LoadXmlSchema() 
		{
			XmlTextReader textReader = new XmlTextReader(Config.XmlSchema);
			XmlDocument schemaDoc = new XmlDocument();
			schemaDoc.Load(textReader);
			schemaXml = schemaDoc.OuterXml;
		}
	}
}
