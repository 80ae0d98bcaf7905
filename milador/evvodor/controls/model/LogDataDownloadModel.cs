/*
 * Backs the log-data download control: it shows the device's log settings and fill level, lets the
 * user choose measurands, an optional time range, a step width and a CSV target file, then
 * downloads the log on a background worker and writes it as CSV. The constructor reads the
 * sampling rate and the oldest and newest sample times from the device, and ParseXmlConfig builds
 * the measurand list. Start runs _bgw_DoWork on a worker thread. That method marshals UI state
 * changes through the GUI dispatcher, and Prot_LogDownloadProgress turns protocol progress into
 * ProgressValue and polls the cancel flag. getError validates the time-range and step-width
 * inputs, and Start and SelectTargetFile stay disabled while any error is reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.core;
using milador.evvodor.culture;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;
using milador.framework;
using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.Measurement;
using Microsoft.Win32;

namespace milador.evvodor.controls.model
{
  /// <summary>
  /// Custom control model whose string properties are filled from localization keys registered in
  /// the constructor and whose commands drive the download.
  /// </summary>
  class LogDataDownloadModel : ACustomControlModel
  {
    #region IPropertyNotification
    bool _IsFullDownload;
    public bool IsFullDownload
    {
      get { return _IsFullDownload; }
      set { SetNotifyValue<bool>(ref _IsFullDownload, value, "IsFullDownload"); }
    }

    bool _IsTimeRangeDownload;
    public bool IsTimeRangeDownload
    {
      get { return _IsTimeRangeDownload; }
      set { SetNotifyValue<bool>(ref _IsTimeRangeDownload, value, "IsTimeRangeDownload"); }
    }

    bool _IsDownloading;
    public bool IsDownloading
    {
      get { return _IsDownloading; }
      // Changing this flag also asks WPF to re-query CanExecute, so the measurand selection
      // commands, which check IsDownloading, grey out or re-enable immediately.
      set
      {
        SetNotifyValue<bool>(ref _IsDownloading, value, "IsDownloading");
        CommandManager.InvalidateRequerySuggested();
      }
    }

    bool _IsCancelRequested;
    /// <summary>
    /// Set by CancelCommand on the UI thread and read through its field by Prot_LogDownloadProgress
    /// on the worker thread, where it ends the protocol download.
    /// </summary>
    public bool IsCancelRequested
    {
      get { return _IsCancelRequested; }
      set { SetNotifyValue<bool>(ref _IsCancelRequested, value, "IsCancelRequested"); }
    }

    uint _SamplingRate;
    public uint SamplingRate
    {
      get { return _SamplingRate; }
      set { SetNotifyValue<uint>(ref _SamplingRate, value, "SamplingRate"); }
    }

    /// <summary>
    /// Percentage of log memory in use, rounded to a whole number in the constructor.
    /// </summary>
    int _MemoryRate;
    public int MemoryRate
    {
      get { return _MemoryRate; }
      set { SetNotifyValue<int>(ref _MemoryRate, value, "MemoryRate"); }
    }

    /// <summary>
    /// Number passed to GetLogData as the step width; getError accepts only 1 to 65535.
    /// </summary>
    int _StepWidth;
    public int StepWidth
    {
      get { return _StepWidth; }
      set { SetNotifyValue<int>(ref _StepWidth, value, "StepWidth"); }
    }

    /// <summary>
    /// Local date/time text in the app's datetime format; it is parsed back only when
    /// IsTimeRangeDownload is set.
    /// </summary>
    string _TimeRangeFrom;
    public string TimeRangeFrom
    {
      get { return _TimeRangeFrom; }
      set { SetNotifyValue<string>(ref _TimeRangeFrom, value, "TimeRangeFrom"); }
    }

    string _TimeRangeTo;
    public string TimeRangeTo
    {
      get { return _TimeRangeTo; }
      set { SetNotifyValue<string>(ref _TimeRangeTo, value, "TimeRangeTo"); }
    }

    string _CurrentSettingsCaption;
    public string CurrentSettingsCaption
    {
      get { return _CurrentSettingsCaption; }
      set { SetNotifyValue<string>(ref _CurrentSettingsCaption, value, "CurrentSettingsCaption"); }
    }

    string _SamplingRateLabel;
    public string SamplingRateLabel
    {
      get { return _SamplingRateLabel; }
      set { SetNotifyValue<string>(ref _SamplingRateLabel, value, "SamplingRateLabel"); }
    }

    string _SamplingRateUnit;
    public string SamplingRateUnit
    {
      get { return _SamplingRateUnit; }
      set { SetNotifyValue<string>(ref _SamplingRateUnit, value, "SamplingRateUnit"); }
    }

    string _MemoryRateLabel;
    public string MemoryRateLabel
    {
      get { return _MemoryRateLabel; }
      set { SetNotifyValue<string>(ref _MemoryRateLabel, value, "MemoryRateLabel"); }
    }

    string _MemoryRateUnit;
    public string MemoryRateUnit
    {
      get { return _MemoryRateUnit; }
      set { SetNotifyValue<string>(ref _MemoryRateUnit, value, "MemoryRateUnit"); }
    }

    string _FilterModeLabel;
    public string FilterModeLabel
    {
      get { return _FilterModeLabel; }
      set { SetNotifyValue<string>(ref _FilterModeLabel, value, "FilterModeLabel"); }
    }

    string _FilterModeFullLabel;
    public string FilterModeFullLabel
    {
      get { return _FilterModeFullLabel; }
      set { SetNotifyValue<string>(ref _FilterModeFullLabel, value, "FilterModeFullLabel"); }
    }

    string _FilterModeTimeRangeLabel;
    public string FilterModeTimeRangeLabel
    {
      get { return _FilterModeTimeRangeLabel; }
      set { SetNotifyValue<string>(ref _FilterModeTimeRangeLabel, value, "FilterModeTimeRangeLabel"); }
    }

    string _TimeRangeFromLabel;
    public string TimeRangeFromLabel
    {
      get { return _TimeRangeFromLabel; }
      set { SetNotifyValue<string>(ref _TimeRangeFromLabel, value, "TimeRangeFromLabel"); }
    }

    string _TimeRangeToLabel;
    public string TimeRangeToLabel
    {
      get { return _TimeRangeToLabel; }
      set { SetNotifyValue<string>(ref _TimeRangeToLabel, value, "TimeRangeToLabel"); }
    }

    string _StepWidthLabel;
    public string StepWidthLabel
    {
      get { return _StepWidthLabel; }
      set { SetNotifyValue<string>(ref _StepWidthLabel, value, "StepWidthLabel"); }
    }

    string _StepWidthRemark;
    public string StepWidthRemark
    {
      get { return _StepWidthRemark; }
      set { SetNotifyValue<string>(ref _StepWidthRemark, value, "StepWidthRemark"); }
    }

    string _MeasurandsLabel;
    public string MeasurandsLabel
    {
      get { return _MeasurandsLabel; }
      set { SetNotifyValue<string>(ref _MeasurandsLabel, value, "MeasurandsLabel"); }
    }

    string _TargetFilenameLabel;
    public string TargetFilenameLabel
    {
      get { return _TargetFilenameLabel; }
      set { SetNotifyValue<string>(ref _TargetFilenameLabel, value, "TargetFilenameLabel"); }
    }


    /// <summary>
    /// One row of the measurand list: a wrapper measurand code plus a checkbox state that is kept
    /// across rebuilds of the list.
    /// </summary>
    public class SelectedMeasurandHolder : PropertyNotificationObject
    {
      bool _IsSelected;
      public bool IsSelected
      {
        get { return _IsSelected; }
        set
        {
          SetNotifyValue<bool>(ref _IsSelected, value, "IsSelected");
        }
      }

      public milador.evvodor.wrapper.MVCode MVCode { get; set; }
    }


    /// <summary>
    /// Rebuilt as a new sorted list by BuildSupportedMeasurands; its order sets the column order of
    /// the CSV file.
    /// </summary>
    IList<SelectedMeasurandHolder> _Measurands;
    public IList<SelectedMeasurandHolder> Measurands
    {
      get { return _Measurands; }
      set { SetNotifyValue<IList<SelectedMeasurandHolder>>(ref _Measurands, value, "Measurands"); }
    }

    double _ProgressValue;
    public double ProgressValue
    {
      get { return _ProgressValue; }
      set { SetNotifyValue<double>(ref _ProgressValue, value, "ProgressValue"); }
    }

    string _buttonSelectAllMeasurands;
    public string ButtonSelectAllMeasurands
    {
      get { return _buttonSelectAllMeasurands; }
      set { SetNotifyValue<string>(ref _buttonSelectAllMeasurands, value, "ButtonSelectAllMeasurands"); }
    }

    string _buttonSelectNoMeasurand;
    public string ButtonSelectNoMeasurand
    {
      get { return _buttonSelectNoMeasurand; }
      set { SetNotifyValue<string>(ref _buttonSelectNoMeasurand, value, "ButtonSelectNoMeasurand"); }
    }

    string _buttonStart;
    public string ButtonStart
    {
      get { return _buttonStart; }
      set { SetNotifyValue<string>(ref _buttonStart, value, "ButtonStart"); }
    }

    string _buttonCancel;
    public string ButtonCancel
    {
      get { return _buttonCancel; }
      set { SetNotifyValue<string>(ref _buttonCancel, value, "ButtonCancel"); }
    }

    string _warningText;
    public string WarningText
    {
      get { return _warningText; }
      set { SetNotifyValue<string>(ref _warningText, value, "WarningText"); }
    }

    string _TargetFilename;
    public string TargetFilename
    {
      get { return _TargetFilename; }
      set { SetNotifyValue<string>(ref _TargetFilename, value, "TargetFilename"); }
    }
    #endregion

    #region RelayCommand
    RelayCommand _SelectAllMeasurandsCommand;
    public ICommand SelectAllMeasurandsCommand
    {
      get
      {
        if (_SelectAllMeasurandsCommand == null)
        {
          // Created once on first access and cached, like the other commands below.
          _SelectAllMeasurandsCommand = new RelayCommand(a => SelectAllMeasurands(), b => canSelectAllMeasurands());
        }

        return _SelectAllMeasurandsCommand;
      }
    }
    bool canSelectAllMeasurands()
    {
      return !(this.IsDownloading);
    }
    void SelectAllMeasurands()
    {
      if (Measurands == null)
      {
        return;
      }

      foreach (SelectedMeasurandHolder h in Measurands)
      {
        h.IsSelected = true;
      }
    }

    RelayCommand _SelectNoMeasurandCommand;
    public ICommand SelectNoMeasurandCommand
    {
      get
      {
        if (_SelectNoMeasurandCommand == null)
        {
          _SelectNoMeasurandCommand = new RelayCommand(a => SelectNoMeasurand(), b => canSelectNoMeasurand());
        }

        return _SelectNoMeasurandCommand;
      }
    }
    bool canSelectNoMeasurand()
    {
      return !(this.IsDownloading);
    }
    void SelectNoMeasurand()
    {
      if (Measurands == null)
      {
        return;
      }

      foreach (SelectedMeasurandHolder h in Measurands)
      {
        h.IsSelected = false;
      }
    }

    RelayCommand _MeasurandDoubleClickCommand;
    public ICommand MeasurandDoubleClickCommand
    {
      get
      {
        if (_MeasurandDoubleClickCommand == null)
        {
          _MeasurandDoubleClickCommand = new RelayCommand(a => MeasurandDoubleClick(a), b => canMeasurandDoubleClick());
        }

        return _MeasurandDoubleClickCommand;
      }
    }
    bool canMeasurandDoubleClick()
    {
      return !(this.IsDownloading);
    }
    /// <summary>
    /// Toggles the checkbox of the double-clicked row; any other argument type is ignored.
    /// </summary>
    void MeasurandDoubleClick(object arg)
    {
      if (null == arg || !(arg is SelectedMeasurandHolder))
      {
        return;
      }

      (arg as SelectedMeasurandHolder).IsSelected = !((arg as SelectedMeasurandHolder).IsSelected);
    }

    RelayCommand _SelectTargetFileCommand;
    public ICommand SelectTargetFileCommand
    {
      get
      {
        if (_SelectTargetFileCommand == null)
        {
          _SelectTargetFileCommand = new RelayCommand(a => SelectTargetFile(), b => canSelectTargetFile());
        }

        return _SelectTargetFileCommand;
      }
    }
    /// <summary>
    /// Like canStart, depends on the base class's background-worker state and validation errors
    /// rather than IsDownloading.
    /// </summary>
    bool canSelectTargetFile()
    {
      return (!isBgwRunning() && !HasErrors);
    }
    void SelectTargetFile()
    {
      SaveFileDialog sfd = new SaveFileDialog();
      sfd.Filter = "CSV Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*";
      sfd.DefaultExt = ".csv";
      sfd.AddExtension = true;
      sfd.Title = "Zieldatei wählen";
      sfd.OverwritePrompt = true;
      // Opens in the folder of the current target so the registry-restored path is offered again;
      // TargetFilename is kept unless the dialog is confirmed.
      sfd.InitialDirectory = Path.GetDirectoryName(TargetFilename);
      sfd.FileName = TargetFilename;
      bool? DialogResult = sfd.ShowDialog();
      if (DialogResult.HasValue && DialogResult.Value == true)
      {
        TargetFilename = sfd.FileName;
      }
    }

    RelayCommand _StartCommand;
    public ICommand StartCommand
    {
      get
      {
        if (_StartCommand == null)
        {
          _StartCommand = new RelayCommand(a => Start(a), b => canStart());
        }

        return _StartCommand;
      }
    }
    bool canStart()
    {
      return (!isBgwRunning() && !HasErrors);
    }
    /// <summary>
    /// The argument is unused; the work happens in _bgw_DoWork via the base class's worker.
    /// </summary>
    void Start(object arg)
    {
      startBackgroundWorker();
    }

    RelayCommand _CancelCommand;
    public ICommand CancelCommand
    {
      get
      {
        if (_CancelCommand == null)
        {
          _CancelCommand = new RelayCommand(a => Cancel(a), b => canCancel());
        }

        return _CancelCommand;
      }
    }
    bool canCancel()
    {
      return (isBgwRunning() && !HasErrors);
    }
    void Cancel(object arg)
    {
      // Only sets the flag; the download stops when the protocol next calls
      // Prot_LogDownloadProgress and receives false.
      IsCancelRequested = true;
    }
    #endregion

    System.Xml.XPath.XPathNavigator _stdnavi;
    System.Xml.XPath.XPathNavigator _rootNavigator;
    string _datetimeFormat;

    public LogDataDownloadModel(string name, bool baseVisibility)
      : base(name, baseVisibility)
    {
      // load strings
      AddLocalizedString("logdatadownload.button.start", "ButtonStart");
      AddLocalizedString("logdatadownload.button.cancel", "ButtonCancel");
      AddLocalizedString("logdatadownload.button.selectallmeasurands", "ButtonSelectAllMeasurands");
      AddLocalizedString("logdatadownload.button.selectnomeasurand", "ButtonSelectNoMeasurand");
      AddLocalizedString("logdatadownload.currentsettings", "CurrentSettingsCaption");
      AddLocalizedString("logdatadownload.samplingrate.label", "SamplingRateLabel");
      AddLocalizedString("logdatadownload.samplingrate.unit", "SamplingRateUnit");
      AddLocalizedString("logdatadownload.memoryrate.label", "MemoryRateLabel");
      AddLocalizedString("logdatadownload.memoryrate.unit", "MemoryRateUnit");
      AddLocalizedString("logdatadownload.filtermode.label", "FilterModeLabel");
      AddLocalizedString("logdatadownload.filtermode.full", "FilterModeFullLabel");
      AddLocalizedString("logdatadownload.filtermode.timerange", "FilterModeTimeRangeLabel");
      AddLocalizedString("logdatadownload.timerange.from", "TimeRangeFromLabel");
      AddLocalizedString("logdatadownload.timerange.to", "TimeRangeToLabel");
      AddLocalizedString("logdatadownload.stepwidth.label", "StepWidthLabel");
      AddLocalizedString("logdatadownload.stepwidth.remark", "StepWidthRemark");
      AddLocalizedString("logdatadownload.measurands.label", "MeasurandsLabel");
      AddLocalizedString("logdatadownload.targetfilename.label", "TargetFilenameLabel");
      AddLocalizedString("logdatadownload.warning", "WarningText");

      // initialization
      _datetimeFormat = (new CultureAwareString("app.format.datetime")).StringRepresentation;
      StepWidth = 1;
      IsFullDownload = true;
      // Reuses the last target written by _bgw_DoWork, falling back to Measurements.csv in the
      // user's documents folder when none is stored.
      TargetFilename = RegistryAccessor.Instance.TryGetKeyAsString("LastLogDownloadFilename");
      if (String.IsNullOrWhiteSpace(TargetFilename))
      {
        TargetFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Measurements.csv");
      }

      // Without a device the sampling rate, time range and memory rate keep their defaults.
      if (Device != null)
      {
        LogSettings ls;
        Device.Port.GetLogSettings(Device, out ls);
        this.SamplingRate = ls.SamplingRate;

        QuaviTra.CommProt.LogStatistic lstat;
        Device.Port.GetLogStatistic(Device, out lstat);
        // Device times are converted to local time before formatting, and _bgw_DoWork converts the
        // parsed text back to UTC.
        DateTime dt = lstat.OldestSampleTime;
        dt = dt.ToLocalTime();
        TimeRangeFrom = dt.ToString(_datetimeFormat);
        dt = lstat.NewestSampleTime;
        dt = dt.ToLocalTime();
        TimeRangeTo = dt.ToString(_datetimeFormat);
        // Rounds the fill ratio to a whole percent, e.g. 250 of 1000 samples gives 25.0 + 0.5 =
        // 25.5, cast to 25.
        MemoryRate = (int)(((double)lstat.SamplesAvailable / (double)lstat.SamplesMax) * 100 + 0.5);
      }

      // Rebuilds the measurand list on a language change so that the sort by display text is
      // redone.
      CultureLoader.Instance.LanguageChanged += new CultureLoader.LanguageChangedHandler(CultureLoader_LanguageChanged);
    }

    private void CultureLoader_LanguageChanged(CultureLoader cl)
    {
      if (Device == null)
      {
        return;
      }

      BuildSupportedMeasurands();
    }

    /// <summary>
    /// Returns false and leaves Measurands unset when no device or protocol device is attached;
    /// otherwise keeps the navigators and builds the list.
    /// </summary>
    public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
    {
      if (this.Device == null || this.Device.CommProtDevice == null)
      {
        return false;
      }

      _stdnavi = stdnavi;
      _rootNavigator = rootNavigator;
      BuildSupportedMeasurands();

      return true;
    }

    protected override void dispose()
    {
    }

    public override ACustomControlFactory GetNewFactory()
    {
      return new LogDataDownload();
    }


    /// <summary>
    /// Collects the protocol codes of the checked rows before replacing the list, so a rebuild
    /// keeps the user's selection for every measurand still offered.
    /// </summary>
    void BuildSupportedMeasurands()
    {
      IList<QuaviTra.Measurement.MVCode> selectedMVCodes = new List<QuaviTra.Measurement.MVCode>();
      if (Measurands != null)
      {
        foreach (SelectedMeasurandHolder h in Measurands)
        {
          if (h.IsSelected)
          {
            selectedMVCodes.Add(h.MVCode.CommProtMvCode);
          }
        }
      }
      Measurands = new List<SelectedMeasurandHolder>();

      // measured and stored values
      foreach (MeasureCapability m in (from mc in Device.MeasureCapabilities where mc.IsCalculated == false select mc))
      {
        SelectedMeasurandHolder h = new SelectedMeasurandHolder() { MVCode = m.Code };
        if (selectedMVCodes.Contains(m.Code.CommProtMvCode))
        {
          h.IsSelected = true;
        }

        Measurands.Add(h);
      }

      // sort
      Measurands = (from x in Measurands orderby x.MVCode.StringRepresentation select x).ToList<SelectedMeasurandHolder>();
    }

    protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
    {
      // Defaults used for a full download or when a time-range string fails to parse, so an
      // unparsable bound falls back to this wide span instead of stopping the run.
      DateTime from = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
      DateTime to = new DateTime(2038, 01, 01, 0, 0, 0, DateTimeKind.Utc);
      int stepWidth;

      if (IsTimeRangeDownload)
      {
        DateTime d;
        if (DateTimeHelper.TryParse(TimeRangeFrom, out d, false))
        {
          // The entered text is local time; the device range is passed in UTC.
          from = d.ToUniversalTime();
        }

        if (DateTimeHelper.TryParse(TimeRangeTo, out d, false))
        {
          to = d.ToUniversalTime();
        }
      }

      stepWidth = (int)(StepWidth);

      IList<QuaviTra.Measurement.MVCode> selectedMvCodes = new List<QuaviTra.Measurement.MVCode>();
      // Codes are taken in list order, so the header and the values in each row follow the same
      // sorted order.
      foreach (SelectedMeasurandHolder h in Measurands)
      {
        if (h.IsSelected)
        {
          selectedMvCodes.Add(h.MVCode.CommProtMvCode);
        }
      }

      // error checking
      if (selectedMvCodes.Count == 0)
      {
        // Aborts before touching the target file or registry when nothing is checked.
        CustomMessageBox.ShowError("#CAW:logdatadownload.msg.nomeasurandsselected", MessageBoxButton.OK);
        return;
      }

      // overwrite target-file
      if (File.Exists(TargetFilename))
      {
        // The old file is removed before the download starts, and the path is stored for the next
        // session even if the download later fails.
        File.Delete(TargetFilename);
      }
      RegistryAccessor.Instance.SetKey("LastLogDownloadFilename", TargetFilename);

      if (Device != null && Device.Port != null)
      {
        // The progress handler is attached only for this run and removed in the finally block.
        ACommProtBase prot = Device.Port.Protocol.CommProtBase as ACommProtBase;
        prot.LogDownloadProgress += new ACommProtBase.LogDownloadProgressHandler(Prot_LogDownloadProgress);

        // DoWork runs off the UI thread, so bound properties are set through the GUI dispatcher;
        // resetting _lastPctDone to -1 makes the first progress report always update the bar.
        UiDispatcherHolder.GuiDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
          (Action)(() =>
          {
            _lastPctDone = -1;
            ProgressValue = 0;
            IsCancelRequested = false;
            IsDownloading = true;
          }));

        bool bSuccess = false;
        // Read from the app settings with true passed as the fallback, then handed to GetLogData.
        bool enableRaiseBaudrate = StringHelper.ToBool(AppSettings.GetValue("LogDownloadRaiseBaudrate", ""), true);
        TimeSpan timeneeded = TimeSpan.Zero;
        DateTime timestampPre = DateTime.UtcNow;
        IList<LogEntry> entries;
        try
        {
          bSuccess = Device.Port.GetLogData(Device, from, to, stepWidth, selectedMvCodes, out entries, enableRaiseBaudrate);
        }
        finally
        {
          // Runs even if GetLogData throws, so the handler is detached and IsDownloading is
          // cleared in every case.
          DateTime timestampPost = DateTime.UtcNow;
          timeneeded = timestampPost - timestampPre;

          prot.LogDownloadProgress -= new ACommProtBase.LogDownloadProgressHandler(Prot_LogDownloadProgress);
          UiDispatcherHolder.GuiDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
            (Action)(() =>
            {
              IsDownloading = false;
            }));
        }

        // save successfully read data to file
        bool bSaveSuccess = false;
        // After a failed read bSaveSuccess is preset so the save block below still runs and writes
        // the header line; the failure message follows at the end.
        if (bSuccess == false)
        {
          bSaveSuccess = true;
        }

        if (bSuccess || bSaveSuccess)
        {
          try
          {
            // save
            System.Globalization.CultureInfo ci = CultureLoader.Instance.CurrentCultureInfo;
            // Avoids clashing with decimal commas: with a culture whose decimal separator is ","
            // the fields are split by ";" instead.
            string strFilesep = ",";
            string strDecSep = ci.NumberFormat.NumberDecimalSeparator;
            if (strFilesep.Equals(strDecSep))
            {
              strFilesep = ";";
            }

            // Overwrites the file with the encoding StringHelper returns; any exception while
            // writing is caught below and reported as a write error.
            using (StreamWriter writer = new StreamWriter(TargetFilename, false, StringHelper.GetDefaultEncoding()))
            {
              // Header
              string s = (new CultureAwareString("logdatadownload.fileheader.timestamp")).StringRepresentation;
              // The header is a localized timestamp caption followed by one display name per
              // selected code.
              foreach (QuaviTra.Measurement.MVCode mvc in selectedMvCodes)
              {
                s = s + strFilesep + milador.evvodor.wrapper.MVCode.FromCommProtMvCode(mvc).StringRepresentation;
              }
              writer.WriteLine(s);

              foreach (LogEntry entry in entries ?? new List<LogEntry>()) // none after a failed read: header only
              {
                DateTime dt = entry.TimestampUtc;
                dt = dt.ToLocalTime();
                s = dt.ToString(_datetimeFormat);
                foreach (MeasValue mv in entry.Measvals)
                {
                  // A NaN value becomes an empty field, so the column count per row stays the
                  // same.
                  if (Double.IsNaN(mv.Value))
                  {
                    s += strFilesep;
                  }
                  else
                  {
                    // Values are formatted with the current UI culture, matching the separator
                    // chosen above.
                    s = s + strFilesep + mv.Value.ToString(ci);
                  }
                }
                writer.WriteLine(s);
              }
            }

            bSaveSuccess = true;
          }
          catch
          {
            CustomMessageBox.ShowError("#CAW:logdatadownload.msg.couldnotwritetofile", MessageBoxButton.OK);
          }
        }

        if (bSuccess && bSaveSuccess)
        {
          // done, success
          CustomMessageBox.ShowInfo("#CAW:logdatadownload.msg.finishedsuccessfully", MessageBoxButton.OK);
          // Result is set to true only when both the read and the write succeeded.
          e.Result = true;
        }

        // failed to read data
        if (!bSuccess)
        {
          CustomMessageBox.ShowError("#CAW:logdatadownload.msg.failed", MessageBoxButton.OK);
        }
      }
    }

    /// <summary>
    /// Last whole percentage sent to the UI; -1 means nothing has been sent yet.
    /// </summary>
    int _lastPctDone = -1;
    /// <summary>
    /// Gets called by the protocol while log data is being downloaded.
    /// </summary>
    /// <param name="prot">protocol reporting the progress</param>
    /// <param name="args">progress information</param>
    /// <returns>return false to cancel log data reading</returns>
    bool Prot_LogDownloadProgress(ACommProtBase prot, ACommProtBase.LogDownloadProgressEventArgs args)
    {
      // Rounds to the nearest percent, e.g. 42.6 becomes 43, and dispatches only when that number
      // changes, which limits calls into the UI thread.
      int pctDone = (int)(args.PercentDone + 0.5);
      if (pctDone != _lastPctDone)
      {
        _lastPctDone = pctDone;

        UiDispatcherHolder.GuiDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
          (Action)(() =>
          {
            ProgressValue = pctDone;
          }));
      }

      // Returning false tells the protocol to stop reading, which happens once Cancel has set the
      // flag.
      return (_IsCancelRequested == false);
    }

    protected override object getError(string columnName)
    {
      // Per-property validation for the binding; returning null means the value is valid, and
      // time-range errors are reported only while a time-range download is chosen.
      switch (columnName)
      {
        case "TimeRangeFrom":
          DateTime d;
          if (IsTimeRangeDownload == true && DateTimeHelper.TryParse(TimeRangeFrom, out d, false) == false)
          {
            return CultureAwareString.Create("error.entered.value.invalid", (TimeRangeFrom ?? ""));
          }

          break;
        case "TimeRangeTo":
          if (IsTimeRangeDownload == true && DateTimeHelper.TryParse(TimeRangeTo, out d, false) == false)
          {
            return CultureAwareString.Create("error.entered.value.invalid", (TimeRangeTo ?? ""));
          }

          break;
        case "StepWidth":
          double minDbl = 1D;
          double maxDbl = 65535D;

          // Range check 1 to 65535; e.g. 0 yields the below-minimum message with "1" and 70000
          // yields the above-maximum message with "65535".
          if (StepWidth < minDbl)
          {
            return CultureAwareString.Create("error.entered.value.below.min", minDbl.ToString("0.##"));
          }
          else
          {
            if (StepWidth > maxDbl)
            {
              return CultureAwareString.Create("error.entered.value.above.max", maxDbl.ToString("0.##"));
            }
          }

          break;
      }

      return null;
    }
  }
}
