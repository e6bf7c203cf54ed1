/*
 * Posts one element's properties as JSON to a matching service and turns the reply into a
 * RevitMatchResponse. Each client owns an HttpClient with a 30-second timeout and reads its base
 * URL once, when it is built. Error statuses, timeouts and connection failures come back as an
 * empty match list under the element's name instead of an exception.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitUniClassWizard
{
    public class UniClassApiClient
    {
        private readonly HttpClient _httpClient;
        // UNICLASS_MATCHING_URL, read when the client is made, points it at another service.
        private readonly string _apiBaseUrl = Environment.GetEnvironmentVariable("UNICLASS_MATCHING_URL") ?? "https://matching-service.example/api";
        
        // Toggle to enable/disable batch processing
        public bool BatchingEnabled { get; set; } = false; // Default to false for safety
        
        public UniClassApiClient()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }
        
        // Process one element at a time
        public RevitMatchResponse GetMatchesForSingleElement(Dictionary<string, string> elementData)
        {
            // Setting BatchingEnabled to true makes this call throw before any request is sent.
            if (BatchingEnabled)
            {
                throw new InvalidOperationException("Batch processing is disabled for safety reasons");
            }
            
            try
            {
                LogWindow.Instance.Log($"Sending request to API for element: {elementData["name"]}", LogLevel.Info);
                
                var content = new StringContent(JsonConvert.SerializeObject(elementData), Encoding.UTF8, "application/json");
                // Blocking on .Result makes the caller wait up to the 30-second timeout, and a
                // timeout or network failure ends up in the catch below.
                var response = _httpClient.PostAsync($"{_apiBaseUrl}/match", content).Result;
                
                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = response.Content.ReadAsStringAsync().Result;
                    var result = JsonConvert.DeserializeObject<RevitMatchResponse>(jsonResponse);
                    LogWindow.Instance.Log($"Successfully received match data from API", LogLevel.Info);
                    return result;
                }
                else
                {
                    // The error body is read only so that it can be written to the log.
                    string errorContent = response.Content.ReadAsStringAsync().Result;
                    LogWindow.Instance.Log($"API error: {response.StatusCode} - {errorContent}", LogLevel.Error);
                    return CreateEmptyResponse(elementData["name"]);
                }
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"API connection error: {ex.Message}", LogLevel.Error);
                return CreateEmptyResponse(elementData["name"]);
            }
        }
        
        /// <summary>
        /// Keeps the element name so callers can still tell which element found no matches, and
        /// gives an empty rather than null class list.
        /// </summary>
        private RevitMatchResponse CreateEmptyResponse(string familyName)
        {
            return new RevitMatchResponse
            {
                family_name = familyName,
                class_matches = new List<ClassMatchResult>()
            };
        }
    }
}
