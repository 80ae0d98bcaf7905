/*
 * Shows an exception and its chain of inner exceptions by nesting one copy of this control per
 * inner exception inside contentGrid, rebuilt whenever the data context changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace milador.evvodor.controls.view
{
    /// <summary>
    /// Interaction logic for ShowExceptionControl.xaml
    /// </summary>
    public partial class ShowExceptionControl : UserControl
    {
        #region instance methods
        public ShowExceptionControl()
        {
            InitializeComponent();
            DataContextChanged += new DependencyPropertyChangedEventHandler(ShowExceptionControl_DataContextChanged);
        }

        void ShowExceptionControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Walks backwards so RemoveAt doesn't shift the indexes still to be visited, clearing
            // the nested control left by a previous data context.
            for (int i = contentGrid.Children.Count - 1; i >= 0; i--)
                if (contentGrid.Children[i] is ShowExceptionControl) contentGrid.Children.RemoveAt(i);
            Exception ex = this.DataContext as Exception;
            if (ex == null || ex.InnerException==null) return;

            Exception exInner = ex.InnerException;

            ShowExceptionControl showExControl = new ShowExceptionControl();
            contentGrid.Children.Add(showExControl);
            Grid.SetColumn(showExControl, 0);
            Grid.SetColumnSpan(showExControl, 3);
            Grid.SetRow(showExControl, 2);

            // Assigning the child's data context fires its own handler, which nests the next inner
            // exception in turn.
            showExControl.DataContext=exInner; 


        }
        #endregion
    }
}
