/*
 * Imports a zip package into a Leapwork controller through its v4 REST API. Both public methods
 * first get the target folder's id by trying to create the folder with a PUT. On 409 Conflict they
 * list the folder hierarchy and match by title instead. Import then posts the zip as multipart
 * form data to the import route, with that folder id in the path. Every request sends the API key
 * in an AccessKey header and goes through Send, which logs transport failures and rethrows. Status
 * codes other than the expected ones become exceptions.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Services;
using static RSATMigrationFusion.NLogger;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RSATMigrationFusion.Generators
{
    public static class Importer
    {
        /// <summary>
        /// Runs only the folder step, with no upload. A missing folder is still created as a side
        /// effect, and any failure to resolve it surfaces as an exception.
        /// </summary>
        public static void ValidateDestination(string apiKey, string controllerUrl, string teamId, string targetFolder, int timeoutSeconds = MigrationRequest.DefaultControllerTimeoutSeconds, Action<string>? log = null)
        {
            using var client = CreateClient(controllerUrl, timeoutSeconds);
            ResolveOrCreateFolder(client, apiKey, teamId, targetFolder, log);
        }

        /// <summary>
        /// Each call builds and disposes its own HttpClient, so nothing is kept between imports.
        /// </summary>
        public static void Import(string zipFile, string apiKey, string controllerUrl, string teamId, string targetFolder, int timeoutSeconds = MigrationRequest.DefaultControllerTimeoutSeconds, Action<string>? log = null)
        {
            using var client = CreateClient(controllerUrl, timeoutSeconds);
            Logger.Info("Importing '{0}' into Leapwork controller '{1}'.", zipFile, controllerUrl);
            log?.Invoke($"Leapwork import start: controller='{controllerUrl}', teamId='{teamId}', targetFolder='{targetFolder}', zip='{zipFile}', timeoutSeconds='{timeoutSeconds}'.");
            // The folder is resolved before the zip is opened. A missing zip file therefore throws
            // only after the folder may already have been created.
            var folderId = ResolveOrCreateFolder(client, apiKey, teamId, targetFolder, log);

            var mode = 30;
            // mode is passed unchanged as the second route segment after the team id.
            var apiFragment = $"/api/v4/import/{teamId}/{mode}/{folderId}";

            using var request = new HttpRequestMessage(HttpMethod.Post, apiFragment);
            var fileName = Path.GetFileName(zipFile);
            using var multipartContent = new MultipartFormDataContent();
            // FileShare.Read lets other readers open the zip while it streams. The stream is
            // disposed with the request at the end of the method.
            using var fileStream = File.Open(zipFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-zip-compressed");
            // The server receives the part under the form field name "file", with the zip's own
            // file name.
            multipartContent.Add(fileContent, "file", fileName);

            request.Content = multipartContent;
            request.Headers.Add("AccessKey", apiKey);
            request.Headers.Add("Accept", "application/json");

            log?.Invoke($"Leapwork import request: POST {ResolveRequestUri(client, request)}");
            using var response = Send(client, request, log, "import package");

            // 403 gets a scope-specific message without the body. Any status other than 200,
            // including other 2xx codes, is treated as a failure, and the response body goes into
            // the exception.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new Exception("Could not access Leapwork API. Please ensure that API key has Import/Export scope.");
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                var responseContent = ReadResponseContent(response);
                log?.Invoke($"Leapwork import failed response: {(int)response.StatusCode} {response.StatusCode}");
                log?.Invoke($"Leapwork import failed body: {responseContent}");
                throw new Exception("Could not perform import in Leapwork: " + responseContent);
            }

            log?.Invoke($"Leapwork import response: {(int)response.StatusCode} {response.StatusCode}");
            Logger.Info("Import successful.");
        }

        /// <summary>
        /// The timeout has a floor of 30 seconds: 10 becomes 30, 120 stays 120. Request fragments
        /// start with "/", so they resolve from the host root of controllerUrl and replace any path
        /// it carries.
        /// </summary>
        private static HttpClient CreateClient(string controllerUrl, int timeoutSeconds)
        {
            return new HttpClient
            {
                BaseAddress = new Uri(controllerUrl),
                Timeout = TimeSpan.FromSeconds(Math.Max(30, timeoutSeconds))
            };
        }

        private static string ResolveOrCreateFolder(HttpClient client, string apiKey, string teamId, string targetFolder, Action<string>? log)
        {
            // Escaping keeps spaces, '&' or '/' in the name inside the single folder query value.
            string targetFolderEncoded = Uri.EscapeDataString(targetFolder);
            string apiFragment = $"/api/v4/hierarchy/create/folder/{teamId}/Folder?folder={targetFolderEncoded}";

            using var request = new HttpRequestMessage(HttpMethod.Put, apiFragment);
            request.Headers.Add("AccessKey", apiKey);
            request.Headers.Add("Accept", "application/json");

            log?.Invoke($"Leapwork destination validation request: PUT {ResolveRequestUri(client, request)}");
            using var response = Send(client, request, log, "create target folder");

            var responseContent = ReadResponseContent(response);
            log?.Invoke($"Leapwork destination validation response: {(int)response.StatusCode} {response.StatusCode}");
            log?.Invoke($"Leapwork destination validation body: {responseContent}");

            // Stays empty unless the 200 or 409 branch sets it; every other path throws.
            string? folderId = "";

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new Exception("Could not access Leapwork API. Please check API key.");
            }
            else if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new Exception("Could not access Leapwork API. Please ensure that API key has Import/Export and Flow Hierarchy scopes. If using Trial or Enterprise editions, also ensure that the API key has access to the team specified.");
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // folder already exists - list hierarchy and filter according to title to find folder Id
                var lookupFragment = $"/api/v4/hierarchy/Folder";

                using var lookupRequest = new HttpRequestMessage(HttpMethod.Get, lookupFragment);
                lookupRequest.Headers.Add("AccessKey", apiKey);
                lookupRequest.Headers.Add("Accept", "application/json");

                log?.Invoke($"Leapwork folder lookup request: GET {ResolveRequestUri(client, lookupRequest)}");
                // This lookup runs only after the create call returned 409, and it reuses the same
                // client and key.
                using var lookupResponse = Send(client, lookupRequest, log, "lookup target folder");
                var lookupContent = ReadResponseContent(lookupResponse);
                log?.Invoke($"Leapwork folder lookup response: {(int)lookupResponse.StatusCode} {lookupResponse.StatusCode}");
                log?.Invoke($"Leapwork folder lookup body: {lookupContent}");
                if (lookupResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(
                        $"Could not resolve target folder '{targetFolder}'. " +
                        $"Folder lookup failed with {(int)lookupResponse.StatusCode} {lookupResponse.StatusCode}. " +
                        $"Response: {lookupContent}");
                }

                var responses = JsonConvert.DeserializeObject<dynamic>(lookupContent);
                // Each entry whose Title equals the target name overwrites folderId. When several
                // folders share the title, the last one in the list wins.
                foreach (var r in responses)
                {
                    if (r.Title == targetFolder)
                    {
                        folderId = ((string)r.Id);
                    }
                }

                // No matching title after a 409 means the id can't be found, so this throws rather
                // than returning an empty id.
                if (string.IsNullOrWhiteSpace(folderId))
                {
                    throw new Exception($"Target folder '{targetFolder}' already exists but could not be resolved from the Leapwork hierarchy lookup. Verify the Team ID and that the API key has access to the target team.");
                }
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                // On a fresh create the new id comes from the HierarchyItemId property of the
                // response body.
                folderId = ((string)JsonConvert.DeserializeObject<dynamic>(responseContent)!.HierarchyItemId);
            }
            else
            {
                throw new Exception(
                    $"Could not create target folder '{targetFolder}'. " +
                    $"Leapwork returned {(int)response.StatusCode} {response.StatusCode}. " +
                    $"Response: {responseContent}");
            }

            return folderId;
        }

        /// <summary>
        /// Blocks on the synchronous HttpClient.Send. A timeout or connection error reaches the
        /// catch, so the log records which operation and URL failed. The exception is then rethrown
        /// with `throw;`, keeping its stack trace. HTTP error statuses are not exceptions here;
        /// callers check them.
        /// </summary>
        private static HttpResponseMessage Send(HttpClient client, HttpRequestMessage request, Action<string>? log, string operation)
        {
            try
            {
                return client.Send(request);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Leapwork {operation} request failed before a valid HTTP response was received.");
                log?.Invoke($"Request URL: {ResolveRequestUri(client, request)}");
                log?.Invoke($"Failure: {ex.GetType().Name}: {ex.Message}");
                if (ex.InnerException != null)
                {
                    log?.Invoke($"Inner failure: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }

                throw;
            }
        }

        /// <summary>
        /// Used only for log text. A relative request URI is combined with the client's
        /// BaseAddress, and a null URI falls back to the base root.
        /// </summary>
        private static string ResolveRequestUri(HttpClient client, HttpRequestMessage request)
        {
            if (request.RequestUri?.IsAbsoluteUri == true)
            {
                return request.RequestUri.ToString();
            }

            return new Uri(client.BaseAddress!, request.RequestUri ?? new Uri("/", UriKind.Relative)).ToString();
        }

        /// <summary>
        /// Blocks until the body is read. A read failure becomes placeholder text instead of an
        /// exception, so callers can still log and build their error messages.
        /// </summary>
        private static string ReadResponseContent(HttpResponseMessage response)
        {
            try
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return $"<response body could not be read: {ex.GetType().Name}: {ex.Message}>";
            }
        }
    }
}
