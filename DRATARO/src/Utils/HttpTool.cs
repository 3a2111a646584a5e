/*
 * Sends form-encoded POST requests and downloads files with HttpWebRequest, reporting results
 * through a Response callback. While Post runs, its request sits in a static list so DestroyReq
 * can abort it from elsewhere. Downloads are not added to that list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace DRATARO.Utils {
    public class HttpTool {
        private static List<HttpWebRequest> requests = new List<HttpWebRequest>();

        /// <summary>
        /// The web service address for a URL that the code names: the scheme and host are
        /// replaced by the ServiceBaseAddress setting of the app's own VelraZo.exe.config when it
        /// is set, so "https://updates.example/api/x" becomes "http://127.0.0.1:8080/api/x".
        /// </summary>
        public static string Service(string url) {
            var settings = ConfigurationManager.OpenExeConfiguration(typeof(HttpTool).Assembly.Location).AppSettings.Settings;
            string baseAddress = settings["ServiceBaseAddress"] == null ? "" : settings["ServiceBaseAddress"].Value;
            if (baseAddress.Length == 0) return url;
            Uri named = new Uri(url);
            return baseAddress.TrimEnd('/') + named.PathAndQuery;
        }

        public static Boolean Post(string url, Dictionary<string, object> dic, Response response) {
            HttpWebRequest wReq = null;
            try {
                string result = string.Empty;
                wReq = (HttpWebRequest)HttpWebRequest.Create(url);
                wReq.Method = "POST";
                wReq.ContentType = "application/x-www-form-urlencoded";
                StringBuilder buffer = new StringBuilder();
                int i = 0;
                foreach (KeyValuePair<string, object> pair in dic) {
                    if (i > 0) {
                        buffer.Append("&");
                    }
                    // Keys and values are URL-encoded; {a:1, b:"x y"} gives "a=1&b=x+y".
                    buffer.AppendFormat("{0}={1}", WebUtility.UrlEncode(pair.Key), WebUtility.UrlEncode(Convert.ToString(pair.Value)));
                    i++;
                }
                byte[] postData = Encoding.UTF8.GetBytes(buffer.ToString());
                wReq.ContentLength = postData.Length;
                // The request is listed before its stream opens, so DestroyReq can abort it while
                // it is sending or waiting for the reply.
                lock (requests) requests.Add(wReq);
                using (Stream reqStream = wReq.GetRequestStream()) {
                    reqStream.Write(postData, 0, postData.Length);
                    reqStream.Close();
                }
                using (StreamReader sr = new StreamReader(((HttpWebResponse)wReq.GetResponse()).GetResponseStream(), Encoding.UTF8)) {
                    result = sr.ReadToEnd();
                }
                lock (requests) requests.Remove(wReq);

                // The callback receives the whole response body. On failure it is not called, and
                // false is returned instead.
                response(result);
                return true;
            } catch (Exception e) {
                Console.WriteLine("http err:" + e.Message);
                lock (requests) requests.Remove(wReq);
                return false;
            }
        }

        public static void HttpDownloadFile(string url, string path, Response callback) {
            Stream responseStream = null;
            Stream stream = null;
            try {
                // 设置参数
                HttpWebRequest request = HttpWebRequest.Create(url) as HttpWebRequest;
                //发送请求并获取相应回应数据
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                //直到request.GetResponse()程序才开始向目标网页发送请求
                responseStream = response.GetResponseStream();
                //创建本地文件写入流
                stream = new FileStream(path, FileMode.Create);
                long contentLength = response.ContentLength;
                int currentLength = 0;
                byte[] bArr = new byte[1024];
                int size = responseStream.Read(bArr, 0, bArr.Length);
                // Copies in 1 KB chunks until Read returns 0 at the end of the stream.
                while (size > 0) {
                    stream.Write(bArr, 0, size);
                    size = responseStream.Read(bArr, 0, bArr.Length);
                    currentLength += size;
                }
                stream.Close();
                responseStream.Close();
                // The callback gets a status word, not data. Any exception, including one from
                // creating the file at path, reports "failed".
                callback("success");
            } catch (Exception e) {
                // Both streams are closed on this path too, so the file and the connection are
                // released.
                stream?.Close();
                responseStream?.Close();
                callback("failed");
            }

        }

        public static void DestroyReq() {
            // Each abort has its own try, so one failure does not stop the rest; the list itself
            // is not cleared.
            lock (requests) {
                foreach (var url in requests) {
                    try {
                        url.Abort();
                    } catch { }
                }
            }
        }
    }
}
