using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using milador.evvodor.validation;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls {
	/// <summary>
	/// Interaction logic for IPAddressControl.xaml
	/// </summary>
	public partial class IPAddressControl : UserControl, IDataErrorInfo, IValidationRuleResultCallback {
		/// <summary>
		/// registers DependencyProperty Value1, property of this control
		/// </summary>
		public static DependencyProperty Value1Property = DependencyProperty.Register("Value1", typeof(int),
															typeof(IPAddressControl));
		/// <summary>
		/// registers DependencyProperty Value2, property of this control
		/// </summary>
		public static DependencyProperty Value2Property = DependencyProperty.Register("Value2", typeof(int),
															typeof(IPAddressControl));
		/// <summary>
		/// registers DependencyProperty Value3, property of this control
		/// </summary>
		public static DependencyProperty Value3Property = DependencyProperty.Register("Value3", typeof(int),
															typeof(IPAddressControl));
		/// <summary>
		/// registers DependencyProperty Value4, property of this control
		/// </summary>
		public static DependencyProperty Value4Property = DependencyProperty.Register("Value4", typeof(int),
															typeof(IPAddressControl));
		/// <summary>
		/// registers DependencyProperty IsReadOnly, property of this control
		/// </summary>
		public static DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool),
															typeof(IPAddressControl));

		/// <summary>
		/// registers DependencyProperty HasErrors, property of this control
		/// </summary>
		public static DependencyProperty HasErrorsProperty = DependencyProperty.Register("HasErrors", typeof(bool),
															typeof(IPAddressControl));
		/// <summary>
		/// Value1 Property, of type int
		/// </summary>
		public int Value1 {
			get { return (int)GetValue(Value1Property); }
			set { SetValue(Value1Property, value); }
		}
		/// <summary>
		/// Value2 Property, of type int
		/// </summary>
		public int Value2 {
			get { return (int)GetValue(Value2Property); }
			set { SetValue(Value2Property, value); }
		}
		/// <summary>
		/// Value3 Property, of type int
		/// </summary>
		public int Value3 {
			get { return (int)GetValue(Value3Property); }
			set { SetValue(Value3Property, value); }
		}
		/// <summary>
		/// Value4 Property, of type int
		/// </summary>
		public int Value4 {
			get { return (int)GetValue(Value4Property); }
			set { SetValue(Value4Property, value); }
		}

		/// <summary>
		/// IsReadOnly Property, of type bool
		/// </summary>
		public bool IsReadOnly {
			get { return (bool)GetValue(IsReadOnlyProperty); }
			set { SetValue(IsReadOnlyProperty, value); }
		}

		/// <summary>
		/// HasErrors Property, of type bool
		/// </summary>
		public bool HasErrors {
			get { return (bool)GetValue(HasErrorsProperty); }
			set { SetValue(HasErrorsProperty, value); }
		}

		/// <summary>
		/// Error text per property name, filled by both the indexer and ValidationRuleResult.
		/// HasErrors stays true while any entry remains.
		/// </summary>
		private readonly Dictionary<string, object> _errors = new Dictionary<string, object>();

		/// <summary>
		/// constructor of IPAddressControl
		/// </summary>
		public IPAddressControl() {
			this.InitializeComponent();
			this.Value1 = 0;
			this.Value2 = 0;
			this.Value3 = 0;
			this.Value4 = 0;
			this.IsReadOnly = false;
		}

		#region IDataErrorInfo Members

		/*
Indexer used to validate data fields, primary entry location, called by Validated Binding automatically
		*/
		public string this[string columnname] {
			// Each TextBox binding with ValidatesOnDataErrors calls this for Value1 to Value4. The
			// valid range is 0 to 255 inclusive: -1 gives the below-min text with "0", and 256
			// gives the above-max text with "255".
			get {
				object returnValue = null;

				// Any other name matches no case, so it returns null and clears a stored entry
				// under that name.
				switch (columnname) {
				case "Value1":
#region Value
					if (this.Value1 < 0) {
						returnValue = CultureAwareString.Create("error.entered.value.below.min", "0").StringRepresentation;
					} else if (this.Value1 > 255) {
						returnValue = CultureAwareString.Create("error.entered.value.above.max", "255").StringRepresentation;
					}
#endregion

					break;
				case "Value2":
#region Value
					if (this.Value2 < 0) {
						returnValue = CultureAwareString.Create("error.entered.value.below.min", "0").StringRepresentation;
					} else if (this.Value2 > 255) {
						returnValue = CultureAwareString.Create("error.entered.value.above.max", "255").StringRepresentation;
					}
#endregion

					break;
				case "Value3":
#region Value
					if (this.Value3 < 0) {
						returnValue = CultureAwareString.Create("error.entered.value.below.min", "0").StringRepresentation;
					} else if (this.Value3 > 255) {
						returnValue = CultureAwareString.Create("error.entered.value.above.max", "255").StringRepresentation;
					}
#endregion

					break;
				case "Value4":
#region Value
					if (this.Value4 < 0) {
						returnValue = CultureAwareString.Create("error.entered.value.below.min", "0").StringRepresentation;
					} else if (this.Value4 > 255) {
						returnValue = CultureAwareString.Create("error.entered.value.above.max", "255").StringRepresentation;
					}
#endregion

					break;
				default:
					break;
				}

				// Storing or clearing per name keeps the other fields' errors, so HasErrors
				// reflects all four boxes, not only the one just checked.
				if (returnValue != null)
					_errors[columnname] = returnValue;
				else {
					if (_errors.ContainsKey(columnname))
						_errors.Remove(columnname);
				}
				this.HasErrors = (_errors.Count > 0);

				// Null tells the binding the value is valid.
				return returnValue != null ? returnValue.ToString() : null;

			}
		}

		/// <summary>
		/// implements IDataErrorInfo validation, only informational use
		/// </summary>
		/// <value></value>
		public string Error {
			// Summary only: with two stored errors this returns "2 errors.", and with none it
			// returns null.
			get {
				if (_errors.Count > 0)
					return _errors.Count.ToString() + " errors.";
				return null;
			}
		}

		#endregion

		#region IValidationRuleResultCallback Members

		/// <summary>
		/// ValidationRuleResult callback, called from ValidatingRule
		/// </summary>
		public void ValidationRuleResult(string propertyName, ValidationResult result) {

			// This shares _errors with the indexer, so a rule result and a range check for the
			// same name overwrite each other, and the later call wins.
			string lookupKey = propertyName;
			// An invalid result needs a non-null ErrorContent, or ToString throws.
			object returnValue = result.IsValid ? null : result.ErrorContent.ToString();

			if (returnValue != null)
				_errors[lookupKey] = returnValue;
			else {
				if (_errors.ContainsKey(lookupKey))
					_errors.Remove(lookupKey);
			}
			this.HasErrors = (_errors.Count > 0);
		}

		#endregion
	}
}
