/*
 * Callback contract receiving a WPF ValidationResult with its property name.
 */
using System.Windows.Controls;

namespace milador.evvodor.validation
{
	public interface IValidationRuleResultCallback
	{
		void ValidationRuleResult( string propertyName, ValidationResult result );
	}
}
