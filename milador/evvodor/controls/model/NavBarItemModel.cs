/*
 * Describes one navigation bar entry: product and view identifiers, localized group and label, raw
 * view definition bytes, two preselection flags and a list of MVClass values. The constructor
 * stores each argument as given and the read-only properties return them. The byte array and the
 * list are handed out as the same references, so a caller that changes their contents changes this
 * item's data.
 */
using System.Collections.Generic;
using milador.evvodor.viewTypes;
using QuaviTra.Measurement;

namespace milador.evvodor.controls.model
{
    public class NavBarItemModel
    {
        private readonly string _productId;
        private readonly string _viewId;
        private readonly CultureAwareString _group;
        private readonly CultureAwareString _label;
        /// <summary>
        /// Kept as the raw bytes passed in; nothing here parses or checks them.
        /// </summary>
        private readonly byte[] _viewDefinition;
        private readonly bool _isPreselected;
        private readonly bool _isPreselectedOverride;
        private readonly IList<MVClass> _mustSupportOneMVClass;

        /// <summary>
        /// Arguments are stored without null checks, so any property may return null. Both flags
        /// come before viewDefinition here, unlike the field order.
        /// </summary>
        public NavBarItemModel(string productId, string viewId, CultureAwareString group, CultureAwareString label, bool isPreselected, bool isPreselectedOverride, byte[] viewDefinition, IList<MVClass> mustSupportOneMVClass)
        {
            _productId = productId;
            _viewId = viewId;
            _group = group;
            _label = label;
            _viewDefinition = viewDefinition;
            _isPreselected = isPreselected;
            _isPreselectedOverride = isPreselectedOverride;
            _mustSupportOneMVClass = mustSupportOneMVClass;
        }

        public string ProductId
        {
            get { return _productId; }
        }

        public string ViewId
        {
            get { return _viewId; }
        }

        public CultureAwareString Group
        {
            get { return _group; }
        }

        public CultureAwareString Label
        {
            get { return _label; }
        }

        public byte[] ViewDefinition
        {
            get { return _viewDefinition; }
        }

        public bool IsPreselected
        {
            get { return _isPreselected; }
        }

        public bool IsPreselectedOverride
        {
            get { return _isPreselectedOverride; }
        }

        public IList<MVClass> MustSupportOneMVClass
        {
            get { return _mustSupportOneMVClass; }
        }
    }
}
