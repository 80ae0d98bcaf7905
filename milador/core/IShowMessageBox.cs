using System.Windows;

namespace milador.core
{
    /// <summary>
    /// Shows message boxes for code that cannot reference the application's own box, e.g.
    /// RelayCommand. The application installs its implementation in
    /// RelayCommand.ShowMessageBoxProvider.
    /// </summary>
    public interface IShowMessageBox
    {
        MessageBoxResult ShowError(string message, MessageBoxButton buttons = MessageBoxButton.OK);

        MessageBoxResult ShowInfo(string message, MessageBoxButton buttons = MessageBoxButton.OK);

        /// <summary>
        /// Warning with Yes/No/Cancel and the default "are you sure" question appended.
        /// </summary>
        MessageBoxResult ShowWarnYNC(string message);

        MessageBoxResult ShowWarnYNC(string message, string areYouSureSuffix);
    }
}
