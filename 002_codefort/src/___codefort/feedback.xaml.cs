namespace ___codefort
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Xml;
    using System.Xml.Linq;


    public sealed partial class FeedbackPage : UserControl, IComponentConnector
    {
        public static readonly DependencyProperty YourNameProperty = DependencyProperty.Register("YourName", typeof(string), typeof(FeedbackPage));

        public static readonly DependencyProperty EmailProperty = DependencyProperty.Register("Email", typeof(string), typeof(FeedbackPage));

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(FeedbackPage));

        public static readonly DependencyProperty CountriesProperty = DependencyProperty.Register("Countries", typeof(Dictionary<string, string>), typeof(FeedbackPage));

        public static readonly DependencyProperty SelectedCountryProperty = DependencyProperty.Register("SelectedCountry", typeof(string), typeof(FeedbackPage));

        public static readonly DependencyProperty PackagesProperty = DependencyProperty.Register("Packages", typeof(ObservableCollection<string>), typeof(FeedbackPage));

        private int tabOrder;

        /// <summary>
        /// A flag to check if the animation is complete for loadings screen is complete to show the page.
        /// </summary>
        private bool isBusy = false;

        /// <summary>
        /// Initializes the feedback page.
        /// </summary>
        public FeedbackPage()
        {
            this.Countries = this.LoadCountries();

            this.Packages = new ObservableCollection<string>();
            this.InitializeComponent();

            this.IsBusy = false;

            this.CountryComboBox.ItemsSource = this.Countries;
            this.SelectedCountry = "-- Select Country --";
        }

        /// <summary>
        /// A flag to check if the animation is complete for loadings screen is complete to show the page.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }

            set
            {
                this.isBusy = value;
            }
        }

        /// <summary>
        /// Gets and sets the username to be submitted with the feedback form.
        /// </summary>
        public string YourName
        {
            get
            {
                return (string)this.GetValue(FeedbackPage.YourNameProperty);
            }

            set
            {
                this.SetValue(FeedbackPage.YourNameProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets the users email to be submitted with the feedback form.
        /// </summary>
        public string Email
        {
            get
            {
                return (string)this.GetValue(FeedbackPage.EmailProperty);
            }

            set
            {
                this.SetValue(FeedbackPage.EmailProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets the user message to be submitted with the feedback form.
        /// </summary>
        public string Message
        {
            get
            {
                return (string)this.GetValue(FeedbackPage.MessageProperty);
            }

            set
            {
                this.SetValue(FeedbackPage.MessageProperty, value);
            }
        }

        /// <summary>
        /// Gets the countries list to be bound.
        /// </summary>
        public Dictionary<string, string> Countries
        {
            get
            {
                return (Dictionary<string, string>)this.GetValue(FeedbackPage.CountriesProperty);
            }

            set
            {
                this.SetValue(FeedbackPage.CountriesProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets the user selected country from the combobox.
        /// </summary>
        public string SelectedCountry
        {
            get
            {
                return (string)this.GetValue(FeedbackPage.SelectedCountryProperty);
            }

            set
            {
                this.SetValue(FeedbackPage.SelectedCountryProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets the packages list.
        /// </summary>
        public ObservableCollection<string> Packages
        {
            get
            {
                return (ObservableCollection<string>)this.GetValue(FeedbackPage.PackagesProperty);
            }

            set
            {
                this.SetValue(FeedbackPage.PackagesProperty, value);
            }
        }

        /// <summary>
        /// Event handler to handle the click event from the button which is used to send the feedback.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The RoutedEventArgs object.</param>
        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidationResult nameResult = this.ValidateRequiredField(this.NameTextBox);
                ValidationResult emailResult = this.ValidateField(this.EmailTextBox);
                ValidationResult messageResult = this.ValidateRequiredField(this.MessageTextBox);

                // if country is not selected.
                if (string.IsNullOrEmpty(this.SelectedCountry) || this.SelectedCountry == "-- Select Country --")
                {
                    PageHelper.ShowMessage("Please select a country from the list.", true);
                }

                if (!nameResult.IsValid || !emailResult.IsValid || !messageResult.IsValid || string.IsNullOrEmpty(this.SelectedCountry) || this.SelectedCountry == "-- Select Country --")
                {
                    return;
                }

                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow == null)
                {
                    return;
                }

                NameValueCollection parameters = new NameValueCollection();
                parameters.Add("your_name", this.YourName);
                parameters.Add("country", this.SelectedCountry);
                parameters.Add("email", this.Email);
                parameters.Add("feedback", this.Message);

                if (!string.IsNullOrEmpty(mainWindow.AppSettings.Username))
                {
                    parameters.Add("username", Convert.ToBase64String(Encoding.UTF8.GetBytes(mainWindow.AppSettings.Username)));
                }

                mainWindow.Cursor = Cursors.Wait;
                mainWindow.ForceCursor = true;

                string response = WebEndpoints.PostForm("about:blank/feedback.php", parameters);

                mainWindow.Cursor = Cursors.Arrow;
                mainWindow.ForceCursor = false;

                if (string.IsNullOrEmpty(response))
                {
                    PageHelper.ShowMessage("Invalid server response.", true);
                }
                else
                {
                    try
                    {
                        XmlDocument document = new XmlDocument();
                        document.LoadXml(response);
                        XmlNode root = document.DocumentElement;

                        XmlNode statusNode = root.SelectSingleNode("status");
                        int status = int.Parse(statusNode.InnerText);

                        if (status == 1)
                        {
                            PageHelper.ShowMessage("Feedback was sent.", false);
                            this.NameTextBox.Text = "";
                            this.CountryComboBox.SelectedIndex = 0;
                            this.EmailTextBox.Text = "";
                            this.MessageTextBox.Text = "";
                        }
                        else
                        {
                            XmlNode errorNode = root.SelectSingleNode("error_description");
                            string errorDescription = errorNode.InnerText;
                            PageHelper.ShowMessage(string.Format("The server returned the following error message: \"{0}\"", errorDescription), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        PageHelper.ShowMessage(ex.Message, true);
                    }
                }
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info(ex.ToString());
            }
        }

        /// <summary>
        /// Set the property to set the nth item on tab and shows the loading overlay.
        /// </summary>
        /// <param name="order">The order on the tab.</param>
        public void SetLoadingState(int order)
        {
            this.tabOrder = order;
            this.LoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Click event handler for 'OK' button.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The RoutedEventArgs object.</param>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Validates a required text field with the first validation rule of its binding.
        /// </summary>
        /// <param name="field">The text box to validate.</param>
        private ValidationResult ValidateRequiredField(TextBox field)
        {
            Binding binding = BindingOperations.GetBinding(field, TextBox.TextProperty);
            ValidationResult result = null;

            if (binding.ValidationRules.Count > 0)
            {
                NonEmptyValidationRule requiredRule = binding.ValidationRules[0] as NonEmptyValidationRule;

                if (requiredRule != null)
                {
                    result = requiredRule.Validate(field.Text, Thread.CurrentThread.CurrentCulture);
                    ControlTemplate template = this.FindResource("ValidationTextBoxTemplate") as ControlTemplate;
                    Validation.SetErrorTemplate(field, template);
                }
            }

            return result;
        }

        /// <summary>
        /// Validates a text field with the first validation rule of its binding.
        /// </summary>
        /// <param name="field">The text box to validate.</param>
        private ValidationResult ValidateField(TextBox field)
        {
            Binding binding = BindingOperations.GetBinding(field, TextBox.TextProperty);
            ValidationResult result = null;

            if (binding.ValidationRules.Count > 0)
            {
                NonEmptyValidationRule requiredRule = binding.ValidationRules[0] as NonEmptyValidationRule;
                EmailValidationRule formatRule = binding.ValidationRules[0] as EmailValidationRule;

                if (requiredRule != null)
                {
                    result = requiredRule.Validate(field.Text, Thread.CurrentThread.CurrentCulture);
                    Validation.SetErrorTemplate(field, this.FindResource("ValidationTextBoxTemplate") as ControlTemplate);
                }
                else if (formatRule != null)
                {
                    result = formatRule.Validate(field.Text, Thread.CurrentThread.CurrentCulture);
                    Validation.SetErrorTemplate(field, this.FindResource("ValidationTextBoxTemplate") as ControlTemplate);
                }
            }

            return result;
        }

        /// <summary>
        /// A method to fetch a list of all countries from a XML file.
        /// </summary>
        /// <returns>Countries list.</returns>
        private Dictionary<string, string> LoadCountries()
        {
            Dictionary<string, string> countries = new Dictionary<string, string>();
            countries.Add("-- Select Country --", "-- Select Country --");

            try
            {
                string filePath = string.Empty;

                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    filePath = Path.Combine(mainWindow.AppSettings.InstallFolder, "iso_3166-1_list_en.xml");
                }

                XmlReader reader = XmlReader.Create(filePath);
                XDocument document = XDocument.Load(reader);
                reader.Close();

                IEnumerable<XElement> entries = from entry in document.Descendants("ISO_3166-1_Entry")
                                                select entry;

                foreach (XElement entry in entries)
                {
                    if (entry.Element("ISO_3166-1_Country_name") != null && entry.Element("ISO_3166-1_Alpha-2_Code_element") != null)
                    {
                        string name = entry.Element("ISO_3166-1_Country_name").Value;
                        string code = entry.Element("ISO_3166-1_Alpha-2_Code_element").Value;
                        countries[code] = name;
                    }
                }
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info(ex.ToString());
            }

            return countries;
        }

        #region Temporary user control UI implementation

        /// <summary>
        /// Creates a delegate for an event handler of this page.
        /// </summary>
        /// <param name="delegateType">The delegate type.</param>
        /// <param name="handler">The handler method name.</param>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0"), System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate CreateDelegate(System.Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        #endregion Temporary user control UI implementation
    }
}
