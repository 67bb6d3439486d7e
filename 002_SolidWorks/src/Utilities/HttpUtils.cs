/*
 * Uploads one file per call. PostMessage reads the file whole into a multipart part named "file"
 * and sends it with a fresh HttpClient to the given url, or to the constructor's url when that is
 * null. An error status or any exception becomes a logged empty result.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Utilities
{
    public class HttpUtils
    {
        private readonly string _url;

        public HttpUtils(string url)
        {
            _url = url;
        }

        /// <summary>
        /// Posts the file as multipart form data with the token in the Authorization header.
        /// Returns the response body, or "" when the request fails, so the caller can try again.
        /// </summary>
        public async Task<string> PostMessage(string url, string authToken, string filePath, bool isRetry)
        {
            try
            {
                // isRetry is only written to the log.
                Logger.Log($"PostMessage {url ?? _url} file {filePath} retry {isRetry}", LogLevel.Info);
                using (var client = new HttpClient())
                using (var content = new MultipartFormDataContent())
                {
                    if (!string.IsNullOrEmpty(authToken))
                    {
                        // Added without validation, so the token is sent exactly as given, with or
                        // without a scheme such as Bearer.
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", authToken);
                    }
                    content.Add(new ByteArrayContent(File.ReadAllBytes(filePath)), "file", Path.GetFileName(filePath));
                    HttpResponseMessage response = await client.PostAsync(url ?? _url, content);
                    // The body is read before the status check so that a failing response's text
                    // can be logged.
                    string body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log($"PostMessage failed {(int)response.StatusCode} {body}", LogLevel.Error);
                        return "";
                    }
                    return body;
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
                return "";
            }
        }
    }
}
