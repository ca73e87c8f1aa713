using System;

namespace CrtImplementationDetails
{
    internal class Progress
    {
        internal enum State
        {
            Reset,
            Started,
            Completed
        }
    }

    /// <summary>
    /// Runs the module's teardown handlers when the process exits or the domain unloads.
    /// </summary>
    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        private EventHandler handlers;

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.ProcessExit += this.OnUnload;
            AppDomain.CurrentDomain.DomainUnload += this.OnUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            this.handlers += handler;
        }

        private void OnUnload(object source, EventArgs arguments)
        {
            this.handlers?.Invoke(source, arguments);
        }
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    internal class ThisModule
    {
    }
}
