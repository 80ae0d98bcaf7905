/*
 * Event data carrying the exception that made an execution fail.
 */
namespace milador.evvodor.controls.custom.model
{
    using System;

    public class ExecutionFailedEventArgs : EventArgs
    {
        public Exception Error { get; set; }
    }
}
