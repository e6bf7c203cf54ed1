/*
 * Starts the classifier server once on a free loopback port, shares it between two test classes
 * through an xUnit collection fixture, and points the add-in at it through environment variables.
 * ClassifierTests call the command's private GetUniClassMatches on the door from FamilyDataTests,
 * and ApiClientTests go through UniClassApiClient. The server is disposed, stopping its listener,
 * after the last test in the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using ClassifierService;
using Xunit;

namespace RevitUniClassWizard.Tests
{
    /// <summary>Starts the classifier stand-in on a free localhost port for the tests that call it.</summary>
    public class ServiceFixture : IDisposable
    {
        private readonly ClassifierServer _server;

        public ServiceFixture()
        {
            BaseUrl = $"http://localhost:{FreePort()}/api";
            // HttpListener prefixes must end in a slash, while BaseUrl is kept without one for the
            // code under test.
            _server = new ClassifierServer(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once so the
            // caller can use that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the call with the environment variable set, and unsets it afterwards.</summary>
        public static T WithVariable<T>(string name, string value, Func<T> call)
        {
            Environment.SetEnvironmentVariable(name, value);
            try
            {
                return call();
            }
            finally
            {
                // Setting null removes the variable, so later tests do not inherit it.
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>These tests set environment variables, so they share one collection and never run in parallel.</summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    [Collection("service")]
    public class ClassifierTests
    {
        private readonly ServiceFixture _service;

        public ClassifierTests(ServiceFixture service) { _service = service; }

        private static RevitMatchResponse GetUniClassMatches(string baseUrl)
        {
            var familyData = FamilyDataTests.GetFamilyData(FamilyDataTests.Door());
            var method = typeof(UniClassWizardCommand).GetMethod("GetUniClassMatches", BindingFlags.NonPublic | BindingFlags.Instance);
            // The whole call, GetResult included, runs inside WithVariable, so the variable is
            // still set while the request is made; GetResult rethrows the task's exception
            // unwrapped, which lets UnservedPathFails match the exact Exception type.
            return ServiceFixture.WithVariable("UNICLASS_CLASSIFIER_URL", baseUrl, () =>
                ((Task<RevitMatchResponse>)method.Invoke(new UniClassWizardCommand(), new object[] { familyData })).GetAwaiter().GetResult());
        }

        [Fact]
        public void DoorGetsMatchesFromTheTable()
        {
            var response = GetUniClassMatches(_service.BaseUrl);

            Assert.Equal("Single Flush Door", response.family_name);
            var products = response.class_matches.Single(c => c.class_code == "Pr");
            // The title "Doorsets" reduces to the one word "doorset", so a request string
            // containing "doorset", such as the door's description, scores 1 of 1 words: 100, and
            // 100 / 100 gives confidence 1.0.
            Assert.Equal(1.0, products.class_confidence);
            Assert.Equal("Pr_30_59_24", products.matches[0]["code"]);
            Assert.Equal("Doorsets", products.matches[0]["title"]);
            Assert.Equal("Door systems", response.class_matches.Single(c => c.class_code == "Ss").matches[0]["title"]);
        }

        [Fact]
        public void UnservedPathFails()
        {
            // The server answers any path it does not serve with 404; the command is expected to
            // report that as an Exception naming NotFound.
            var error = Assert.Throws<Exception>(() => GetUniClassMatches(_service.BaseUrl + "/missing"));
            Assert.Equal("API request failed: NotFound", error.Message);
        }
    }

    [Collection("service")]
    public class ApiClientTests
    {
        private readonly ServiceFixture _service;

        public ApiClientTests(ServiceFixture service) { _service = service; }

        private static RevitMatchResponse GetMatches(string baseUrl, bool batching = false)
        {
            // Only the constructor runs inside WithVariable, so the client is expected to read the
            // URL when it is built.
            var client = ServiceFixture.WithVariable("UNICLASS_MATCHING_URL", baseUrl, () => new UniClassApiClient { BatchingEnabled = batching });
            return client.GetMatchesForSingleElement(new Dictionary<string, string> { ["name"] = "Supply Duct", ["system"] = "Ventilation" });
        }

        [Fact]
        public void ElementFieldsGetMatches()
        {
            var response = GetMatches(_service.BaseUrl);

            Assert.Equal("Supply Duct", response.family_name);
            Assert.Equal("Ducts", response.class_matches.Single(c => c.class_code == "Pr").matches[0]["title"]);
            Assert.Equal("EF_65_40", response.class_matches.Single(c => c.class_code == "EF").matches[0]["code"]);
        }

        [Fact]
        public void UnreachableServiceGivesEmptyResponse()
        {
            // Nothing listens on a freshly freed port, so the client is expected to return the
            // name with no matches instead of throwing.
            var response = GetMatches($"http://localhost:{ServiceFixture.FreePort()}/api");

            Assert.Equal("Supply Duct", response.family_name);
            Assert.Empty(response.class_matches);
        }

        [Fact]
        public void BatchingIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => GetMatches(_service.BaseUrl, batching: true));
        }
    }
}
