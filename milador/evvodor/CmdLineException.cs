/*
 * Exception raised when a command-line option handler fails; SourceParam carries the uppercased
 * option name so MainWindow can name the failing parameter.
 */
namespace milador.evvodor
{
    using System;

    /// <summary>
    /// Exception to a failedCmdLine-param.
    /// </summary>
    public class CmdLineException : Exception
    {
        private readonly string _sourceParam;

        public CmdLineException(string sourceParam, string message) : base(message)
        {
            _sourceParam = sourceParam;
        }

        public CmdLineException(string sourceParam, string message, Exception innerException)
            : base(message, innerException)
        {
            _sourceParam = sourceParam;
        }

        public string SourceParam => _sourceParam;
    }
}
