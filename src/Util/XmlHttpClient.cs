/*
 * Sends one HTTP GET or POST to a single fixed URL and parses the reply as XML. GetRequest and
 * PostRequest both go through _SendRequest. It writes an optional XML body, loads the response
 * into an XmlDocument, and turns the outcome into an HttpStatusCode: the server's code, a
 * WebExceptionStatus value cast to that type, or 10000 for any other caught exception. Each
 * instance keeps only the URL and a 20-second timeout.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;
using System.Security.Cryptography;

namespace Galvira.Util
{
	internal sealed class XmlHttpClient
	{
        private Uri m_aServiceUrl;
        private int m_nTimeout;

        static XmlHttpClient()
        {
            // ServicePointManager is process-wide, so turning off the Expect: 100-continue
            // handshake here affects every later request in the process. It is set before any
            // instance is created.
            ServicePointManager.Expect100Continue = false;
        }

		internal XmlHttpClient(Uri aServiceUrl)
		{
			m_aServiceUrl = aServiceUrl;
            // The same value is used for both Timeout and ReadWriteTimeout in _SendRequest.
            m_nTimeout = 20 * 1000; // 20 seconds
		}

		internal XmlHttpClient(string sServiceUrl)
		{
			m_aServiceUrl = new Uri(sServiceUrl);
            m_nTimeout = 20 * 1000; // 20 seconds
		}

		internal HttpStatusCode GetRequest(out XmlDocument aXmlGetData)
		{
			// GET passes no body, so _SendRequest never opens a request stream for it.
			return _SendRequest("GET", null, out aXmlGetData);
		}

		internal HttpStatusCode PostRequest(XmlDocument aXmlPostData, out XmlDocument aXmlGetData)
		{
			return _SendRequest("POST", aXmlPostData, out aXmlGetData);
		}

        private HttpStatusCode _SendRequest(string sMethod, XmlDocument aXmlPostData, out XmlDocument aXmlGetData)
        {
            HttpStatusCode aHttpStatusCode = 0;
            aXmlGetData = null;

            //  http://tools.ietf.org/html/rfc2616
            //	http://www.codeproject.com/useritems/Using_HTTP_POST_in_CSharp.asp
            //	http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfsystemnethttpwebrequestclassmethodstopic.asp

            // Create the WebRequest instance
            HttpWebRequest aHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(m_aServiceUrl);
            aHttpWebRequest.Method = sMethod;
            aHttpWebRequest.UserAgent = "Galvira XmlHttpClient";
            // Redirects are not followed, so a 3xx response comes back as its own status code and
            // its body is parsed like any other.
            aHttpWebRequest.AllowAutoRedirect = false;
            aHttpWebRequest.Pipelined = false;
            // With no keep-alive and no pipelining, each call opens and drops its own connection.
            aHttpWebRequest.KeepAlive = false;
            aHttpWebRequest.Timeout = m_nTimeout;
            aHttpWebRequest.ReadWriteTimeout = m_nTimeout;
            aHttpWebRequest.ProtocolVersion = HttpVersion.Version11;
            aHttpWebRequest.AllowWriteStreamBuffering = true;

            HttpWebResponse aHttpWebResponse = null;
            Stream aRequestStream = null;
            Stream aResponseStream = null;

            try
            {
                if (aXmlPostData != null)
                {
                    // Write http body
                    aRequestStream = aHttpWebRequest.GetRequestStream();
                    aXmlPostData.Save(aRequestStream);
                    aRequestStream.Flush();
                    aRequestStream.Close();
                }

                // Retrieve the response headers and content.
                aHttpWebResponse = (HttpWebResponse)aHttpWebRequest.GetResponse();

                aResponseStream = aHttpWebResponse.GetResponseStream();

                if (aResponseStream != null)
                {
                    aXmlGetData = new XmlDocument();
                    // A null XmlResolver stops Load from fetching external DTDs or entities that
                    // the response refers to.
                    aXmlGetData.XmlResolver = null;
                    // If the body is not well-formed XML, Load throws and the general catch
                    // reports 10000. By then aXmlGetData already refers to the new document.
                    aXmlGetData.Load(aResponseStream);
                    aResponseStream.Close();
                }

                aHttpStatusCode = aHttpWebResponse.StatusCode;
            }
            catch (WebException aWebExc)
            {
                // A protocol error means the server answered with an error status, and the real
                // code is read from the attached response.
                if (aWebExc.Status == WebExceptionStatus.ProtocolError)
                {
                    aHttpStatusCode = ((HttpWebResponse)(aWebExc.Response)).StatusCode;
                }
                else
                {
                    // Failures such as name lookup, connection or timeout have no HTTP response.
                    // Their WebExceptionStatus value is cast into HttpStatusCode, so the type
                    // alone does not tell them apart from real HTTP codes.
                    aHttpStatusCode = (HttpStatusCode)aWebExc.Status;
                }
            }
            catch (Exception)
            {
                // 10000 marks any exception that is not a WebException; it lies above every
                // three-digit HTTP status code.
                aHttpStatusCode = (HttpStatusCode)10000;
            }
            finally
            {
                // These repeated Close calls cover exits by exception that happen before the
                // inline Close calls run. Closing a stream that is already closed has no effect.
                if (aHttpWebResponse != null)
                    aHttpWebResponse.Close();

                if (aRequestStream != null)
                    aRequestStream.Close();

                if (aResponseStream != null)
                    aResponseStream.Close();
            }

            return aHttpStatusCode;
        }
    }
}
