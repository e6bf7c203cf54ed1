/*
 * Classifies the single selected Revit element. It gathers the element's name, type, category,
 * description and writable parameter values, posts them as JSON to a classifier service, and shows
 * the reply in a modal results window. The HTTP call is asynchronous, so Execute blocks on it
 * through RunSync, which runs every continuation on the calling thread with a private
 * synchronization context until the work ends. Only family instances, MEP curves, walls, floors
 * and ceilings are supported. Progress and errors go to the shared log window.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using Autodesk.Revit.Attributes;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
using Parameter = Autodesk.Revit.DB.Parameter;
using Element = Autodesk.Revit.DB.Element;

namespace RevitUniClassWizard
{
    /// <summary>
    /// In manual mode Revit opens no transaction for the command, so any model change must open its
    /// own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UniClassWizardCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so one client serves every run of the command while the assembly stays loaded.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Fallback root used when the environment variable is unset. The request path is appended
        /// directly, so the root must have no trailing slash.
        /// </summary>
        private const string API_BASE_URL = "https://classifier-service.example/api";

        /// <summary>
        /// Selection counts of zero or more than one, or an id that resolves to no element, return
        /// Failed with the message set. Any exception from extraction, the request or the window
        /// also becomes a Failed result carrying its message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                var doc = uidoc.Document;
                var selectedIds = uidoc.Selection.GetElementIds();

                if (selectedIds.Count == 0)
                {
                    message = "Please select an element to classify.";
                    TaskDialog.Show("UniClass Wizard", "Please select an element to classify.");
                    return Result.Failed;
                }

                if (selectedIds.Count > 1)
                {
                    message = "Please select only one element at a time.";
                    TaskDialog.Show("UniClass Wizard", "Please select only one element at a time.");
                    return Result.Failed;
                }

                Element selectedElement = doc.GetElement(selectedIds.First());
                if (selectedElement == null)
                {
                    // Only the message is set here, while the selection checks above also show a
                    // dialog.
                    message = "Could not get selected element.";
                    return Result.Failed;
                }

                // Extract family data before async operation
                var familyData = GetFamilyData(selectedElement);
                // Set inside the lambda. RunSync returns only after the lambda finishes, and a
                // request failure reaches the catch below as an AggregateException wrapping the
                // original.
                RevitMatchResponse matches = null;

                // Create our synchronization context
                RunSync(async () => {
                    matches = await GetUniClassMatches(familyData);
                });

                var resultWindow = new MatchResultsWindow(matches, selectedElement);
                resultWindow.ShowDialog();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Blocks until the async delegate finishes without deadlocking on continuations that need
        /// this thread. The delegate is queued onto a fresh ExclusiveSynchronizationContext, which
        /// is installed as current, and BeginMessageLoop runs it and everything it posts. The
        /// previous context is restored even when the loop throws.
        /// </summary>
        private static void RunSync(Func<Task> task)
        {
            var oldContext = SynchronizationContext.Current;
            var synch = new ExclusiveSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(synch);
            // Posting instead of calling directly means the delegate starts inside the loop with
            // the new context current, so its awaits resume back here.
            synch.Post(async _ =>
            {
                try
                {
                    await task();
                }
                catch (Exception e)
                {
                    // Recorded so BeginMessageLoop throws it as soon as the current callback
                    // returns.
                    synch.InnerException = e;
                    throw;
                }
                finally
                {
                    // Runs on success and failure alike, queuing the item that sets done behind
                    // anything already posted.
                    synch.EndMessageLoop();
                }
            }, null);
            try
            {
                synch.BeginMessageLoop();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        /// <summary>
        /// Single-thread queue. Post may be called from any thread, while BeginMessageLoop runs
        /// items in FIFO order on the RunSync thread and sleeps on the event when the queue is
        /// empty.
        /// </summary>
        private class ExclusiveSynchronizationContext : SynchronizationContext
        {
            private bool done;
            public Exception InnerException { get; set; }
            /// <summary>
            /// Auto-reset, and a Set that arrives while the loop is busy stays signalled, so an
            /// item posted between the empty check and WaitOne is not missed.
            /// </summary>
            readonly AutoResetEvent workItemsWaiting = new AutoResetEvent(false);
            readonly Queue<Tuple<SendOrPostCallback, object>> items =
                new Queue<Tuple<SendOrPostCallback, object>>();

            public override void Send(SendOrPostCallback d, object state)
            {
                throw new NotSupportedException("We cannot send to our same thread");
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // Locked because awaited I/O can complete and post from thread-pool threads while
                // the loop dequeues.
                lock (items)
                {
                    items.Enqueue(Tuple.Create(d, state));
                }
                workItemsWaiting.Set();
            }

            public void EndMessageLoop()
            {
                Post(_ => done = true, null);
            }

            public void BeginMessageLoop()
            {
                while (!done)
                {
                    Tuple<SendOrPostCallback, object> task = null;
                    lock (items)
                    {
                        if (items.Count > 0)
                        {
                            task = items.Dequeue();
                        }
                    }
                    // The item runs after the lock is released, so other threads can keep posting
                    // while it executes.
                    if (task != null)
                    {
                        task.Item1(task.Item2);
                        if (InnerException != null) // After each task is complete, check if any exceptions were logged as faulted.  
                        {
                            throw new AggregateException("AsyncHelpers.Run method threw an exception.", InnerException);
                        }
                    }
                    else
                    {
                        workItemsWaiting.WaitOne();
                    }
                }
            }

            /// <summary>
            /// Returning this instance keeps every captured copy posting into the same queue.
            /// </summary>
            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        /// <summary>
        /// Takes the name from the instance's family and the type from its symbol. Parameters are
        /// included only when they have a value and are writable, so read-only ones are omitted.
        /// </summary>
        private RevitFamilyData ExtractFamilyData(FamilyInstance instance, Document doc)
        {
            var family = instance.Symbol.Family;
            
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (Parameter param in instance.Parameters)
            {
                if (param.HasValue && !param.IsReadOnly)
                {
                    string value = GetParameterValue(param);
                    parameters[param.Definition.Name] = value;
                }
            }

            // If neither the instance nor the symbol has Description, GetParameterValue receives
            // null and the description becomes an empty string.
            return new RevitFamilyData
            {
                family_name = family.Name,
                family_type = instance.Symbol.Name,
                category = instance.Category?.Name,
                // Description is normally a type parameter, so the symbol's value is used when the
                // instance has none.
                description = parameters.ContainsKey("Description") ? parameters["Description"] : GetParameterValue(instance.Symbol.LookupParameter("Description")),
                parameters = parameters
            };
        }

        /// <summary>
        /// Returns an empty string for null or unset parameters, for storage types other than
        /// double, string and integer, and for any exception raised while reading.
        /// </summary>
        private string GetParameterValue(Parameter param)
        {
            if (param == null || !param.HasValue) return "";
            
            try 
            {
                switch (param.StorageType)
                {
                    case StorageType.Double:
                        // Convert feet to mm for length measurements; other values keep Revit's display text
                        if (param.Definition.GetDataType() != SpecTypeId.Length) return param.AsValueString();
                        // Revit stores lengths in feet, so a value of 2.5 becomes 762mm, with F0
                        // rounding to whole millimetres.
                        double value = param.AsDouble() * 304.8;
                        return $"{value:F0}mm";
                    case StorageType.String:
                        return param.AsString();
                    case StorageType.Integer:
                        // Yes/no parameters are integer-stored, so they arrive as 0 or 1.
                        return param.AsInteger().ToString();
                    default:
                        return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Serializes the family data, posts it to the base URL plus /revit/revit-match, and
        /// deserializes the JSON reply, logging each stage. A non-success status is logged with its
        /// body and thrown. That exception, and any transport or parse error, is logged again here
        /// and rethrown to RunSync.
        /// </summary>
        private async Task<RevitMatchResponse> GetUniClassMatches(RevitFamilyData familyData)
        {
            // UNICLASS_CLASSIFIER_URL, read at each request, points the command at another service.
            var apiBaseUrl = Environment.GetEnvironmentVariable("UNICLASS_CLASSIFIER_URL") ?? API_BASE_URL;
            try
            {
                LogWindow.Instance.Log($"Preparing API request to {apiBaseUrl}", LogLevel.Info);

                var json = JsonConvert.SerializeObject(familyData);
                LogWindow.Instance.Log($"Request data: {json}", LogLevel.Info);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                LogWindow.Instance.Log("Sending request...", LogLevel.Info);

                // The continuation resumes through the context RunSync installed, so the rest of
                // the method runs on the Revit thread.
                var response = await client.PostAsync(apiBaseUrl + "/revit/revit-match", content);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    LogWindow.Instance.Log($"API Error: {response.StatusCode} - {errorContent}", LogLevel.Error);
                    throw new Exception($"API request failed: {response.StatusCode}");
                }

                LogWindow.Instance.Log("Processing API response...", LogLevel.Info);
                var responseContent = await response.Content.ReadAsStringAsync();
                LogWindow.Instance.Log($"Raw response: {responseContent}", LogLevel.Info);

                // A body of literal null yields null, which the log line counts as 0 and which is
                // returned as is.
                var matches = JsonConvert.DeserializeObject<RevitMatchResponse>(responseContent);
                LogWindow.Instance.Log($"Deserialized {matches?.class_matches?.Count ?? 0} matches", LogLevel.Info);

                return matches;
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"API Error: {ex.Message}", LogLevel.Error);
                throw;
            }
        }

        /// <summary>
        /// MEP curves, walls, floors and ceilings share one shape: the name comes from the element,
        /// the type from ELEM_TYPE_PARAM, and every parameter with a value that is not read-only is
        /// included. Other element kinds throw, and Execute reports the message.
        /// </summary>
        private RevitFamilyData GetFamilyData(Element element)
        {
            // Handle common element types
            if (element is FamilyInstance familyInstance)
            {
                return ExtractFamilyData(familyInstance, element.Document);
            }
            else if (element is MEPCurve mepElement) // Pipes, Ducts, etc.
            {
                // The type's description is used only when the instance has no
                // ALL_MODEL_DESCRIPTION parameter at all, so an instance parameter that exists but
                // is empty still wins.
                return new RevitFamilyData
                {
                    family_name = mepElement.Name,
                    family_type = mepElement.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsValueString(),
                    category = mepElement.Category?.Name,
                    description = (mepElement.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION) ?? mepElement.Document.GetElement(mepElement.GetTypeId())?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION))?.AsString(),
                    parameters = ExtractElementParameters(element)
                };
            }
            else if (element is Wall || element is Floor || element is Ceiling) // Architectural elements
            {
                return new RevitFamilyData
                {
                    family_name = element.Name,
                    family_type = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsValueString(),
                    category = element.Category?.Name,
                    description = (element.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION) ?? element.Document.GetElement(element.GetTypeId())?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION))?.AsString(),
                    parameters = ExtractElementParameters(element)
                };
            }

            throw new NotSupportedException($"Unsupported element type: {element.GetType().Name}");
        }

        // Helper method to extract parameters for any element type
        private Dictionary<string, string> ExtractElementParameters(Element element)
        {
            // Later parameters with the same definition name overwrite earlier ones in the
            // dictionary.
            var parameters = new Dictionary<string, string>();
            foreach (Parameter param in element.Parameters)
            {
                if (param.HasValue && !param.IsReadOnly)
                {
                    string value = GetParameterValue(param);
                    parameters[param.Definition.Name] = value;
                }
            }
            return parameters;
        }
    }

    /// <summary>
    /// Its fields differ from RevitFamilyData's: type_name replaces family_type, comments replaces
    /// type_comments, and there is no parameters map.
    /// </summary>
    public class RevitMatchRequest
    {
        public string family_name { get; set; }      // Must match API exactly
        public string category { get; set; }
        public string type_name { get; set; }        // API expects 'type_name'
        public string comments { get; set; }
        public string description { get; set; }
    }
}
