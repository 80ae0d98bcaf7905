/*
 * Shows modal message boxes built from CustomMessageBoxWindow and returns the button the user
 * pressed. Every Show* overload creates the window inside a delegate passed to
 * UiDispatcherHolder.Instance.BlockingUiExecute, calls ShowDialog and reads the window's Result
 * once the dialog has closed. ShowError, ShowInfo, ShowWarnYNC and ShowWarningValidation first
 * look up the application name and button captions through CultureAwareString. They also translate
 * a message starting with "#CAW:" the same way, then hand off to those overloads.
 * CustomMessageBoxImpl wraps the static methods as an IShowMessageBox, and the static constructor
 * installs it as RelayCommand's provider.
 */
using milador.core;
using milador.evvodor.viewTypes;
using milador.framework;

using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace milador.evvodor
{
  /// <summary>
  /// Adapter that lets code written against IShowMessageBox reach the static CustomMessageBox
  /// methods; each member forwards its arguments unchanged, apart from the one-argument
  /// ShowWarnYNC.
  /// </summary>
  public class CustomMessageBoxImpl : IShowMessageBox
  {
    public MessageBoxResult ShowError(string message, MessageBoxButton buttons = MessageBoxButton.OK)
    {
      return CustomMessageBox.ShowError(message, buttons);
    }

    public MessageBoxResult ShowInfo(string message, MessageBoxButton buttons = MessageBoxButton.OK)
    {
      return CustomMessageBox.ShowInfo(message, buttons);
    }

    public MessageBoxResult ShowWarnYNC(string message)
    {
      // Passes the same "#CAW:"-prefixed suffix key that the static ShowWarnYNC uses as its
      // default, so both call forms append the same localized question.
      return CustomMessageBox.ShowWarnYNC(message, "#CAW:question.are.you.sure");
    }

    public MessageBoxResult ShowWarnYNC(string message, string areYouSureSuffix)
    {
      return CustomMessageBox.ShowWarnYNC(message, areYouSureSuffix);
    }
  }

  public static class CustomMessageBox
  {
    /// <summary>
    /// Optional window icon; each CustomMessageBoxWindow constructor copies it to the window's Icon
    /// only when it is non-null, so it must be set before a box is created to take effect for that
    /// box.
    /// </summary>
    public static BitmapImage AppIcon { get; set; }

    /// <summary>
    /// A static constructor runs before the first access to any static member, so
    /// RelayCommand.ShowMessageBoxProvider is set only once some code has touched CustomMessageBox,
    /// for example by setting AppIcon or calling a Show method.
    /// </summary>
    static CustomMessageBox()
    {
      RelayCommand.ShowMessageBoxProvider = new CustomMessageBoxImpl();
    }

    #region Show
    public static MessageBoxResult Show(string messageBoxText)
    {
      // ShowDialog blocks until the window closes, so Result holds the value set by the clicked
      // button's handler; if the window is closed without a button, Result stays
      // MessageBoxResult.None, the enum's default.
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText);
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult Show(string messageBoxText, string caption)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption);
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult Show(Window owner, string messageBoxText)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        // Owner is assigned in the initializer, before ShowDialog, so the dialog opens as a window
        // owned by owner.
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText) { Owner = owner };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption) { Owner = owner };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, button);
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, button, icon);
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowOK(string messageBoxText, string caption, string okButtonText)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        // The caption goes through the OkButtonText setter, which adds a leading underscore access
        // key unless the text already contains an underscore.
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OK) { OkButtonText = okButtonText };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowOK(string messageBoxText, string caption, string okButtonText, MessageBoxImage icon)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OK, icon) { OkButtonText = okButtonText };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowOKCancel(string messageBoxText, string caption, string okButtonText, string cancelButtonText)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        // OKCancel shows only the OK and Cancel buttons, so only those two captions are set here.
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel)
        {
          OkButtonText = okButtonText,
          CancelButtonText = cancelButtonText
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowOKCancel(string messageBoxText, string caption, string okButtonText, string cancelButtonText, MessageBoxImage icon)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel, icon)
        {
          OkButtonText = okButtonText,
          CancelButtonText = cancelButtonText
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowYesNo(string messageBoxText, string caption, string yesButtonText, string noButtonText)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo)
        {
          YesButtonText = yesButtonText,
          NoButtonText = noButtonText
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowYesNo(string messageBoxText, string caption, string yesButtonText, string noButtonText, MessageBoxImage icon)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo, icon)
        {
          YesButtonText = yesButtonText,
          NoButtonText = noButtonText
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowYesNoCancel(string messageBoxText, string caption, string yesButtonText, string noButtonText, string cancelButtonText)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNoCancel)
        {
          YesButtonText = yesButtonText,
          NoButtonText = noButtonText,
          CancelButtonText = cancelButtonText
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }

    public static MessageBoxResult ShowYesNoCancel(string messageBoxText, string caption, string yesButtonText, string noButtonText, string cancelButtonText, MessageBoxImage icon)
    {
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNoCancel, icon)
        {
          YesButtonText = yesButtonText,
          NoButtonText = noButtonText,
          CancelButtonText = cancelButtonText
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }


    /// <summary>
    /// Builds a Yes/No/Cancel warning captioned with the localized "app.name". The message and the
    /// suffix are each translated when they start with "#CAW:" by passing the rest of the string,
    /// after the five-character prefix, to CultureAwareString. A non-empty suffix is appended after
    /// a blank line: message "Delete?" with suffix "Sure?" becomes "Delete?\n\nSure?". Passing null
    /// or "" as suffix leaves the message alone.
    /// </summary>
    public static MessageBoxResult ShowWarnYNC(string message, string areYouSureSuffix = "#CAW:question.are.you.sure")
    {
      var caption = new CultureAwareString("app.name").StringRepresentation;
      var txtYes = new CultureAwareString("basics.yes").StringRepresentation;
      var txtNo = new CultureAwareString("basics.no").StringRepresentation;
      var txtCancel = new CultureAwareString("basics.cancel").StringRepresentation;
      // The null/empty check guards StartsWith; a message without the prefix is shown as given.
      if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:"))
      {
        message = new CultureAwareString(message.Substring(5)).StringRepresentation;
      }
      if (!string.IsNullOrEmpty(areYouSureSuffix))
      {
        if (areYouSureSuffix.StartsWith("#CAW:"))
        {
          areYouSureSuffix = new CultureAwareString(areYouSureSuffix.Substring(5)).StringRepresentation;
        }
        message += "\n\n" + areYouSureSuffix;
      }
      return ShowYesNoCancel(message, caption, txtYes, txtNo, txtCancel, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Shows an error box with localized caption and button texts, translating a "#CAW:" message
    /// first. The buttons argument picks the overload; any value other than YesNo, YesNoCancel and
    /// OKCancel, including the default OK, gives a single OK button. All captions are looked up
    /// even when only some are shown.
    /// </summary>
    public static MessageBoxResult ShowError(string message, MessageBoxButton buttons = MessageBoxButton.OK)
    {
      var caption = new CultureAwareString("app.name").StringRepresentation;
      var txtYes = new CultureAwareString("basics.yes").StringRepresentation;
      var txtNo = new CultureAwareString("basics.no").StringRepresentation;
      var txtCancel = new CultureAwareString("basics.cancel").StringRepresentation;
      var txtOk = new CultureAwareString("basics.ok").StringRepresentation;
      if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:"))
      {
        message = new CultureAwareString(message.Substring(5)).StringRepresentation;
      }
      // MessageBoxImage.Hand has the same numeric value as MessageBoxImage.Error, so DisplayImage
      // takes its Error case and shows SystemIcons.Error.
      MessageBoxImage img = MessageBoxImage.Hand;
      switch (buttons)
      {
        case MessageBoxButton.YesNo:
          return ShowYesNo(message, caption, txtYes, txtNo, img);
        case MessageBoxButton.YesNoCancel:
          return ShowYesNoCancel(message, caption, txtYes, txtNo, txtCancel, img);
        case MessageBoxButton.OKCancel:
          return ShowOKCancel(message, caption, txtOk, txtCancel, img);
        default:
          return ShowOK(message, caption, txtOk, img);
      }
    }

    /// <summary>
    /// Same routing as ShowError, but with the Information image, which DisplayImage maps to
    /// SystemIcons.Information.
    /// </summary>
    public static MessageBoxResult ShowInfo(string message, MessageBoxButton buttons = MessageBoxButton.OK)
    {
      var caption = new CultureAwareString("app.name").StringRepresentation;
      var txtYes = new CultureAwareString("basics.yes").StringRepresentation;
      var txtNo = new CultureAwareString("basics.no").StringRepresentation;
      var txtCancel = new CultureAwareString("basics.cancel").StringRepresentation;
      var txtOk = new CultureAwareString("basics.ok").StringRepresentation;
      if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:"))
      {
        message = new CultureAwareString(message.Substring(5)).StringRepresentation;
      }
      MessageBoxImage img = MessageBoxImage.Information;
      switch (buttons)
      {
        case MessageBoxButton.YesNo:
          return ShowYesNo(message, caption, txtYes, txtNo, img);
        case MessageBoxButton.YesNoCancel:
          return ShowYesNoCancel(message, caption, txtYes, txtNo, txtCancel, img);
        case MessageBoxButton.OKCancel:
          return ShowOKCancel(message, caption, txtOk, txtCancel, img);
        default:
          return ShowOK(message, caption, txtOk, img);
      }
    }

    /// <summary>
    /// Shows an OK/Cancel warning whose OK button the window disables until the user types
    /// validationString exactly into its input box; both strings are translated first when they
    /// start with "#CAW:". With a null or empty validationString the window neither shows the input
    /// box nor disables OK.
    /// </summary>
    public static MessageBoxResult ShowWarningValidation(string message, string validationString)
    {
      // These lookups and translations run on the calling thread before BlockingUiExecute; only
      // the window creation and ShowDialog run inside the delegate.
      var appName = new CultureAwareString("app.name").StringRepresentation;
      var txtCancel = new CultureAwareString("basics.cancel").StringRepresentation;
      var txtOk = new CultureAwareString("basics.ok").StringRepresentation;
      if (!string.IsNullOrEmpty(message) && message.StartsWith("#CAW:"))
      {
        message = new CultureAwareString(message.Substring(5)).StringRepresentation;
      }
      if (!string.IsNullOrEmpty(validationString) && validationString.StartsWith("#CAW:"))
      {
        validationString = new CultureAwareString(validationString.Substring(5)).StringRepresentation;
      }
      return UiDispatcherHolder.Instance.BlockingUiExecute(() =>
      {
        var msgBoxWindow = new CustomMessageBoxWindow(message, appName, MessageBoxButton.OKCancel, MessageBoxImage.Warning, validationString)
        {
          OkButtonText = txtOk,
          CancelButtonText = txtCancel
        };
        msgBoxWindow.ShowDialog();
        return msgBoxWindow.Result;
      });
    }
    #endregion

  }
}
