/*
 * Describes one reported error: an optional exception, a Type, a Focus object and optional Text.
 * Two errors are equal when Focus and Type match, whatever their exception or text, which lets a
 * collection skip repeats.
 */
using System;

namespace milador.evvodor.error
{
    public class Error
    {
        public enum ErrorType { TIMEOUT }

        private readonly Exception _exception;

        public Object Focus { get; set; }
        public ErrorType Type { get; set; }

        public Error(Exception exc)
        {
            _exception = exc;
        }
        
        public Exception Exception
        {
            get { return _exception; }
        }

        public override bool Equals(object obj)
        {
            Error other = obj as Error;
            if (other == null) return false;

            return Object.Equals(other.Focus, Focus) && other.Type == Type;
        }

        public override int GetHashCode()
        {
            // A null Focus hashes as a boxed 0, so equal errors always get equal hashes.
            return (Focus ?? 0).GetHashCode() | Type.GetHashCode();
        }

        public string Text { get; set; }

        public override string ToString()
        {
            // Text wins over the exception message. With neither, a string such as "[TIMEOUT]
            // Pump" is built from Type and Focus.
            if (!String.IsNullOrEmpty(Text))
            {
                return Text;
            }
            return (_exception != null) ? _exception.Message : String.Format("[{0}] {1}", Type, Focus);
        }
    }
}
