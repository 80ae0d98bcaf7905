using System;
using System.Linq;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Provides a CommProtException with additional communication info.
    /// </summary>
    public class CommProtException : Exception
    {
        #region Private fields

        private readonly ACommProtBase _commProt;

        #endregion Private fields

        #region Public properties

        /// <summary>
        /// Additional information
        /// </summary>
        public string AdditionalInfo { get; internal set; }

        /// <summary>
        /// Gets the optional format parameters in an array.
        /// May contain zero or more arguments.
        /// </summary>
        /// <value>
        /// The string format params.
        /// </value>
        public object[] StringFormatParams { get; internal set; }

        /// <summary>
        /// The device the error occured.
        /// </summary>
        public Device Device { get; internal set; }

        #endregion Public properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CommProtException" /> class.
        /// </summary>
        /// <param name="commProt">
        /// Reference to base class
        /// <see cref="ACommProtBase"/>
        /// ; may be null.
        /// Used to translate the message.
        /// </param>
        /// <param name="message">Exception message; may contain string format
        /// placeholders. These placeholders can be filled by the
        /// parameter <paramref name="stringFormatParams"/>.</param>
        /// <param name="stringFormatParams">
        /// Parameters to fill the format placeholders in parameter
        /// <paramref name="message"/>.
        /// </param>
        public CommProtException(
            ACommProtBase commProt,
            string message,
            params object[] stringFormatParams)
            : base(message)
        {
            // The protocol object is kept only to localize the message each time Message is read.
            _commProt = commProt;
            // Device stays null here; derived exceptions set it when the failing device is known.
            Device = null;
            StringFormatParams = stringFormatParams;
            AdditionalInfo = null;
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CommProtException" /> class.
        /// </summary>
        /// <param name="commProt">Reference to base class
        /// <see cref="ACommProtBase"/>; may be null; used to translate the 
        /// message.</param>
        /// <param name="message">Exception message; may contain string format
        /// placeholders. These placeholders can be filled by the
        /// parameter <paramref name="stringFormatParams" />.</param>
        /// <param name="cmd">The command, that made the communication 
        /// possibly fail. Will be shown with the exception message for 
        /// reference.</param>
        /// <param name="response">The failed / bad response of the communication
        /// partner. Will be shown with the exception message for reference.</param>
        /// <param name="stringFormatParams">
        /// Parameters to fill the format placeholders in parameter
        /// <paramref name="message"/>.
        /// </param>
        public CommProtException(
            ACommProtBase commProt,
            string message,
            byte cmd,
            byte[] response,
            object[] stringFormatParams = null)
            : this(commProt, message, stringFormatParams)
        {
            // Fill AdditionalInfo with a line consisting of cmd and response.
            if (response != null)
            {
                // Command and response bytes are written as two-digit lowercase hex, e.g. cmd 0x0A
                // with response {0xFF, 0x01} gives "0a: ff 01".
                System.Text.StringBuilder sbResponse = new System.Text.StringBuilder();
                // Add command to AdditionalInfo, too.
                sbResponse.Append(string.Format("{0:x2}: ", cmd));
                // AdditionalInfo stays null when response is null, so the command alone is never
                // shown.
                foreach (byte b in response)
                {
                    sbResponse.Append(string.Format("{0:x2} ", b));
                }
                // TrimEnd drops the space left after the last byte; an empty response leaves just
                // "0a:" because the colon's trailing space is trimmed too.
                AdditionalInfo = sbResponse.ToString().TrimEnd();
            }
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Gets a message that describes the current exception. 
        /// The message will be translated with resources in base class
        /// <see cref="_commProt"/> if resources are known.
        /// Additional information will be appended in enclosing square brackets.
        /// </summary>
        /// <value>
        /// The error message that explains the reason for the exception, or an
        /// empty string("").
        /// </value>
        public override string Message
        {
            get
            {
                // Starts from the untranslated text so the message still reads when no protocol
                // object is available for translation.
                string message = base.Message;

                if (_commProt != null)
                {
                    // The localized text replaces the raw message, so format placeholders must
                    // survive translation for the formatting below to apply.
                    message = _commProt.LocalizeString(base.Message);
                }

                if (StringFormatParams != null)
                {
                    // Check for string format.
                    // If empty, Format will throw exception which should be caught.
                    // If filled, use it.
                    bool formatFailed = true;
                    // A message without "{" is never passed to string.Format, so its parameters
                    // are always appended in brackets instead.
                    if (message.Contains("{"))
                    {
                        // string.Format throws FormatException when a placeholder index exceeds
                        // the parameter count or braces are unbalanced; the exception is swallowed
                        // so reading Message never throws, and the fallback appends the
                        // parameters.
                        try
                        {
                            message = string.Format(message, StringFormatParams);
                            formatFailed = false;
                        }
                        catch
                        { }
                    }

                    if (formatFailed)
                    {
                        // Unformatted: append parameters.
                        foreach (object param in StringFormatParams)
                        {
                            // A null entry in StringFormatParams is appended as empty brackets.
                            message += " [" + Convert.ToString(param) + "]";
                        }
                    }
                }

                // Append AdditionalInfo only if it isn't null.
                if (AdditionalInfo != null)
                {
                    // Example: message "Timeout" with cmd 0x1F and response {0x02, 0xA0} yields
                    // "Timeout [1f: 02 a0]".
                    return message + " [" + AdditionalInfo + "]";
                }
                else
                {
                    return message;
                }
            }
        }

        #endregion Public methods
    }

    /// <summary>
    /// Provides an exception class for dead devices (a device, that was 
    /// created on base of the device list but for which no serial can
    /// be read.
    /// </summary>
    public class CommProtExceptionDeviceDead : CommProtException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CommProtExceptionDeviceDead" /> class.
        /// </summary>
        /// <param name="commProt">
        /// Reference to base class
        /// <see cref="ACommProtBase" />
        /// ; may be null.
        /// Used to translate the message.
        /// </param>
        /// <param name="message">Exception message.</param>
        public CommProtExceptionDeviceDead(ACommProtBase commProt, string message)
            : base(commProt, message)
        {
        }
        #endregion Constructors
    }

    /// <summary>
    /// Signals that the device at a known position now reports a different serial than before.
    /// </summary>
    public class CommProtExceptionDeviceReplaced : CommProtException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CommProtExceptionDeviceReplaced" /> class.
        /// </summary>
        /// <param name="commProt">
        /// Reference to base class
        /// <see cref="ACommProtBase" />
        /// ; may be null.
        /// Used to translate the message.
        /// </param>
        /// <param name="message">Exception message.</param>
        public CommProtExceptionDeviceReplaced(ACommProtBase commProt, string message)
            : base(commProt, message)
        {
        }
        #endregion Constructors

        #region Public properties

        /// <summary>
        /// Serial read before the change; set by the thrower after construction, so it may be null.
        /// </summary>
        public string SerialBefore { get; set; }

        /// <summary>
        /// Serial read after the change; also set after construction and may be null.
        /// </summary>
        public string SerialAfter { get; set; }

        #endregion
    }

    /// <summary>
    /// Provides an exception class used to trigger a firmware update.
    /// Controls using the communication methods need this to trigger
    /// the firmware update process.
    /// </summary>
    public class CommProtExceptionFirmwareUpdate : CommProtException
    {
        #region Public properties

        /// <summary>
        /// Carries everything the user interface needs to start the update for the device.
        /// </summary>
        public FirmwareUpdateProcessInfo FirmwareUpdateInfo { get; internal set; }

        #endregion Public properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CommProtExceptionFirmwareUpdate" /> class.
        /// </summary>
        /// <param name="commProt">
        /// Reference to base class
        /// <see cref="ACommProtBase" />
        /// ; may be null.
        /// Used to translate the message.
        /// </param>
        /// <param name="fwInfo"><see cref="FirmwareUpdateProcessInfo"/> 
        /// containing informations about the found firmware for upgrade.
        /// </param>
        public CommProtExceptionFirmwareUpdate(
            ACommProtBase commProt,
            FirmwareUpdateProcessInfo fwInfo)
            : base(commProt, "Trigger firmware update")
        {
            // Device is copied from the update info so handlers can read it from either place.
            FirmwareUpdateInfo = fwInfo;
            // fwInfo must not be null; reading its Device throws NullReferenceException before the
            // exception can be thrown.
            Device = fwInfo.Device;
        }

        #endregion Constructors
    }

    /// <summary>
    /// Provides an exception class used to trigger the device error list view.
    /// Controls using the communication methods need this to show
    /// the error list of the device.
    /// </summary>
    public class CommProtExceptionDeviceErrorList : CommProtException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CommProtExceptionDeviceErrorList" /> class.
        /// </summary>
        /// <param name="commProt">
        /// Reference to base class
        /// <see cref="ACommProtBase" />
        /// ; may be null.
        /// Used to translate the message.
        /// </param>
        public CommProtExceptionDeviceErrorList(
            ACommProtBase commProt,
            Device device)
            : base(commProt, "Trigger device error list view")
        {
            // Device may be null; no check is made.
            Device = device;
        }

        #endregion Constructors
    }

    /// <summary>
    /// Contains informations about the found suitable firmware.
    /// </summary>
    public class FirmwareUpdateProcessInfo
    {

        #region Properties

        /// <summary>
        /// Hardware code of the device, used to pick suitable firmware.
        /// </summary>
        public string HWCode { get; internal set; }

        /// <summary>
        /// Hardware code used in place of HWCode; only meaningful when UseHWCodeOverrideOption is
        /// true.
        /// </summary>
        public string HWCodeOverrideValue { get; internal set; }

        /// <summary>
        /// When true, HWCodeOverrideValue takes precedence over HWCode.
        /// </summary>
        public bool UseHWCodeOverrideOption { get; internal set; }

        /// <summary>
        /// If true, the update process is set as mandatory.
        /// </summary>
        public bool IsUpdateMandatory { get; internal set; }

        /// <summary>
        /// Contains a list with all suitable firmwares.
        /// </summary>
        public System.Collections.Generic.IList<FirmwareUpdateDefinition> SuitableFirmwares { get; internal set; }

        /// <summary>
        /// Contains settings of the opened <see cref="ComPortSettingsWithPort"/>.
        /// </summary>
        public ComPortSettingsWithPort ComPortSettingsWithPort { get; internal set; }

        /// <summary>
        /// Contains the <see cref="Device"/> to be upgraded.
        /// </summary>
        public Device Device { get; internal set; }

        /// <summary>
        /// If true, multiple devices at same ComPort found.
        /// </summary>
        public bool MultipleDevicesFound { get; internal set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Defaults mean no override, an optional update and a single device; list, port settings
        /// and device remain null until filled.
        /// </summary>
        public FirmwareUpdateProcessInfo()
        {
            HWCodeOverrideValue = null;
            UseHWCodeOverrideOption = false;
            IsUpdateMandatory = false;
            MultipleDevicesFound = false;
        }

        #endregion Constructors

    }
}
