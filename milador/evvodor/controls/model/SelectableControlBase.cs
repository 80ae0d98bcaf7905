/*
 * Abstract base for selectable custom control models, adding a change-notifying IsSelected flag
 * plus a settable view control and display name.
 */
using System.Windows.Controls;
using milador.core;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
	internal abstract class SelectableControlBase : ACustomControlModel, ISelectableControl
	{
		private bool _isSelected;

		protected SelectableControlBase(string name, bool baseVisibility) : base(name, baseVisibility)
		{
		}

		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetNotifyValue(ref _isSelected, value); }
		}

		public UserControl Control { get; set; }
		public CultureAwareString ControlName { get; set; }
	}
}
