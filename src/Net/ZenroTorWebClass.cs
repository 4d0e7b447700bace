/*
 * Static HTTP helpers. Get is Post with a null body. Post picks a Content-Type from the
 * ContentType enum, sends an optional UTF-8 body and returns the response decoded as UTF-8.
 * UploadFile posts a file with WebClient. Failures never throw: Post and Get return null, and
 * UploadFile returns a fixed JSON string.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace LanriZo.Net
{
    public class ZenroTorWebClass
    {
        /// <summary>
        /// 内容格式
        /// </summary>
        public enum ContentType
        {
            /// <summary>
            /// Default has the implicit value 0, so the five members are 0 to 4.
            /// </summary>
            Default,
            Text = 1, Json = 2,
            XML = 3, HTML = 4
        }
        /// <summary>
        /// 以Get获取网页数据
        /// </summary>
        /// <param name="url"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static String Get(String url, ContentType contentType)
        {
            return Post(url, null, contentType);
        }
        public static String Post(String url, String strPostdata, ContentType contentType)
        {
            try
            {
                Encoding encoding = Encoding.UTF8; //根据网站的编码自定义
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                #region 头部信息的设置
                // This starting value matches Default, so a value outside the enum also sends a
                // form-urlencoded Content-Type.
                String ctstr = "application/x-www-form-urlencoded";
                switch (contentType)
                {
                    case ContentType.Default: ctstr = "application/x-www-form-urlencoded"; break;
                    case ContentType.Json: ctstr = "application/json"; break;
                    case ContentType.HTML: ctstr = "text/html"; break;
                    case ContentType.Text: ctstr = "text/plain"; break;
                    case ContentType.XML: ctstr = "text/xml"; break;
                }
                request.ContentType = ctstr;
                #endregion

                // A null body makes a GET. Any non-null body, even an empty one, makes a POST
                // whose Content-Length is the UTF-8 byte count; "a=1" gives 3.
                if (strPostdata != null)
                {
                    request.Method = "post";
                    byte[] postdatabyte = encoding.GetBytes(strPostdata);
                    request.ContentLength = postdatabyte.Length;
                    using (Stream rs = request.GetRequestStream())
                    {
                        rs.Write(postdatabyte, 0, postdatabyte.Length);
                    }
                }
                else
                {
                    request.Method = "get";
                }

                // The response is always decoded as UTF-8, whatever charset the server declares.
                // Error statuses make GetResponse throw, so they return null.
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), encoding))
                {
                    return sr.ReadToEnd();
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="address"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string UploadFile(string address,string file)
        {
            try
            {
                using (WebClient myWebClient = new WebClient())
                {
                    // WebClient.UploadFile sends the file as a multipart form POST and returns the
                    // raw response bytes, which are decoded here as UTF-8.
                    byte[] responseArray = myWebClient.UploadFile(address, "POST", file);
                    return System.Text.Encoding.UTF8.GetString(responseArray);
                }
            }
            catch { }

            // Any failure returns this JSON text with Value set to ERROR instead of null.
            return "{\"Value\":\"ERROR\"}";
        }
    }
}
