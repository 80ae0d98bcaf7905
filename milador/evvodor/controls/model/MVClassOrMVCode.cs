using QuaviTra.Measurement;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// A measurand given in a form either by its class alone or by class and code (unit). Equal
    /// when class and code are equal.
    /// </summary>
    public class MVClassOrMVCode
    {
        private readonly MVClass _mvClass;
        private readonly MVCode? _mvCode;

        public MVClassOrMVCode(MVClass mvClass, MVCode? mvCode)
        {
            _mvClass = mvClass;
            _mvCode = mvCode;
        }

        public MVClass MVClass
        {
            get { return _mvClass; }
        }

        /// <summary>
        /// Null when only the class is given.
        /// </summary>
        public MVCode? MVCode
        {
            get { return _mvCode; }
        }

        public bool IsMVCodeSet
        {
            get { return _mvCode.HasValue; }
        }

        public override bool Equals(object obj)
        {
            MVClassOrMVCode other = obj as MVClassOrMVCode;
            return other != null && other._mvClass == _mvClass && other._mvCode == _mvCode;
        }

        public override int GetHashCode()
        {
            return ((int)_mvClass * 397) ^ _mvCode.GetHashCode();
        }
    }
}
