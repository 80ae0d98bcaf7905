/*
 * Holds one dynamically loaded view: a user control whose replacement is announced through
 * SetNotifyValue, together with the child control models built for it. Instances come only from
 * CreateInstance because the constructor is private.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using QuaviTra.CommProt;
using System.Windows;
using milador.core;
using milador.evvodor.connection;
using System.Windows.Resources;
using QuaviTra.Measurement;
using milador.evvodor.core;
using milador.evvodor.loaddata;

namespace milador.evvodor.controls.model
{
    public class DynXamlModel : PropertyNotificationObject
    {
        public static DynXamlModel CreateInstance()
        {
            return createInstance();
        }

        private static DynXamlModel createInstance()
        {
            return new DynXamlModel();
        }

        /// <summary>
        /// Created once and never replaced, and the getter returns this same list, so callers add
        /// to or dispose its models in place.
        /// </summary>
        private readonly List<ACustomControlModel> _childModels = new List<ACustomControlModel>();

        private DynXamlModel()
        {
        }

        private UserControl _dynUserControl;
        public UserControl DynUserControl
        {
            get { return _dynUserControl; }
            set { SetNotifyValue(ref _dynUserControl, value, "DynUserControl"); }
        }

        public List<ACustomControlModel> ChildModels
        {
            get { return _childModels; }
        }
    }
}
