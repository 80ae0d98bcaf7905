/*
 * Builds a text display model whose text comes from the resource key in Content_strid, optionally
 * filled with live values. Each attribute whose name starts with Parameter becomes a
 * CompileableProperty built from an evaluation code, an MV code resolved through the device and a
 * probe id. That property is placed in a list at the index taken from the attribute name. With at
 * least one parameter, the text is a CultureAwareString formatted with that list; otherwise it is
 * the plain resource string.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.controls.model;
using milador.evvodor.controls.view;
using milador.evvodor.viewTypes;
using milador.evvodor.wrapper;

namespace milador.evvodor.loaddata.customcontrolfactories
{
    public class SimpleTextDisplay : ACustomControlFactory
    {
        private const string _attribute_content = "Content_strid";
        private const string _attribute_parameter_prefix = "Parameter";

        protected override ACustomControlModel aCreateModelFromNode(XPathNavigator stdnavi,
            XPathNavigator rootNavigator)
        {
            string cs = stdnavi.GetAttribute(_attribute_content, string.Empty);

            var textDisplayModel = new SimpleTextDisplayModel(GetName(stdnavi), GetBaseVisibility(stdnavi));
            List<PropertyNotificationObject> notificationObjects = new List<PropertyNotificationObject>();
            if (stdnavi.MoveToFirstAttribute())
            {
                do
                {
                    if (stdnavi.Name.StartsWith(_attribute_parameter_prefix))
                    {
                        // One character after the prefix is skipped, so "Parameter_2" yields index
                        // 2. Insert accepts an index no larger than the count read so far, so
                        // Parameter_1 appearing before Parameter_0 throws.
                        int index = int.Parse(stdnavi.Name.Substring(_attribute_parameter_prefix.Length + 1));
                        string[] split = stdnavi.Value.Split(',');
                        if (split.Length < 1 || !split[0].StartsWith("{") || !split[0].EndsWith("}"))
                            throw new Exception(
                                "Parameter must be CSV with at least one value: {EvaluationCode}[,MVCODE[,ProbeId]] (no spaces).");

                        // Removes the enclosing braces: "{temp}" gives "temp".
                        string evalCode = split[0].Substring(1, split[0].Length - (1 + "{".Length));
                        QuaviTra.Measurement.MVCode commprtCode = QuaviTra.Measurement.MVCode._NONE;

                        if (split.Length >= 2)
                        {
                            string mvCodeAsString = split[1];
                            mvCodeAsString = mvCodeAsString.Trim();
                            if (!string.IsNullOrWhiteSpace(mvCodeAsString))
                            {
                                // The second field is tried first as an MV code and then as an MV
                                // class, which the device turns into its preset code for that
                                // class.
                                commprtCode = QuaviTra.Measurement.MVCodeHelper.ParseSafe(mvCodeAsString, true);
                                if (commprtCode == QuaviTra.Measurement.MVCode._NONE)
                                {
                                    QuaviTra.Measurement.MVClass mvClass = QuaviTra.Measurement.MVClassHelper.ParseSafe(mvCodeAsString);
                                    if (mvClass != QuaviTra.Measurement.MVClass._NONE)
                                        commprtCode = textDisplayModel.Device.CommProtDevice.GetPresetMVCode(mvClass, false);
                                }
                            }
                        }

                        QuaviTra.Measurement.MVClass globalMvClass;

                        // When the attribute gave no code, the root's global MV class, if one is
                        // found, supplies the device's preset code.
                        if (commprtCode == QuaviTra.Measurement.MVCode._NONE &&
                            ACustomControlModel.GetGlobalMVClass(rootNavigator, out globalMvClass,
                                textDisplayModel.Device.CommProtDevice))
                            commprtCode = textDisplayModel.Device.CommProtDevice.GetPresetMVCode(globalMvClass, true);


                        MVCode mvCode = MVCode.FromCommProtMvCode(commprtCode);

                        int probeId = 0;
                        if (split.Length >= 3)
                        {
                            // The probe id defaults to 0 when the third field is absent; a
                            // non-numeric value throws.
                            probeId = int.Parse(split[2].Trim());
                        }

                        CompileableProperty property = new CompileableProperty(evalCode);

                        CompileablePropertyFunctionGenerator.AddAllKnownProperties(property, probeId, mvCode,
                            textDisplayModel.Device);

                        notificationObjects.Insert(index, property);
                    }
                } while (stdnavi.MoveToNextAttribute());
                // Moves the navigator from the attributes back to the element, where the caller
                // expects it.
                stdnavi.MoveToParent();
            }

            if (notificationObjects.Count != 0)
                textDisplayModel.TextContent = new CultureAwareString(cs, null, notificationObjects);
            else
                textDisplayModel.TextContent = new CultureAwareString(cs);

            return textDisplayModel;
        }

        protected override UserControl createControl()
        {
            return new SimpleTextDisplayControl();
        }
    }
}
