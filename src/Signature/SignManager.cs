/*
 * Wraps the REST calls for a signing session: uploading documents, editing the process JSON,
 * starting the process, reading its URLs, and deleting resources afterwards. CaldelioClient calls
 * these in sequence, passing the caller's bearer token into each network method. Every call blocks
 * on its result, and HTTP failures surface as exceptions, except in DeleteMethod, which returns
 * the status code.
 */
using WelnoRia.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Windows;

namespace WelnoRia.Signature
{
    class SignManager
    {
        private Uri baseUrl;
        private Uri documentsUrl;
        private Uri processesUrl;
        private Uri redirectUrl;


        /// <summary>
        /// Rooted paths replace any path in baseUrl, so only its scheme, host and port are kept.
        /// For example, "{host}/trustedx-resources" yields
        /// "{host}/trustedx-resources/esignsp/v2/documents".
        /// </summary>
        internal SignManager(Uri baseUrl)
        {
            this.baseUrl = baseUrl;
            documentsUrl = new Uri(baseUrl, "/trustedx-resources/esignsp/v2/documents");
            processesUrl = new Uri(baseUrl, "/trustedx-resources/esignsp/v2/signer_processes");
            redirectUrl = new Uri(baseUrl, "/trustedx-authserver/oauth/authz/ended");
        }

        /// <summary>
        /// Sends one multipart POST per file, with an empty signers array and the document part
        /// typed by mimeType and named by FileName. IDs are returned in file order; an empty list
        /// makes no requests and returns an empty list.
        /// </summary>
        internal List<string> UploadFilesToSign(List<UploadFile> filesToSign, string mimeType, string accessToken)
        {
            List<string> iDs = new List<string>();
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            foreach (UploadFile file in filesToSign)
            {

                ByteArrayContent content = new ByteArrayContent(file.FileToSign);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                StringContent signers = new StringContent("[]", Encoding.UTF8, "application/json");
                var requestContent = new MultipartFormDataContent
                {
                    { signers, "\"signers\"" },
                    {
                        content, "\"document\"", file.FileName
                    }
                };

                // Blocks on the result; a failed status throws before the error body reaches
                // ObtenerId.
                var response = client.PostAsync(documentsUrl, requestContent);
                response.Result.EnsureSuccessStatusCode();

                iDs.Add(ObtenerId(response.Result.Content.ReadAsStringAsync().Result));
            }
            return iDs;
        }

        /// <summary>
        /// Replaces any existing "documents" value. Example: IDs "a" and "b" give
        /// [{"id":"a"},{"id":"b"}]. jsonInput must parse as a JSON object.
        /// </summary>
        internal string ActualizarDocumentos(List<string> idList, string jsonInput)
        {
            var documentsArray = new JArray();
            foreach(var id in idList)
            {
                JObject documentIdObject = new JObject
                {
                    ["id"] = id
                };
                documentsArray.Add(documentIdObject);
            }
            JObject json = JObject.Parse(jsonInput);
            json["documents"] = documentsArray;
            return json.ToString();
        }

        internal string ActualizarRedirectUri(string jsonInput)
        {
            JObject json = JObject.Parse(jsonInput);

            // The Uri is stored as a JSON string, so the process sends the browser back to the
            // path CaldelioClient watches for.
            json["finish_callback_url"] = redirectUrl;

            return json.ToString();
        }


        /// <summary>
        /// Only the first pending task's URL is taken as the page to open; each document adds its
        /// content and url at the same index of the two lists.
        /// </summary>
        internal InicioProcesoFirmaResponse ObtenerUrlsFirma(string jsonFirma)
        {
            InicioProcesoFirmaResponse response = new InicioProcesoFirmaResponse();
            JObject jFirma = JObject.Parse(jsonFirma);
            response.SignedId = jFirma["id"].ToString();
            response.UrlSignatureProcess = jFirma["self"].ToString();
            response.UrlUserRedirectAuthorization = jFirma.SelectToken("tasks.pending[0].url").ToString();
            response.DocumentsContent = new List<string>();
            response.DocumentsUrl = new List<string>();
            foreach (JToken t in jFirma["documents"])
            {
                response.DocumentsContent.Add(t["content"].ToString());
                response.DocumentsUrl.Add(t["url"].ToString());
            }
            return response;
        }

        internal string ObtenerId(string jsonRespuesta)
        {
            var json = JObject.Parse(jsonRespuesta);
            return json["id"].ToString();
        }


        internal string IniciarProcesoFirma(string jsonInput, string accessToken)
        {
            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            // UploadString sends a POST by default and returns the response body unparsed.
            return client.UploadString(processesUrl, jsonInput);
        }

        /// <summary>
        /// A new HttpClient per call; the returned status code is passed back without any check.
        /// </summary>
        internal HttpStatusCode DeleteMethod(string accessToken, string url)
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            return httpClient.DeleteAsync(url).Result.StatusCode;
        }
    }
}
