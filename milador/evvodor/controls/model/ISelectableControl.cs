using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
	/// <summary>
	/// Basic interface for a control which can be
	/// rendered with a tab control.
	/// </summary>
	internal interface ISelectableControl
	{
		/// <summary>
		/// Whether this control is the selected one in its tab control.
		/// </summary>
		bool IsSelected
		{
			get;
			set;
		}

		System.Windows.Controls.UserControl Control
		{
			get;
			set;
		}

		CultureAwareString ControlName
		{
			get;
			set;
		}

	}
}
