/*
 * Modal editor that makes the passed mapping its data context, so bindings act on the caller's
 * object. Save writes the mapping through ParameterMapping.Save and closes with a true result.
 * Cancel closes with false and writes nothing.
 */
using System.Windows;

namespace RevitUniClassWizard
{
    public partial class ParameterMappingDialog : Window
    {
        private readonly ParameterMapping _mapping;

        public ParameterMappingDialog(ParameterMapping mapping)
        {
            InitializeComponent();
            _mapping = mapping;
            DataContext = mapping;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            _mapping.Save();
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
} 
