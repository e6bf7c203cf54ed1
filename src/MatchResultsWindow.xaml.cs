/*
 * Shows UniClass match results for one Revit element and writes a chosen code and title into
 * string parameters on that element, its type, or every element of the same class and type. The
 * constructor loads a ParameterMapping, binds the window to the response, fills the two parameter
 * dropdowns and logs every match. Each apply handler finds the chosen row, opens a Transaction on
 * the element's document, and calls EnsureParametersExist first when the mapping's CreateIfMissing
 * is set. It then writes values through LookupParameter and commits. All handlers share _element,
 * _parameterMapping and the TypeRadio state, and they find rows, check boxes and lists through the
 * visual-tree helpers near the end.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RevitUniClassWizard
{
    public partial class MatchResultsWindow : Window
    {
        private readonly RevitMatchResponse _matches;
        /// <summary>
        /// Null when the window is opened without an element. Every apply handler returns early on
        /// null, and EnsureParametersExist reads its Category, so that method is only reached after
        /// those checks.
        /// </summary>
        private readonly Element _element;  // Using Element to support both MEP and system families
        /// <summary>
        /// Loaded once here and reused for the window's lifetime. It supplies the four target
        /// parameter names and the CreateIfMissing switch that every apply handler reads.
        /// </summary>
        private readonly ParameterMapping _parameterMapping;

        /// <summary>
        /// With the default null element, the Apply button is disabled and the dropdowns hold only
        /// the two mapped names.
        /// </summary>
        public MatchResultsWindow(RevitMatchResponse matches, Element element = null)
        {
            // Must run before anything below, because PopulateParameterDropdowns uses
            // CodeParameterCombo and TitleParameterCombo, and FindName looks up named controls
            // that this call creates.
            InitializeComponent();
            _matches = matches;
            _element = element;
            // Loaded before the dropdowns are filled, because PopulateParameterDropdowns seeds
            // them with the mapped code and title names and preselects those.
            _parameterMapping = ParameterMapping.Load();
            
            // Show results
            this.DataContext = matches;

            // Populate parameter dropdowns
            PopulateParameterDropdowns();

            // Disable apply button for system families
            if (_element == null)
            {
                LogWindow.Instance.Log("System family detected - parameter creation disabled", LogLevel.Info);
                // FindName returns null when no element in the XAML has this name, so the button
                // is only changed when it is found.
                var button = this.FindName("ApplyButton") as Button;
                if (button != null)
                {
                    button.IsEnabled = false;
                    button.ToolTip = "Parameter creation is not supported for system families";
                }
            }

            // Log matches
            if (matches?.class_matches != null)
            {
                foreach (var match in matches.class_matches)
                {
                    // P0 formats the confidence as a whole percentage, so a class_confidence of
                    // 0.853 shows as about 85% (the exact spacing follows the current culture).
                    LogWindow.Instance.Log($"\nUniClass {match.class_code} ({match.class_confidence:P0})", LogLevel.Info);
                    LogWindow.Instance.Log($"Reason: {match.class_reason}", LogLevel.Info);
                    if (match.matches != null)
                    {
                        foreach (var code in match.matches)
                        {
                            // The dictionary indexer throws when a row lacks "code", "title" or
                            // "score", and nothing in the constructor catches it. The score is
                            // printed with one decimal as given, so 87.25 becomes 87.3%.
                            LogWindow.Instance.Log($"Code: {code["code"]}, Title: {code["title"]}, Score: {Convert.ToDouble(code["score"]):F1}%", LogLevel.Info);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the single checked match into all four mapped parameters, on the instance or on
        /// its type depending on TypeRadio. Nothing happens when no row is checked or there is no
        /// element.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get selected match
                var selectedMatch = GetSelectedMatch();
                if (selectedMatch != null && _element != null)
                {
                    // Revit only allows model changes inside a started Transaction. The early
                    // return below leaves without Commit, and disposing a started, uncommitted
                    // Transaction rolls back its document changes, including any bindings
                    // EnsureParametersExist added.
                    using (var trans = new Transaction(_element.Document, "Apply UniClass Code"))
                    {
                        trans.Start();
                        
                        // Ensure parameters exist if configured to create them
                        if (_parameterMapping.CreateIfMissing)
                        {
                            // The binding kind follows the radio button, so the parameters are
                            // bound where the values below will be written.
                            EnsureParametersExist(_element.Document, TypeRadio.IsChecked == true);
                        }

                        // Add parameters based on selection (instance or type)
                        if (TypeRadio.IsChecked == true)
                        {
                            // GetTypeId gives InvalidElementId for an element with no type, and
                            // then elementType stays null.
                            var elementType = _element.GetTypeId() != ElementId.InvalidElementId 
                                ? _element.Document.GetElement(_element.GetTypeId()) as ElementType 
                                : null;
                            if (elementType == null)
                            {
                                LogWindow.Instance.Log("Could not get element type", LogLevel.Error);
                                return;
                            }
                            // AddUniClassParametersToType catches its own exceptions, so a failed
                            // write is only logged and the Commit below still runs with whatever
                            // was set.
                            AddUniClassParametersToType(elementType, selectedMatch);
                            LogWindow.Instance.Log("Applied UniClass parameters to type", LogLevel.Info);
                        }
                        else
                        {
                            AddUniClassParameters(_element, selectedMatch);
                            LogWindow.Instance.Log("Applied UniClass parameters to instance", LogLevel.Info);
                        }
                        
                        trans.Commit();
                    }
                    
                    // Update UI and close window
                    var button = this.FindName("ApplyButton") as Button;
                    if (button != null)
                    {
                        button.IsEnabled = false;
                        button.Content = "Applied";
                    }
                    
                    // Closing only happens on the success path. When no match is checked, the
                    // window stays open and GetSelectedMatch has already logged why.
                    Close();  // Close results window after successful apply
                }
            }
            catch (Exception ex)
            {
                // An exception thrown after Start skips Commit, so the using block disposes the
                // Transaction and its changes are rolled back.
                LogWindow.Instance.Log($"Error applying parameters: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Makes sure that the shared parameter file, its "UniClass" group and the four mapped text
        /// definitions exist. It then binds each definition to the current element's category, as a
        /// type or an instance binding. It must run inside the caller's open Transaction, because
        /// it changes doc.ParameterBindings.
        /// </summary>
        private void EnsureParametersExist(Document doc, bool typeBinding = false)
        {
            // Create shared parameters file if it doesn't exist
            if (string.IsNullOrEmpty(doc.Application.SharedParametersFilename))
            {
                // Used only when no shared parameter file is set. File.Create makes an empty file
                // (truncating one already there), and the using block closes the handle at once so
                // Revit can open it. The path is set on the Application object, not on the
                // document.
                var tempFile = Path.Combine(Path.GetTempPath(), "UniClassParams.txt");
                using (File.Create(tempFile)) { }
                doc.Application.SharedParametersFilename = tempFile;
            }

            var defFile = doc.Application.OpenSharedParameterFile();
            // On null, nothing is created or bound. The caller goes on to write values into
            // whatever parameters already exist.
            if (defFile == null) return;

            // Create UniClass parameter group if it doesn't exist
            var group = defFile.Groups.get_Item("UniClass");
            // get_Item returns null when the file has no group with that name, and only then is
            // the group created.
            if (group == null)
            {
                group = defFile.Groups.Create("UniClass");
            }

            // Create parameter binding for the selected element's category, on its type in type mode
            var category = _element.Category;
            var catSet = doc.Application.Create.NewCategorySet();
            catSet.Insert(category);
              
            // The two branches have different types (TypeBinding and InstanceBinding), so one is
            // cast to their shared base ElementBinding to give the conditional a single type.
            ElementBinding binding = typeBinding ? (ElementBinding)doc.Application.Create.NewTypeBinding(catSet) : doc.Application.Create.NewInstanceBinding(catSet);
            var bindingMap = doc.ParameterBindings;

            // Create parameters
            CreateParameter(group, _parameterMapping.UniClassCode, SpecTypeId.String.Text, binding, bindingMap);
            CreateParameter(group, _parameterMapping.UniClassTitle, SpecTypeId.String.Text, binding, bindingMap);
            CreateParameter(group, _parameterMapping.UniClassGroup, SpecTypeId.String.Text, binding, bindingMap);
            CreateParameter(group, _parameterMapping.UniClassSystem, SpecTypeId.String.Text, binding, bindingMap);
        }

        private void CreateParameter(DefinitionGroup group, string name, ForgeTypeId typeId, Binding binding, BindingMap bindingMap)
        {
            // The definition is created when it is missing from the file group, and bound to this
            // document either way.
            var definition = group.Definitions.get_Item(name);
            if (definition == null)
            {
                definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(name, typeId));
            }
            // The bool that Insert returns is not read. PG_DATA places the parameter under the
            // Data group in the element's properties.
            bindingMap.Insert(definition, binding, BuiltInParameterGroup.PG_DATA);
        }

        /// <summary>
        /// Writes code, title and group name from the match, and system only when the match has
        /// that key. The indexer throws on a missing key, and earlier writes stay. For example, a
        /// match with code and title but no group_name sets those two, logs the error, and the
        /// caller still commits.
        /// </summary>
        private void AddUniClassParameters(Element instance, Dictionary<string, object> match)
        {
            try
            {
                // A null value becomes an empty string, so the parameter is cleared rather than
                // left unchanged.
                AddParameterValue(instance, _parameterMapping.UniClassCode, match["code"]?.ToString() ?? "");
                AddParameterValue(instance, _parameterMapping.UniClassTitle, match["title"]?.ToString() ?? "");
                AddParameterValue(instance, _parameterMapping.UniClassGroup, match["group_name"]?.ToString() ?? "");
                
                // Add system if available
                if (match.ContainsKey("system"))
                {
                    AddParameterValue(instance, _parameterMapping.UniClassSystem, match["system"]?.ToString() ?? "");
                }
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error applying parameters: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        /// <summary>
        /// LookupParameter finds a parameter by its visible name. A missing parameter, or one that
        /// does not store a String, is skipped without any log entry.
        /// </summary>
        private void AddParameterValue(Element instance, string paramName, string value)
        {
            var parameter = instance.LookupParameter(paramName);
            if (parameter != null && parameter.StorageType == StorageType.String)
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// The dialog is modal and receives this window's own ParameterMapping object. The
        /// dropdowns are not rebuilt after it closes.
        /// </summary>
        private void ConfigureMapping_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ParameterMappingDialog(_parameterMapping);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns the first row in the active list whose check box is ticked, or null with a
        /// logged reason. SelectCheckBox_Checked keeps at most one box ticked per list, so normally
        /// there is only one.
        /// </summary>
        private Dictionary<string, object> GetSelectedMatch()
        {
            try
            {
                var tabControl = this.FindName("ClassTabControl") as TabControl;
                if (tabControl == null || tabControl.SelectedItem == null)
                {
                    LogWindow.Instance.Log("No tab selected", LogLevel.Warning);
                    return null;
                }

                // Find the active ListView
                var listView = FindActiveListView();
                if (listView == null)
                {
                    LogWindow.Instance.Log("Could not find ListView", LogLevel.Warning);
                    return null;
                }

                // Find which checkbox is checked
                foreach (var item in listView.Items)
                {
                    // ContainerFromItem gives null for rows whose container has not been
                    // generated, such as virtualized rows off screen, and those rows are skipped.
                    var listViewItem = listView.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                    if (listViewItem != null)
                    {
                        var checkBox = FindVisualChild<CheckBox>(listViewItem);
                        if (checkBox?.IsChecked == true)
                        {
                            LogWindow.Instance.Log("Found selected UniClass code", LogLevel.Info);
                            // The as cast yields null when the row's data is not a
                            // string-to-object dictionary, even though its box is ticked.
                            return item as Dictionary<string, object>;
                        }
                    }
                }

                LogWindow.Instance.Log("No UniClass code checkbox selected", LogLevel.Warning);
                return null;
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error getting selected match: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
                return null;
            }
        }

        private void UpdateParameterList(Element element)
        {
            try
            {
                var allParams = new List<Parameter>();

                // Add parameters only for supported storage types
                foreach (Parameter param in element.Parameters)
                {
                    if (param.StorageType == StorageType.String ||
                        param.StorageType == StorageType.Integer ||
                        param.StorageType == StorageType.Double ||
                        param.StorageType == StorageType.ElementId)
                    {
                        allParams.Add(param);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating parameter list: {ex.Message}");
            }
        }

        /// <summary>
        /// Same writes as AddUniClassParameters, but on the ElementType. In Revit a type
        /// parameter's value is shared by every instance of that type.
        /// </summary>
        private void AddUniClassParametersToType(ElementType symbol, Dictionary<string, object> match)
        {
            try
            {
                AddParameterValueToType(symbol, _parameterMapping.UniClassCode, match["code"]?.ToString() ?? "");
                AddParameterValueToType(symbol, _parameterMapping.UniClassTitle, match["title"]?.ToString() ?? "");
                AddParameterValueToType(symbol, _parameterMapping.UniClassGroup, match["group_name"]?.ToString() ?? "");
                
                if (match.ContainsKey("system"))
                {
                    AddParameterValueToType(symbol, _parameterMapping.UniClassSystem, match["system"]?.ToString() ?? "");
                }
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error applying type parameters: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Same lookup and String-only rule as AddParameterValue, applied to a type. A null symbol
        /// throws here.
        /// </summary>
        private void AddParameterValueToType(ElementType symbol, string paramName, string value)
        {
            var parameter = symbol.LookupParameter(paramName);
            if (parameter != null && parameter.StorageType == StorageType.String)
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// Applies the row whose button was clicked. The button's Tag holds that row's match
        /// dictionary, and the ComboBox in the same row names the target code parameter. The title
        /// goes to that name with "Code" replaced by "Title". For example, "UniClass Code" becomes
        /// "UniClass Title". A name without "Code" is left as it is, so the title is written to the
        /// same parameter and replaces the code.
        /// </summary>
        private void ApplyRowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                if (button == null || _element == null) return;

                var match = button.Tag as Dictionary<string, object>;
                if (match == null) return;

                // The button sits in its cell's ContentPresenter, inside the row's ListViewItem
                var contentPresenter = VisualTreeHelper.GetParent(button) as ContentPresenter;
                if (contentPresenter == null) return;

                var listViewItem = FindAncestor<ListViewItem>(contentPresenter);
                if (listViewItem == null) return;

                // FindVisualChild searches depth first, so this is the first ComboBox inside the
                // row.
                var comboBox = FindVisualChild<ComboBox>(listViewItem);
                if (comboBox == null) return;

                // Items are read as ComboBoxItem with string Content. When nothing is selected, or
                // the item has another shape, the name falls back to "UniClass Code".
                var selectedType = (comboBox.SelectedItem as ComboBoxItem)?.Content as string ?? "UniClass Code";

                using (var trans = new Transaction(_element.Document, "Apply UniClass Code"))
                {
                    trans.Start();
                    
                    // Ensure parameters exist if configured to create them
                    if (_parameterMapping.CreateIfMissing)
                    {
                        EnsureParametersExist(_element.Document, TypeRadio.IsChecked == true);
                    }

                    // Apply to instance or type
                    if (TypeRadio.IsChecked == true)
                    {
                        // When the element has no type, elementType is null.
                        // AddSingleParameterToType then throws, the outer catch logs it, and the
                        // uncommitted Transaction is rolled back.
                        var elementType = _element.GetTypeId() != ElementId.InvalidElementId 
                            ? _element.Document.GetElement(_element.GetTypeId()) as ElementType 
                            : null;
                        
                        // Add both code and title
                        AddSingleParameterToType(elementType, selectedType, match["code"]?.ToString() ?? "");
                        string titleParamName = selectedType.Replace("Code", "Title");
                        AddSingleParameterToType(elementType, titleParamName, match["title"]?.ToString() ?? "");
                        
                        LogWindow.Instance.Log($"Applied {match["code"]} to type parameter: {selectedType}", LogLevel.Info);
                    }
                    else
                    {
                        // Add both code and title
                        AddSingleParameter(_element, selectedType, match["code"]?.ToString() ?? "");
                        string titleParamName = selectedType.Replace("Code", "Title");
                        AddSingleParameter(_element, titleParamName, match["title"]?.ToString() ?? "");
                        
                        LogWindow.Instance.Log($"Applied {match["code"]} to instance parameter: {selectedType}", LogLevel.Info);
                    }

                    trans.Commit();
                }

                // The button is disabled only after Commit, so a failed apply leaves it clickable
                // for another try.
                button.Content = "Applied";
                button.IsEnabled = false;
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error applying code: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree with GetParent and tests the starting object itself first. It
        /// returns the nearest object of type T, or null at the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// Depth-first search that tests each child before descending into it, and returns the
        /// first match. The starting object itself is never tested.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                {
                    return (T)child;
                }
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Same rule as AddParameterValue: writes only to an existing String parameter and silently
        /// skips any other.
        /// </summary>
        private void AddSingleParameter(Element instance, string paramName, string value)
        {
            var parameter = instance.LookupParameter(paramName);
            if (parameter != null && parameter.StorageType == StorageType.String)
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// Type counterpart of AddSingleParameter. A null symbol makes LookupParameter throw, and
        /// callers rely on their own catch blocks.
        /// </summary>
        private void AddSingleParameterToType(ElementType symbol, string paramName, string value)
        {
            var parameter = symbol.LookupParameter(paramName);
            if (parameter != null && parameter.StorageType == StorageType.String)
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// Builds one name list for both dropdowns: the two mapped names plus every String
        /// parameter on the element and on its type. It then preselects the mapped names. The list
        /// does not depend on TypeRadio, so calling it again only resets the selections.
        /// </summary>
        private void PopulateParameterDropdowns()
        {
            try
            {
                LogWindow.Instance.Log("Populating parameter dropdowns from element...", LogLevel.Info);
                
                if (CodeParameterCombo == null || TitleParameterCombo == null)
                {
                    LogWindow.Instance.Log("Dropdown controls not found!", LogLevel.Error);
                    return;
                }

                // Both combos are cleared first, so repeated calls from the radio handler do not
                // add duplicates.
                CodeParameterCombo.Items.Clear();
                TitleParameterCombo.Items.Clear();

                // Create a HashSet to ensure unique parameters
                var allParams = new HashSet<string>();
                
                // Add unique parameters only once
                allParams.Add(_parameterMapping.UniClassCode);
                // The HashSet removes repeats, so equal mapped names, or a mapped name that the
                // element also has, appear only once.
                allParams.Add(_parameterMapping.UniClassTitle);

                if (_element != null)
                {
                    LogWindow.Instance.Log($"Getting parameters from element ID: {_element.Id}", LogLevel.Info);
                    
                    // Get instance parameters
                    if (_element != null)
                    {
                        foreach (Parameter param in _element.Parameters)
                        {
                            if (param != null && param.StorageType == StorageType.String)
                            {
                                string paramName = param.Definition.Name;
                                allParams.Add(paramName);
                                LogWindow.Instance.Log($"Added instance parameter: {paramName}", LogLevel.Debug);
                            }
                        }
                    }
                    else
                    {
                        LogWindow.Instance.Log("Family instance is null", LogLevel.Warning);
                    }

                    // Get type parameters
                    ElementType elementType = null;
                    // For a FamilyInstance the type comes from Symbol. Other elements, such as
                    // system families, resolve it through GetTypeId, which gives InvalidElementId
                    // and no type when there is none.
                    if (_element is FamilyInstance familyInstance)
                    {
                        elementType = familyInstance.Symbol;
                        LogWindow.Instance.Log("Using FamilyInstance.Symbol for type parameters", LogLevel.Info);
                    }
                    else if (_element.GetTypeId() != ElementId.InvalidElementId)
                    {
                        elementType = _element.Document.GetElement(_element.GetTypeId()) as ElementType;
                        LogWindow.Instance.Log("Using GetTypeId for type parameters", LogLevel.Info);
                    }

                    if (elementType != null)
                    {
                        LogWindow.Instance.Log($"Getting parameters from element type: {elementType.Name}", LogLevel.Info);
                        foreach (Parameter param in elementType.Parameters)
                        {
                            // Only String parameters are listed, because the setters ignore every
                            // other storage type.
                            if (param.StorageType == StorageType.String)
                            {
                                string paramName = param.Definition.Name;
                                allParams.Add(paramName);
                                LogWindow.Instance.Log($"Added type parameter: {paramName}", LogLevel.Debug);
                            }
                        }
                    }
                }
                else
                {
                    LogWindow.Instance.Log("No element available to get parameters from", LogLevel.Warning);
                }

                // Sort parameters alphabetically for consistent display
                var sortedParams = allParams.OrderBy(p => p).ToList();

                // Sorting uses the default string comparer. For example, {"UniClass Code", "Mark",
                // "Comments"} is listed as Comments, Mark, UniClass Code.
                foreach (var param in sortedParams)
                {
                    CodeParameterCombo.Items.Add(param);
                    TitleParameterCombo.Items.Add(param);
                }

                // Try to select the default parameters in each dropdown
                if (CodeParameterCombo.Items.Contains(_parameterMapping.UniClassCode))
                {
                    CodeParameterCombo.SelectedItem = _parameterMapping.UniClassCode;
                }
                else if (CodeParameterCombo.Items.Count > 0)
                {
                    CodeParameterCombo.SelectedIndex = 0;
                }

                if (TitleParameterCombo.Items.Contains(_parameterMapping.UniClassTitle))
                {
                    TitleParameterCombo.SelectedItem = _parameterMapping.UniClassTitle;
                }
                else if (TitleParameterCombo.Items.Count > 0)
                {
                    TitleParameterCombo.SelectedIndex = 0;
                }
                
                LogWindow.Instance.Log($"Populated parameter dropdowns with {sortedParams.Count} parameters", LogLevel.Info);
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error populating parameters: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Repopulating resets both dropdowns to the mapped defaults and discards any user choice.
        /// Nothing happens when there is no element.
        /// </summary>
        private void ParameterTypeRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_element != null)
            {
                PopulateParameterDropdowns();
            }
        }

        /// <summary>
        /// Collects every ListView under the tab control and returns the first one that is visible
        /// and has an ItemsSource. A TabControl hosts only the selected tab's content, so this is
        /// normally the list on the current tab.
        /// </summary>
        private ListView FindActiveListView()
        {
            var tabControl = this.FindName("ClassTabControl") as TabControl;
            if (tabControl == null || tabControl.SelectedItem == null)
                return null;

            var visualChildren = new List<ListView>();
            FindVisualChildren(tabControl, visualChildren);

            foreach (var listView in visualChildren)
            {
                // IsVisible is false until the window is shown, so this returns null if it is
                // called before that.
                if (listView.IsVisible && listView.ItemsSource != null)
                {
                    return listView;
                }
            }

            return null;
        }

        /// <summary>
        /// Recursively adds every descendant of type T in pre-order, including matches nested
        /// inside other matches. The starting object itself is not tested.
        /// </summary>
        private void FindVisualChildren<T>(DependencyObject obj, List<T> results) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                {
                    results.Add((T)child);
                }
                FindVisualChildren(child, results);
            }
        }

        /// <summary>
        /// Writes every ticked row on the current tab into the two parameters chosen in the
        /// dropdowns. Rows are written in list order into the same two parameters, so if rows A and
        /// B are both ticked, B's code and title are the ones that remain.
        /// </summary>
        private void ApplySelectedButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_element == null)
                {
                    MessageBox.Show("No family instance selected", "Error");
                    return;
                }

                // Get selected parameters
                string codeParam = CodeParameterCombo.SelectedItem as string;
                string titleParam = TitleParameterCombo.SelectedItem as string;

                if (string.IsNullOrEmpty(codeParam) || string.IsNullOrEmpty(titleParam))
                {
                    MessageBox.Show("Please select parameters for both code and title", "Error");
                    return;
                }

                // Get the selected tab and find the active ListView
                var tabControl = this.FindName("ClassTabControl") as TabControl;
                if (tabControl == null || tabControl.SelectedItem == null)
                {
                    MessageBox.Show("Please select a tab first", "Error");
                    return;
                }

                // Get the selected TabItem using template
                var contentPresenter = tabControl.Template.FindName("PART_SelectedContentHost", tabControl) as ContentPresenter;
                if (contentPresenter == null)
                {
                    MessageBox.Show("Cannot find content presenter", "Error");
                    return;
                }

                // Get the selected tab's DockPanel
                var dockPanel = VisualTreeHelper.GetChild(contentPresenter, 0) as DockPanel;
                if (dockPanel == null)
                {
                    MessageBox.Show("Cannot find DockPanel", "Error");
                    return;
                }

                // Find the ListView in the selected tab
                var listView = FindVisualChild<ListView>(dockPanel);
                if (listView == null)
                {
                    MessageBox.Show("Cannot find ListView", "Error");
                    return;
                }

                // Get selected items
                var selectedMatches = new List<Dictionary<string, object>>();
                foreach (var item in listView.Items)
                {
                    var listViewItem = listView.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                    if (listViewItem != null)
                    {
                        var checkBox = FindVisualChild<CheckBox>(listViewItem);
                        if (checkBox?.IsChecked == true)
                        {
                            var match = item as Dictionary<string, object>;
                            if (match != null)
                            {
                                selectedMatches.Add(match);
                            }
                        }
                    }
                }

                if (selectedMatches.Count == 0)
                {
                    MessageBox.Show("Please select at least one code to apply", "Error");
                    return;
                }

                using (var trans = new Transaction(_element.Document, "Apply UniClass Codes"))
                {
                    trans.Start();

                    // Ensure parameters exist if configured to create them
                    if (_parameterMapping.CreateIfMissing)
                    {
                        // The binding kind follows the radio button, matching whether the loop
                        // below writes to the type or to the instance.
                        EnsureParametersExist(_element.Document, TypeRadio.IsChecked == true);
                    }

                    // Apply selected codes
                    bool isType = TypeRadio.IsChecked == true;
                    foreach (var match in selectedMatches)
                    {
                        string code = match["code"]?.ToString() ?? "";
                        string title = match["title"]?.ToString() ?? "";

                        if (isType)
                        {
                            // The type is looked up again on each pass, and the result is the same
                            // each time. It is null when the element has no type. The same lookup
                            // is in ApplyButton_Click and ApplyRowButton_Click.
                            var elementType = _element.GetTypeId() != ElementId.InvalidElementId 
                                ? _element.Document.GetElement(_element.GetTypeId()) as ElementType 
                                : null;
                            
                            AddSingleParameterToType(elementType, codeParam, code);
                            AddSingleParameterToType(elementType, titleParam, title);
                        }
                        else
                        {
                            AddSingleParameter(_element, codeParam, code);
                            AddSingleParameter(_element, titleParam, title);
                        }
                        
                        LogWindow.Instance.Log($"Applied {code} to {(isType ? "type" : "instance")} parameters", LogLevel.Info);
                    }

                    trans.Commit();

                    // The Transaction is already committed when this message appears, so closing
                    // it cannot undo the writes.
                    MessageBox.Show($"Applied {selectedMatches.Count} code(s) successfully", "Success");
                    
                    // Uncheck all checkboxes after successful apply
                    foreach (var item in listView.Items)
                    {
                        // Clearing the boxes after success makes a second click do nothing unless
                        // rows are ticked again.
                        var listViewItem = listView.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                        if (listViewItem != null)
                        {
                            var checkBox = FindVisualChild<CheckBox>(listViewItem);
                            if (checkBox?.IsChecked == true)
                            {
                                checkBox.IsChecked = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error applying selected codes: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Makes the check boxes act as a single choice within one list. When a box is ticked,
        /// every other generated row in the same ListView is cleared. Setting IsChecked to false
        /// raises Unchecked, not Checked.
        /// </summary>
        private void SelectCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var checkBox = sender as CheckBox;
                if (checkBox == null) return;

                // The nearest ListView ancestor limits the clearing to this list, so ticks in
                // other tabs' lists are left alone.
                var listView = FindAncestor<ListView>(checkBox);
                if (listView == null) return;

                var currentItem = FindAncestor<ListViewItem>(checkBox);
                if (currentItem == null) return;

                // Uncheck all other checkboxes in the current ListView only
                foreach (var item in listView.Items)
                {
                    var listViewItem = listView.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                    if (listViewItem != null && listViewItem != currentItem)
                    {
                        var otherCheckBox = FindVisualChild<CheckBox>(listViewItem);
                        if (otherCheckBox != null)
                        {
                            otherCheckBox.IsChecked = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error in checkbox selection: {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Writes the single ticked code and title into the dropdown-chosen parameters of every
        /// element in the document that shares this element's class and type. It writes only to
        /// instances, whatever TypeRadio says.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_element == null)
                {
                    LogWindow.Instance.Log("No element selected", LogLevel.Warning);
                    return;
                }

                // Get selected code
                var selectedMatch = GetSelectedMatch();
                if (selectedMatch == null)
                {
                    LogWindow.Instance.Log("No UniClass code selected", LogLevel.Warning);
                    return;
                }

                // Get selected parameters
                string codeParam = CodeParameterCombo.SelectedItem as string;
                string titleParam = TitleParameterCombo.SelectedItem as string;
                if (string.IsNullOrEmpty(codeParam) || string.IsNullOrEmpty(titleParam))
                {
                    LogWindow.Instance.Log("Parameters not selected", LogLevel.Warning);
                    return;
                }

                // Get the document and element info
                var doc = _element.Document;
                var typeId = _element.GetTypeId();
                // An element without a type gives InvalidElementId here. GetElement then returns
                // null, and the method stops before any Transaction starts.
                var elementType = doc.GetElement(typeId) as ElementType;

                if (elementType == null)
                {
                    LogWindow.Instance.Log("Could not get element type", LogLevel.Error);
                    return;
                }

                // Use appropriate collector based on element type
                var collector = new FilteredElementCollector(doc);
                IList<Element> instances;

                // For MEP curves the collector filters on the MEPCurve base class. For any other
                // element it filters on the exact runtime class. Both sides are then narrowed to
                // elements whose type id equals this element's type id.
                if (_element is MEPCurve)
                {
                    instances = collector.OfClass(typeof(MEPCurve))
                        .WhereElementIsNotElementType()
                        .Where(elem => elem.GetTypeId().IntegerValue == typeId.IntegerValue)
                        .ToList();
                }
                else
                {
                    instances = collector.OfClass(_element.GetType())
                        .WhereElementIsNotElementType()
                        .Where(elem => elem.GetTypeId().IntegerValue == typeId.IntegerValue)
                        .ToList();
                }

                LogWindow.Instance.Log($"Found {instances.Count} elements of type {elementType.Name}", LogLevel.Info);

                // Confirm with user
                if (instances.Count > 1)
                {
                    var result = MessageBox.Show(
                        $"This will apply the selected UniClass code to all {instances.Count} instances of {elementType.Name}.\n\n" +
                        "Proceed?",
                        "Confirm Apply to All",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result != MessageBoxResult.Yes)
                        return;
                }

                using (var trans = new Transaction(doc, "Apply UniClass Code to All Instances"))
                {
                    trans.Start();

                    // Ensure parameters exist if configured to create them
                    if (_parameterMapping.CreateIfMissing)
                    {
                        // No binding flag is passed, so this always creates instance bindings,
                        // which suits the instance writes below.
                        EnsureParametersExist(doc);
                    }

                    string code = selectedMatch["code"]?.ToString() ?? "";
                    string title = selectedMatch["title"]?.ToString() ?? "";
                    int updatedCount = 0;

                    // Apply to all instances
                    foreach (var instance in instances)
                    {
                        // A per-element try lets one failure be logged without stopping the rest.
                        // updatedCount counts each element that did not throw, including ones
                        // where the named parameter was missing and nothing was written.
                        try
                        {
                            AddSingleParameter(instance, codeParam, code);
                            AddSingleParameter(instance, titleParam, title);
                            updatedCount++;
                            LogWindow.Instance.Log($"Applied parameters to element {instance.Id}", LogLevel.Debug);
                        }
                        catch (Exception ex)
                        {
                            LogWindow.Instance.Log($"Failed to apply parameters to element {instance.Id}: {ex.Message}", LogLevel.Error);
                        }
                    }

                    trans.Commit();
                    LogWindow.Instance.Log($"Successfully applied parameters to {updatedCount} of {instances.Count} elements", LogLevel.Info);
                    
                    MessageBox.Show(
                        $"Applied UniClass code to {updatedCount} instances of {elementType.Name}", 
                        "Success");
                }
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error in Select All: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Copies the clicked row's match as "code - title". For example, code "X1" and title
        /// "Doors" give "X1 - Doors". The button shows "Copied!" for two seconds.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as Button;
                if (button == null) return;

                var match = button.Tag as Dictionary<string, object>;
                if (match == null) return;

                string code = match["code"]?.ToString() ?? "";
                string title = match["title"]?.ToString() ?? "";
                string copyText = $"{code} - {title}";

                // Copy to clipboard
                Clipboard.SetText(copyText);

                // Show feedback
                button.Content = "Copied!";

                // Reset button text after delay
                Task.Delay(2000).ContinueWith(_ =>
                {
                    // The continuation runs on a thread-pool thread, so the label is reset through
                    // the button's Dispatcher. Each click starts its own two-second timer. Clicks
                    // at 0 s and 1.5 s both reset the label at 2 s, so the second "Copied!" shows
                    // for only half a second.
                    button.Dispatcher.Invoke(() =>
                    {
                        button.Content = "Copy";
                    });
                });

                LogWindow.Instance.Log($"Copied to clipboard: {copyText}", LogLevel.Info);
            }
            catch (Exception ex)
            {
                LogWindow.Instance.Log($"Error copying to clipboard: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
        }
    }
}
