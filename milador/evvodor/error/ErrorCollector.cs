/*
 * Keeps one shared list of current errors and shows each newly added error in a message box.
 */
using System.Collections.Generic;
using milador.evvodor.core;

namespace milador.evvodor.error
{
    public class ErrorCollector
    {
        private List<Error> _errors = new List<Error>();

        private static ErrorCollector _instance;

        public static ErrorCollector Instance 
        {
            get {

                // Creation is locked, so concurrent first calls share one instance.
                lock(_lock_instance){
                    if (_instance == null)
                        _instance = new ErrorCollector();
                }
                return _instance;
            }
        }

        private ErrorCollector()
        {
        }

        public void Put(Error error)
        {
            // Contains uses Error.Equals, so an error with the same Focus and Type as a listed one
            // is neither added nor shown again until Remove takes the listed one out.
            if (!_errors.Contains(error))
            {
                _errors.Add(error);
                MessageBox.Show(error.ToString());
            }
        }

        public void Remove(Error error)
        {
            if (_errors.Contains(error))
                _errors.Remove(error);
        }

        private static readonly object _lock_instance = new object();

    }
}
