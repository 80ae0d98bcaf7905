/*
 * Implements the dialog window behind CustomMessageBox: each constructor fills in message, caption
 * and the optional application icon, then shows the requested buttons and, in most overloads, a
 * system icon. The Message setter turns <Bold>…</Bold> markers into bold runs, and the button
 * caption setters add an underscore access key. Each button click stores its MessageBoxResult in
 * Result and closes the window, which callers read after ShowDialog returns. In the validation
 * overload OK starts disabled and the TextChanged handler re-enables it only while the input text
 * equals ValidationString.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace milador.evvodor
{
  internal partial class CustomMessageBoxWindow : Window
  {
    #region construction
    /// <summary>
    /// InitializeComponent must run first, since every following line uses controls it creates from
    /// the XAML.
    /// </summary>
    internal CustomMessageBoxWindow(string message)
    {
      this.InitializeComponent();
      this.Message = message;
      this.Image_MessageBox.Visibility = Visibility.Collapsed;
      if (CustomMessageBox.AppIcon != null)
        this.Icon = CustomMessageBox.AppIcon;
      this.DisplayButtons(MessageBoxButton.OK);
    }

    internal CustomMessageBoxWindow(string message, string caption)
    {
      this.InitializeComponent();
      this.Message = message;
      this.Caption = caption;
      this.Image_MessageBox.Visibility = Visibility.Collapsed;
      if (CustomMessageBox.AppIcon != null)
        this.Icon = CustomMessageBox.AppIcon;
      this.DisplayButtons(MessageBoxButton.OK);
    }

    internal CustomMessageBoxWindow(string message, string caption, MessageBoxButton button)
    {
      this.InitializeComponent();
      this.Message = message;
      this.Caption = caption;
      this.Image_MessageBox.Visibility = Visibility.Collapsed;
      if (CustomMessageBox.AppIcon != null)
        this.Icon = CustomMessageBox.AppIcon;
      this.DisplayButtons(button);
    }

    internal CustomMessageBoxWindow(string message, string caption, MessageBoxImage image)
    {
      this.InitializeComponent();
      this.Message = message;
      this.Caption = caption;
      if (CustomMessageBox.AppIcon != null)
        this.Icon = CustomMessageBox.AppIcon;
      DisplayButtons(MessageBoxButton.OK);
      this.DisplayImage(image);
    }

    internal CustomMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
      this.InitializeComponent();
      this.Message = message;
      this.Caption = caption;
      this.Image_MessageBox.Visibility = Visibility.Collapsed;
      if (CustomMessageBox.AppIcon != null)
        this.Icon = CustomMessageBox.AppIcon;
      this.DisplayButtons(button);
      this.DisplayImage(image);
    }

    /// <summary>
    /// When validationString is non-empty the input box is made visible and focused, OK is
    /// disabled, and the string is kept for TextBox_ValidationInput_TextChanged to compare against.
    /// </summary>
    internal CustomMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image, string validationString)
    {
      this.InitializeComponent();
      this.Message = message;
      this.Caption = caption;
      Image_MessageBox.Visibility = Visibility.Collapsed;
      if (!String.IsNullOrEmpty(validationString))
      {
        TextBox_ValidationInput.Visibility = Visibility.Visible;
        TextBox_ValidationInput.Focus();
        Button_OK.IsEnabled = false;
        ValidationString = validationString;
      }
      if (CustomMessageBox.AppIcon != null)
        this.Icon = CustomMessageBox.AppIcon;
      this.DisplayButtons(button);
      this.DisplayImage(image);
    }
    #endregion

    #region visual
    internal string Caption
    {
      get { return Title; }
      set { Title = value; }
    }

    internal string Message
    {
      get { return TextBlock_Message.Text; }
      // The text is split into inlines only when it contains both "<Bold>" and "</Bold>";
      // otherwise it is set as plain Text. Example: "a<Bold>b</Bold>c" adds "a", a bold run "b",
      // then "c". If anything throws, the raw string, markers included, is assigned as Text, which
      // replaces any inlines already added.
      set
      {
        try
        {
          if (!String.IsNullOrEmpty(value) && value.Contains("<Bold>") && value.Contains("</Bold>"))
          {
            var part = value;
            var i = 0;
            while ((i = part.IndexOf("<Bold>")) >= 0)
            {
              // Text before the tag is added only when there is some, so a message starting with
              // "<Bold>" adds no empty inline.
              if (i > 0)
              {
                TextBlock_Message.Inlines.Add(part.Substring(0, i));
              }
              part = part.Substring(i + "<Bold>".Length);
              // Testing for > 0 means an empty "<Bold></Bold>" pair adds no run; a missing closing
              // tag (-1) leaves the rest to be scanned for the next "<Bold>" and finally added as
              // plain text.
              if ((i = part.IndexOf("</Bold>")) > 0)
              {
                TextBlock_Message.Inlines.Add(new Run(part.Substring(0, i)) { FontWeight = FontWeights.Bold });
              }
              if (i >= 0)
              {
                part = part.Substring(i + "</Bold>".Length);
              }
            }
            if (part.Length > 0)
            {
              TextBlock_Message.Inlines.Add(part);
            }
          }
          else
          {
            TextBlock_Message.Text = value;
          }
        }
        catch (Exception)
        {
          TextBlock_Message.Text = value;
        }
      }
    }

    internal string OkButtonText
    {
      get { return Label_Ok.Content.ToString(); }
      set { Label_Ok.Content = value.TryAddKeyboardAccellerator(); }
    }

    internal string CancelButtonText
    {
      get { return Label_Cancel.Content.ToString(); }
      set { Label_Cancel.Content = value.TryAddKeyboardAccellerator(); }
    }

    internal string YesButtonText
    {
      get { return Label_Yes.Content.ToString(); }
      set { Label_Yes.Content = value.TryAddKeyboardAccellerator(); }
    }

    internal string NoButtonText
    {
      get { return Label_No.Content.ToString(); }
      set { Label_No.Content = value.TryAddKeyboardAccellerator(); }
    }

    /// <summary>
    /// Stays MessageBoxResult.None, the enum default, until one of the four click handlers sets it.
    /// </summary>
    public MessageBoxResult Result { set; get; }

    /// <summary>
    /// Shows exactly the buttons of the requested set and collapses the rest; focus starts on OK
    /// for OK and OKCancel, and on No for YesNo and YesNoCancel. Any other value gets the OK-only
    /// layout.
    /// </summary>
    private void DisplayButtons(MessageBoxButton button)
    {
      switch (button)
      {
        case MessageBoxButton.OKCancel:
          this.Button_OK.Visibility = Visibility.Visible;
          Button_OK.Focus();
          this.Button_Cancel.Visibility = Visibility.Visible;
          this.Button_Yes.Visibility = Visibility.Collapsed;
          this.Button_No.Visibility = Visibility.Collapsed;
          break;
        case MessageBoxButton.YesNo:
          this.Button_Yes.Visibility = Visibility.Visible;
          this.Button_No.Visibility = Visibility.Visible;
          Button_No.Focus();
          this.Button_OK.Visibility = Visibility.Collapsed;
          this.Button_Cancel.Visibility = Visibility.Collapsed;
          break;
        case MessageBoxButton.YesNoCancel:
          this.Button_Yes.Visibility = Visibility.Visible;
          this.Button_No.Visibility = Visibility.Visible;
          Button_No.Focus();
          this.Button_Cancel.Visibility = Visibility.Visible;
          this.Button_OK.Visibility = Visibility.Collapsed;
          break;
        default:
          this.Button_OK.Visibility = Visibility.Visible;
          Button_OK.Focus();
          this.Button_Yes.Visibility = Visibility.Collapsed;
          this.Button_No.Visibility = Visibility.Collapsed;
          this.Button_Cancel.Visibility = Visibility.Collapsed;
          break;
      }
    }

    /// <summary>
    /// Maps the requested image to a System.Drawing system icon and shows it. Hand, Stop,
    /// Exclamation and Asterisk share values with Error, Warning and Information and so hit those
    /// cases; None or any other value falls back to Information.
    /// </summary>
    private void DisplayImage(MessageBoxImage image)
    {
      System.Drawing.Icon ico;
      switch (image)
      {
        case MessageBoxImage.Warning:
          ico = SystemIcons.Warning;
          break;
        case MessageBoxImage.Error:
          ico = SystemIcons.Error;
          break;
        case MessageBoxImage.Information:
          ico = SystemIcons.Information;
          break;
        case MessageBoxImage.Question:
          ico = SystemIcons.Question;
          break;
        default:
          ico = SystemIcons.Information;
          break;
      }
      this.Image_MessageBox.Source = ico.ToImageSource();
      this.Image_MessageBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Result is set before Close so it is in place when ShowDialog returns to the caller.
    /// </summary>
    private void Button_OK_Click(object sender, RoutedEventArgs e)
    {
      this.Result = MessageBoxResult.OK;
      this.Close();
    }

    private void Button_Cancel_Click(object sender, RoutedEventArgs e)
    {
      this.Result = MessageBoxResult.Cancel;
      this.Close();
    }

    private void Button_Yes_Click(object sender, RoutedEventArgs e)
    {
      this.Result = MessageBoxResult.Yes;
      this.Close();
    }

    private void Button_No_Click(object sender, RoutedEventArgs e)
    {
      this.Result = MessageBoxResult.No;
      this.Close();
    }
    #endregion

    #region validation input
    string ValidationString { get; set; }

    /// <summary>
    /// Runs on every text change: OK is enabled when no ValidationString is set, or when the typed
    /// text matches it exactly and case-sensitively ("ABC" does not match "abc"); any other text
    /// disables OK again.
    /// </summary>
    private void TextBox_ValidationInput_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (String.IsNullOrEmpty(ValidationString))
      {
        Button_OK.IsEnabled = true;
        return;
      }
      if (!String.IsNullOrEmpty(TextBox_ValidationInput.Text) && TextBox_ValidationInput.Text == ValidationString)
      {
        Button_OK.IsEnabled = true;
        return;
      }
      Button_OK.IsEnabled = false;
    }
    #endregion
  }

  #region converter
  internal static class Util
  {
    /// <summary>
    /// Converts a System.Drawing icon to a WPF image through its handle; Int32Rect.Empty takes the
    /// whole icon.
    /// </summary>
    internal static ImageSource ToImageSource(this Icon icon)
    {
      return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty,
        BitmapSizeOptions.FromEmptyOptions());
    }

    /// <summary>
    /// Prefixes an underscore so WPF uses the first character as the access key, e.g. "Yes" becomes
    /// "_Yes" for Alt+Y; text that already contains an underscore anywhere is returned unchanged.
    /// input must be non-null, since Contains is called on it.
    /// </summary>
    internal static string TryAddKeyboardAccellerator(this string input)
    {
      if (input.Contains("_"))
      {
        return input;
      }
      return "_" + input;
    }
  }
  #endregion

}
