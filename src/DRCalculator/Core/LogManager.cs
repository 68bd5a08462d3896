/*
 * Implements ILogManager by discarding everything: each Debug, Warning, Error and Info overload
 * and all indent methods have empty bodies, so calls through this class record nothing and raise
 * nothing.
 */
namespace QUAMEREL.DRCalculator.Core
{
    using System;

    /// <summary>
    /// заглушка
    /// </summary>
    public class LogManager : ILogManager
    {
        public void Debug(string message)
        {
        }

        public void Debug(string message, DateTime dt)
        {
        }

        public void Debug(string message, System.Exception exception)
        {
        }

        public void Debug(string message, object internalObject)
        {
        }

        public void Warning(string message)
        {
        }

        public void Warning(string message, DateTime dt)
        {
        }

        public void Warning(string message, System.Exception exception)
        {
        }

        public void Warning(string message, object internalObject)
        {
        }

        public void Error(System.Exception exception)
        {
        }

        public void Error(string message)
        {
        }

        public void Error(string message, DateTime dt)
        {
        }

        public void Error(string message, System.Exception exception)
        {
        }

        public void Error(string message, object internalObject)
        {
        }

        public void Info(string message)
        {
        }

        /// <summary>
        /// No indent depth is tracked, so unbalanced IndentDebug and UnIndentDebug calls have no
        /// effect here.
        /// </summary>
        public void UnIndentDebug()
        {
        }

        public void IndentDebug(string name)
        {
        }

        public void IndentDebug(string name, int taskId)
        {
        }

        /// <summary>
        /// Returns an empty string rather than null, so a caller that concatenates the result or
        /// reads its length does not meet a null.
        /// </summary>
        public string GetFullPath()
        {
            return string.Empty;
        }
    }
}
