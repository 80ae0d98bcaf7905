/*
 * Turns a periodic-measurement node of the XML configuration into a MultiPeriodicMeasurementModel:
 * a chart of value axes plus one measurement per measurand, each checked against the codes the
 * selected device supports. aCreateModelFromNode reads the slider and interval attributes. It can
 * also turn the comma list in DynSettingForMVClasses into class/code pairs. It then builds the
 * chart from the first Chart child before it creates the model. createSubModels reads the list and
 * filter stored on that model, so it depends on aCreateModelFromNode having run first. Each
 * measurement is only created when the chart already holds an axis with its axis name.
 */
using System;
using System.Collections.Generic;
using milador.evvodor.connection;
using System.Windows;
using System.Windows.Controls;
using milador.evvodor.controls;
using milador.evvodor.controls.view;
using milador.evvodor.controls.model;
using System.Windows.Automation.Peers;
using QuaviTra.CommProt;
using wrapper = milador.evvodor.wrapper;
using comfun = QuaviTra.CommProt;
using System.Linq;
using milador.evvodor.wrapper;
using QuaviTra.Measurement;
using System.Xml.XPath;
using milador.evvodor.connection.model;
using QuaviTra;
using MVClass = QuaviTra.Measurement.MVClass;
using MVCode = QuaviTra.Measurement.MVCode;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.loaddata.customcontrolfactories
{
	public class MultiPeriodicMeasurement : ACustomControlFactory
	{
		/// <summary>
		/// Element names searched among children: Measurement and Chart under the control node,
		/// Axis under the Chart node.
		/// </summary>
		private const string _tag_element_measurement = "Measurement";
		private const string _tag_element_chart = "Chart";
		private const string _tag_element_axis = "Axis";

		/// <summary>
		/// Attribute names read from the control, Chart, Axis and Measurement nodes by the methods
		/// below.
		/// </summary>
		private const string _attribute_format = "Format";
		private const string _attribute_interval = "StartInterval";
		private const string _attribute_maximum = "MaximumInterval";
		private const string _attribute_minimum = "MinimumInterval";
		private const string _attribute_mvclass = "MVClass";
		private const string _attribute_probeid = "ProbeId";
		private const string _attribute_label = "Label_strid";
		private const string _attribute_preselectCode = "PreselectCode";
		private const string _attribute_axisname = "ChartAxis";
		private const string _attribute_xaxistype = "XAxisType";
		private const string _attribute_xaxiswidth = "XAxisWidth";
		private const string _attribute_maxvalue = "MaxValue";
		private const string _attribute_minvalue = "MinValue";
		private const string _attribute_position = "Position";
		private const string _attribute_sliderwidth = "SliderWidth";

		/// <summary>
		/// Attributes that replace the Measurement and Axis children with one comma-separated
		/// measurand list, plus the flag passed through to the model.
		/// </summary>
		private const string _attribute_dynSettingForMVClasses = "DynSettingForMVClasses";
		private const string _attribute_measuredMVClass = "MeasuredMVClass";
		private const string _attribute_filterAllowedMVClass = "AllowFilterForMVClasses";
		private const string _attribute_hideperiodicmeasurementcontrols = "HidePeriodicMeasurementControls";

		/// <summary>
		/// Fallbacks for absent attributes: probe id 0, start interval 10, slider width 400,
		/// interval bounds 5.0 and 60.0.
		/// </summary>
		private const int _default_probeid = 0;
		private const int _default_interval = 10;
		private const int _default_sliderWidth = 400;
		private const double _default_minimum = 5.0;
		private const double _default_maximum = 60.0;

		#region create model functions
		protected override UserControl createControl ()
		{
			return new MultiPeriodicMeasurementControl();
		}

		/// <summary>
		/// Interval bounds and slider width fall back to the defaults above when their attributes
		/// are missing.
		/// </summary>
		protected override ACustomControlModel aCreateModelFromNode (System.Xml.XPath.XPathNavigator stdnavi, System.Xml.XPath.XPathNavigator rootNavigator)
		{
			// The device selected at load time decides which measurands are parsed and which axes
			// survive; createSubModels reads it again.
			Device device = Engine.Instance.SelectedDevice;

			int? interval = stdnavi.GetAttributeAsInt32(_attribute_interval);
			double? maximum = stdnavi.GetAttributeAsDouble(_attribute_maximum, true);
			double? minimum = stdnavi.GetAttributeAsDouble(_attribute_minimum, true);
			int? sliderWidth	= stdnavi.GetAttributeAsInt32(_attribute_sliderwidth);
			bool hideperiodicmeasurementcontrols = stdnavi.GetAttributeAsBool(_attribute_hideperiodicmeasurementcontrols, false);
			IList<MVClassOrMVCode> dynMeasurands = new List<MVClassOrMVCode>();
			IDictionary<MVClass, bool> filterAllowedMVClass = new Dictionary<MVClass, bool>();
			// Any exception while reading the dynamic list is swallowed, keeping whatever pairs
			// were collected up to that point.
			try
			{
				string dynSetting = stdnavi.GetAttribute(_attribute_dynSettingForMVClasses, string.Empty);
				string allowMVClassFilter = stdnavi.GetAttribute(_attribute_filterAllowedMVClass, string.Empty);
				
				// A blank attribute counts as absent, which leaves the list empty and the control
				// in child-element mode.
				if (String.IsNullOrWhiteSpace(dynSetting))
					dynSetting = null;
				
				if (dynSetting != null)
				{
					// Neither list is trimmed, so a token only matches when written exactly alike
					// in both attributes; "X, Y" splits into "X" and " Y".
					List<string> lstMVClassFilter = allowMVClassFilter.Split(new string [] { ","},StringSplitOptions.RemoveEmptyEntries).ToList();

					foreach (string s in dynSetting.Split(new char[] { ',' }))
					{
						MVCode? mvc = null;
						// ParseMVClass may also return a specific code through mvc; tokens it maps
						// to NoClass are skipped.
						MVClass mvCl = device.CommProtDevice.ParseMVClass(s, out mvc);
						if (mvCl != MVClass.NoClass)
						{
							MVClassOrMVCode mvClCode = new MVClassOrMVCode(mvCl, mvc);
							// A pair already in the list is not added again, as decided by
							// MVClassOrMVCode's own equality.
							if (!dynMeasurands.Contains(mvClCode))
								dynMeasurands.Add(mvClCode);
							
							// A class gets a true entry once any of its tokens appears in the
							// filter list; no false entries are stored, so classes missing from
							// the dictionary read as false later through TryGetValue.
							if (!filterAllowedMVClass.ContainsKey(mvClCode.MVClass) && lstMVClassFilter.Contains(s))
							{
								filterAllowedMVClass.Add(mvClCode.MVClass, true);
							}
						}
					}
				}
			}
			catch { }
			// An empty list becomes null, which tells chart and sub-model generation to use the
			// Axis and Measurement child elements instead.
			if (dynMeasurands.Count == 0)
				dynMeasurands = null;

			
			// Only the first Chart child is used; without one the chart stays null and
			// createSubModels can attach no measurement, since each needs a chart axis.
			XPathNodeIterator axisNodeList = stdnavi.SelectChildren(_tag_element_chart,string.Empty);
			MMeasureChartModel measureChartModel = null;
			if (axisNodeList.Count > 0)
			{
				axisNodeList.MoveNext();
				measureChartModel = generateMMeasureChartModel(axisNodeList.Current, rootNavigator, device, dynMeasurands);

			}

			string modelName = GetName(stdnavi);
			// The filter flag handed to the model is true when at least one class may be filtered.
			MultiPeriodicMeasurementModel model =
				new MultiPeriodicMeasurementModel(modelName, measureChartModel, minimum ?? _default_minimum,
				                                  maximum ?? _default_maximum, GetBaseVisibility(stdnavi), (filterAllowedMVClass.Any()), hideperiodicmeasurementcontrols)
				                                  	{
				                                  		SliderWidth = sliderWidth ?? _default_sliderWidth,
				                                  		DynMeasurands = dynMeasurands,
				                                  		FilterAllowedMVClass = filterAllowedMVClass
				                                  	};
			// The start interval is only preset after ParseXmlConfig accepted the node; a rejected
			// node yields null.
			if (model != null && model.ParseXmlConfig(stdnavi,rootNavigator))
			{
				
				model.PresetInterval(interval ?? _default_interval);
				return model;
			}

			return null;
		}

		/// <summary>
		/// Adds nothing when no device or protocol device is selected.
		/// </summary>
		protected override void createSubModels (System.Xml.XPath.XPathNavigator stdnavi, System.Xml.XPath.XPathNavigator rootNavigator, ACustomControlModel parentModel)
		{
			Device device = Engine.Instance.SelectedDevice;
			if (device == null || device.CommProtDevice == null)
				return;
			// parentModel is expected to be the model built by aCreateModelFromNode; whether its
			// DynMeasurands is null decides which branch runs.
			MultiPeriodicMeasurementModel model = parentModel as MultiPeriodicMeasurementModel;
			IList<MVClassOrMVCode> dynMeasurands = model.DynMeasurands;
			IDictionary<MVClass, bool> filterAllowedMVClass = model.FilterAllowedMVClass;
			if (dynMeasurands != null)
			{
				foreach (MVClassOrMVCode mvClCode in dynMeasurands)
				{
					// Without a specific code the enum's zero value is passed on as preselect
					// code.
					MVCode mvCode = 0;
					string unit = null;
					if (mvClCode.IsMVCodeSet)
						mvCode = (MVCode)mvClCode.MVCode;
					int? probeId = _default_probeid;
					string label = string.Empty;

					// Names are built from the class the same way generateMMeasureChartModel names
					// dynamic axes, which is how each measurement finds its axis; two pairs of one
					// class share both names.
					string axisname= "axis" + mvClCode.MVClass.ToString();

					string modelName = "meas" + mvClCode.MVClass.ToString();
					bool baseVisibility = true;
					bool allowFilter = false;
					if (filterAllowedMVClass != null)
						filterAllowedMVClass.TryGetValue(mvClCode.MVClass, out allowFilter);
					// Dynamic measurements use probe 0, an empty label, full visibility, a null
					// display format and the class's filter entry.
					generateMMeasurement(device, model, rootNavigator, modelName, baseVisibility, probeId, label, axisname, unit, mvClCode.MVClass, mvCode, allowFilter);
				}
			}
			else
			{
				// One measurement per Measurement child, in document order.
				XPathNodeIterator it = stdnavi.SelectChildren(_tag_element_measurement,string.Empty);
				if (it.MoveNext())
				{
					do
					{
						generateMMeasurement(it.Current, rootNavigator, model, device);
					} while(it.MoveNext());
				}
			}
		}

		protected override void fillSubContent(ACustomControlModel parentModel, UserControl rootControl)
		{
			// Looks up the control by the model's name inside the root control, falling back to
			// the root itself when no matching element is found.
			MultiPeriodicMeasurementControl multiPeriodicMeasurementControl = rootControl.FindName(parentModel.Name) as MultiPeriodicMeasurementControl;
			if (multiPeriodicMeasurementControl == null)
				multiPeriodicMeasurementControl = rootControl as MultiPeriodicMeasurementControl;

		}
		#endregion

		/// <summary>
		/// Reads one Measurement element and forwards its values to the core overload; filtering is
		/// never allowed for measurements defined this way.
		/// </summary>
		private static void generateMMeasurement(XPathNavigator stdnavi, XPathNavigator rootNavigator, MultiPeriodicMeasurementModel parent, Device device)
		{
			if(parent==null)
				return;

			if (device == null || device.CommProtDevice == null)
				return;

			int? probeId = stdnavi.GetAttributeAsInt32(_attribute_probeid);
			string label = stdnavi.GetAttribute(_attribute_label, string.Empty);
			string axisname = stdnavi.GetAttribute(_attribute_axisname, string.Empty);
			MVClass mvc;
			// A missing class or preselect code becomes NoClass or NoCode, which the core overload
			// replaces with values from the axis or the device.
			if (!stdnavi.GetAttributeAsEnum(_attribute_mvclass, out mvc))
				mvc = MVClass.NoClass;
			MVCode preselectCode;
			if (!stdnavi.GetAttributeAsEnum(_attribute_preselectCode, out preselectCode))
				preselectCode = MVCode.NoCode;

			string format = null;
			try
			{
				format = stdnavi.GetAttribute(_attribute_format,string.Empty);
				// A blank format becomes null.
				if (String.IsNullOrWhiteSpace(format))
					format = null;
			}
			catch { }

			string modelName = ACustomControlFactory.GetName(stdnavi);

			bool baseVisibility = GetBaseVisibility(stdnavi);
			MVClass measuredMVClass;
			// When MeasuredMVClass is given and the device does not support it, the measurement is
			// skipped; without the attribute no such check is made.
			if (stdnavi.GetAttributeAsEnum(_attribute_measuredMVClass, out measuredMVClass))
			{
				if (!device.CommProtDevice.SupportsMeasuredMVClass(measuredMVClass))
					return;
			}
			generateMMeasurement(device, parent, rootNavigator, modelName, baseVisibility, probeId, label, axisname, format, mvc, preselectCode, false);
		}

		/// <summary>
		/// Creates one measurement for the chart axis whose name equals axisname; with no chart or
		/// no such axis nothing is created.
		/// </summary>
		private static void generateMMeasurement(Device device, MultiPeriodicMeasurementModel parent, XPathNavigator rootNavigator, string modelName, bool baseVisibility, int? probeId, string labelKey, string axisname, string displayFormat, MVClass mvClass, MVCode preselectCode, bool allowFilter)
		{
			if (parent == null)
				return;

			if (device == null || device.CommProtDevice == null)
				return;

			//Nach bereits vorhandener chartaxis suchen
			MMChartAxisModel mmChartAxisModel = null;
			if (parent.Chart != null)
			{

				foreach (MMChartAxisModel chartAxisModel in parent.Chart.Axes)
				{
					if (chartAxisModel.Name.Equals(axisname))
					{
						mmChartAxisModel = chartAxisModel;
						break;
					}
				}
			}
			if (mmChartAxisModel == null)
				return;

			//Ermitteln ob der verfügbare MVCODE zu den bekannten MVCLassen passt
			if (mvClass == MVClass.NoClass)
			{
				// A missing class is taken from the axis unit's code, or from the configuration's
				// global class when the axis has no unit.
				if (mmChartAxisModel.Unit != null)
				{
					mvClass = MVEnumerator.GetClass(mmChartAxisModel.Unit.Code);
				}
				else
				{
					ACustomControlModel.GetGlobalMVClass(rootNavigator, out mvClass, device.CommProtDevice);
				}
			}

			// A missing preselect code becomes the device's preset code for the class; the
			// measurement is dropped when the resulting code is not among the device's codes.
			if (preselectCode == MVCode.NoCode)
			{
				preselectCode = device.CommProtDevice.GetPresetMVCode(mvClass, true);
			}
			if (!device.CommProtDevice.MVCodesTotal.Contains(preselectCode))
				return;

			// The parent goes to the constructor; the selected unit comes from the preselect code
			// and the format may be null.
			MMeasurementModel measurementModel = new MMeasurementModel(modelName, wrapper.MVClass.FromCommProtMvClass(mvClass), probeId ?? _default_probeid, parent, labelKey, axisname, baseVisibility, allowFilter);
			measurementModel.SelectedUnit = MVUnit.FromCommProtMvCode(preselectCode);
			measurementModel.DisplayFormat = displayFormat;

			
			if (mmChartAxisModel != null)
			{
				
				// The axis keeps a reference back to the control model.
				mmChartAxisModel.MultiPeriodicMeasurementModel = parent;
			}
		}
		
		/// <summary>
		/// An axis counts as usable when it was created, has a unit, and that unit's code is among
		/// the device's MVCodesTotal; null is returned when no usable axis exists.
		/// </summary>
		private static MMeasureChartModel generateMMeasureChartModel(XPathNavigator stdnavi, XPathNavigator rootNavigator, Device device, IList<MVClassOrMVCode> dynMeasurands)
		{
			if (device == null)
				return null;

			AxisType? xAxisType = null;
			AxisType axisType;
			if (stdnavi.GetAttributeAsEnum(_attribute_xaxistype, out axisType))
				xAxisType = axisType;

			MMChartAxisModel chartAxisModel = null;

			XPathNodeIterator axisNodes = stdnavi.SelectChildren(_tag_element_axis,string.Empty);
			IList<MVClassOrMVCode> dynMeasurandsCR = null;
			bool bUseDyn = null != dynMeasurands;
			if (bUseDyn)
			{
				// Pre-filter: a pair stays when its own code, or the first code of its class, is
				// supported by the device.
				dynMeasurandsCR = new List<MVClassOrMVCode>();
				foreach(MVClassOrMVCode indyn in dynMeasurands)
				{
					if(indyn.IsMVCodeSet)
					{
						if(device.CommProtDevice.MVCodesTotal.Contains(indyn.MVCode.Value))
							dynMeasurandsCR.Add(indyn);
					}
					else
					{
						if (device.CommProtDevice.MVCodesTotal.Contains(MVEnumerator.GetFirstCodeOfClass(indyn.MVClass)))
							dynMeasurandsCR.Add(indyn);
					}
				}
				
				// Drops pairs until one yields a usable axis; the loop breaks without removing
				// that pair, so the list still starts with it.
				while (dynMeasurandsCR.Count > 0)
				{
					MVClassOrMVCode indyn = dynMeasurandsCR[0];
					MVUnit unit;
					if (indyn.IsMVCodeSet)
						unit = MVUnit.FromCommProtMvCode(indyn.MVCode.Value);
					else
						unit = MVUnit.FromCommProtMvCode(device.CommProtDevice.GetPresetMVCode(indyn.MVClass, false));
					MMChartAxisModel.ChartPosition pos = MMChartAxisModel.ChartPosition.Left;
					chartAxisModel = generateMMChartAxisModel(device, indyn.MVClass, unit, "axis" + indyn.MVClass.ToString(),pos);
					if (chartAxisModel != null && chartAxisModel.Unit != null && device.CommProtDevice.MVCodesTotal.Contains(chartAxisModel.Unit.Code))
						break;
					chartAxisModel = null;
					dynMeasurandsCR.RemoveAt(0);
				}
				
			}
			else
			{
				// Tries the first Axis child, then later ones until one is usable; the iterator
				// stays on that node for the loop below.
				axisNodes.MoveNext();
				chartAxisModel = generateMMChartAxisModel(axisNodes.Current,rootNavigator, device);
				if (chartAxisModel == null || chartAxisModel.Unit == null || !device.CommProtDevice.MVCodesTotal.Contains(chartAxisModel.Unit.Code))
					while (axisNodes.MoveNext())
					{
						chartAxisModel = generateMMChartAxisModel(axisNodes.Current, rootNavigator, device);
						if (chartAxisModel != null && chartAxisModel.Unit != null && device.CommProtDevice.MVCodesTotal.Contains(chartAxisModel.Unit.Code))
							break;
						chartAxisModel = null;
					}
			}
			if (chartAxisModel == null)
				return null;

			int? measureChartXAxisWidth = stdnavi.GetAttributeAsInt32(_attribute_xaxiswidth);

			// The first usable axis goes to the constructor; the loops below start again from that
			// same pair or node and add each usable axis to Axes.
			MMeasureChartModel result = new MMeasureChartModel(xAxisType, measureChartXAxisWidth, chartAxisModel);
			if (bUseDyn)
			{
				int i = 0;
				do
				{
					MVClassOrMVCode indyn = dynMeasurandsCR[0];
					MVUnit unit;
					if (indyn.IsMVCodeSet)
						unit = MVUnit.FromCommProtMvCode(indyn.MVCode.Value);
					else
						unit = MVUnit.FromCommProtMvCode(device.CommProtDevice.GetPresetMVCode(indyn.MVClass, false));
					// Sides alternate by the count of axes added so far, but a last remaining
					// candidate that would go left goes right once any axis was added: five usable
					// pairs give Left, Right, Left, Right, Right, three give Left, Right, Right;
					// skipped pairs do not advance the count.
					MMChartAxisModel.ChartPosition pos = i % 2 == 0 ? MMChartAxisModel.ChartPosition.Left : MMChartAxisModel.ChartPosition.Right;
					if (1 == dynMeasurandsCR.Count && i > 0 && pos== MMChartAxisModel.ChartPosition.Left)
						pos= MMChartAxisModel.ChartPosition.Right;
					MMChartAxisModel chartAxisModelCR = generateMMChartAxisModel(device, indyn.MVClass, unit, "axis" + indyn.MVClass.ToString(), pos);
					if (chartAxisModelCR != null && chartAxisModelCR.Unit != null && device.CommProtDevice.MVCodesTotal.Contains(chartAxisModelCR.Unit.Code))
					{
						result.Axes.Add(chartAxisModelCR);
						i++;
					}
					dynMeasurandsCR.RemoveAt(0);
				} while (dynMeasurandsCR.Count > 0);
			}
			else
			{
				do
				{
					// Axes from child elements keep the Position given in their own element.
					MMChartAxisModel chartAxisCRModel = generateMMChartAxisModel(axisNodes.Current, rootNavigator, device);
					if(chartAxisCRModel != null && chartAxisCRModel.Unit != null && device.CommProtDevice.MVCodesTotal.Contains(chartAxisCRModel.Unit.Code))
					result.Axes.Add(chartAxisCRModel);
				} while (axisNodes.MoveNext());
			}
			return result;
		}

		/// <summary>
		/// Reads one Axis element; a missing MVClass falls back to the configuration's global
		/// class, and the unit is the device's preset code for that class.
		/// </summary>
		private static MMChartAxisModel generateMMChartAxisModel(XPathNavigator stdnavi, XPathNavigator rootNavigator, Device device)
		{
			if (device == null)
				return null;

			string label = stdnavi.GetAttribute(_attribute_label, string.Empty);
			
			double? minValue = stdnavi.GetAttributeAsDouble(_attribute_minvalue,true);
			double? maxValue = stdnavi.GetAttributeAsDouble(_attribute_maxvalue,true);
			
			MVClass mvClass;
			if (!stdnavi.GetAttributeAsEnum(_attribute_mvclass,out mvClass))
			{
				ACustomControlModel.GetGlobalMVClass(rootNavigator, out mvClass, device.CommProtDevice);
			}

			

			MVUnit unit = MVUnit.FromCommProtMvCode(device.CommProtDevice.GetPresetMVCode(mvClass, false));

			string format = null;
			try
			{
				format = stdnavi.GetAttribute(_attribute_format, string.Empty);
			}
			catch { }

			// This name goes to the axis model, whose Name generateMMeasurement compares with a
			// measurement's ChartAxis value.
			string axisname = ACustomControlFactory.GetName(stdnavi);

			MMChartAxisModel.ChartPosition chartPos = MMChartAxisModel.ChartPosition.Left;
			stdnavi.GetAttributeAsEnum(_attribute_position, out chartPos);

			MMChartAxisModel chartAxisModel = generateMMChartAxisModel(device, mvClass, unit, axisname, chartPos, label, format,minValue,maxValue);
			return chartAxisModel;
		}


		/// <summary>
		/// When either bound is missing, the missing bounds are derived from the device's range for
		/// the unit code; 0 and 1 are used when no range is known.
		/// </summary>
		private static MMChartAxisModel generateMMChartAxisModel(Device device, MVClass mvClass, MVUnit wUnit, string name, MMChartAxisModel.ChartPosition pos = MMChartAxisModel.ChartPosition.Left, string labelKey = "", string format = null, double? minValue = null, double? maxValue = null)
		{
			if (device == null)
				return null;

			if(!minValue.HasValue || !maxValue.HasValue)
			{
				comfun.Limit<double> mmr;
				if(device.CommProtDevice.DeviceMVCodeRanges.TryGetValue(wUnit.Code,out mmr))
				{
					comfun.Limit<double> rng = new comfun.Limit<double>(mmr.Lower, mmr.Upper);
					// For the two humidity codes the maximum is set to 500 in this branch,
					// replacing a given one, and the range-derived maximum below is not applied.
					if ((MVCode.Humidity == wUnit.Code || (MVCode.HumidityTdf == wUnit.Code)))
					{
						maxValue = 500;
					}
					// For HumidityTemperature the upper bound is capped: if the value built from
					// it exceeds 200, it is set to 200, passed through EnsureMVCode with the axis
					// unit and used as the new upper bound.
					if (MVClass.HumidityTemperature == mvClass)
					{
						MeasValue mvTest = new MeasValue(wUnit.Code, MVOrigin.FromDevice, rng.Upper);
						
						if (mvTest.Value > 200)
						{
							mvTest.Value = 200;
							mvTest.EnsureMVCode(wUnit.Code);
							rng.Upper = mvTest.Value;
						}
					}
					// Range -40 to 120 gives delta 40, minimum 0 and maximum 80; a range starting
					// at 0, such as 0 to 100, gives minimum 0 and maximum 50.
					double delta = (rng.Upper - rng.Lower) / 4;
					if(!minValue.HasValue)
					{
						if (rng.Lower == 0)
						{
							minValue = 0;
						}
						else
						{
							minValue = rng.Lower + delta;
						}
					}
					if (!maxValue.HasValue)
					{
						if(rng.Lower == 0)
						{
							maxValue = 2 * delta;
						}
						else
						{
							maxValue = rng.Lower + 3 * delta;
						}
					}

				}
				// These defaults apply when the device has no range entry for the code.
				if (!minValue.HasValue)
					minValue = 0;
				if (!maxValue.HasValue)
					maxValue = 1;

			}
			MMChartAxisModel model = new MMChartAxisModel(device, name,labelKey, minValue.Value, maxValue.Value,wUnit,format);
			if(model!=null)
				model.Position = pos;
			return model;
		}

	}
}
